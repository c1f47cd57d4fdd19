/*
 * Reports on one fixed Windows service and starts it. Consultar looks the service up among the
 * installed services and maps its state to EstadoServicio, returning NoExiste when it is absent.
 * Arrancar starts the service unless it is already running or starting, then waits up to espera
 * for it to reach Running.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace CyvoTix
{
    /// <summary>Actua SOLO sobre el servicio de actualizacion de Bradaren, jamas sobre otros servicios.</summary>
    public sealed class ServicioUpdaterWindows : IServicioUpdater
    {
        public const string Nombre = "BradarenUpdater";

        public EstadoServicio Consultar()
        {
            ServiceController sc = ServiceController.GetServices().FirstOrDefault(s =>
                string.Equals(s.ServiceName, Nombre, StringComparison.OrdinalIgnoreCase));
            if (sc == null) return EstadoServicio.NoExiste;
            using (sc)
            {
                // The start type is checked before the status, so a disabled service that is still
                // running reports Deshabilitado.
                if (sc.StartType == ServiceStartMode.Disabled) return EstadoServicio.Deshabilitado;
                if (sc.Status == ServiceControllerStatus.Running) return EstadoServicio.EnEjecucion;
                if (sc.Status == ServiceControllerStatus.Stopped) return EstadoServicio.Detenido;
                return EstadoServicio.Otro;
            }
        }

        public bool Arrancar(TimeSpan espera)
        {
            using (var sc = new ServiceController(Nombre))
            {
                // Calling Start on a service that is already starting would throw, so the call is
                // skipped in that state as well as when it is running.
                if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                    sc.Start();
                // A timeout is swallowed so that the status read below decides the result: false
                // means the service was not Running when the wait ended.
                try { sc.WaitForStatus(ServiceControllerStatus.Running, espera); }
                catch (System.ServiceProcess.TimeoutException) { }
                return sc.Status == ServiceControllerStatus.Running;
            }
        }
    }
}
