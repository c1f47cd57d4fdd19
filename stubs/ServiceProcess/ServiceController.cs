// Sustituto del administrador de servicios de Windows (System.ServiceProcess) para ejecutar CyvoTix con
// Mono en Linux, donde ServiceController no esta implementado. No es el codigo de Microsoft ni de Mono:
// solo lo que llama ServicioUpdaterWindows, haciendo el trabajo de verdad sobre la carpeta que nombra
// la variable de entorno CYVOTIX_SERVICIOS. Cada servicio instalado es un archivo <nombre>.servicio:
//   linea 1: modo de inicio (Automatic, Manual, Disabled)
//   linea 2: programa que lo ejecuta (por ejemplo mono)
//   linea 3: sus argumentos
// Start() lanza el programa y guarda su id de proceso en <nombre>.pid; el servicio esta Running
// mientras ese proceso viva.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7 }

    public enum ServiceStartMode { Boot = 0, System = 1, Automatic = 2, Manual = 3, Disabled = 4 }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string mensaje) : base(mensaje) { }
    }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        private static string Carpeta
        {
            get { return Environment.GetEnvironmentVariable("CYVOTIX_SERVICIOS") ?? "."; }
        }

        private string Ruta(string extension)
        {
            return Path.Combine(Carpeta, ServiceName + extension);
        }

        private string Linea(int n)
        {
            string ruta = Ruta(".servicio");
            if (!File.Exists(ruta))
                throw new InvalidOperationException("El servicio " + ServiceName + " no esta instalado en este equipo.");
            return File.ReadAllLines(ruta).Skip(n).FirstOrDefault() ?? "";
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Carpeta)) return new ServiceController[0];
            return Directory.GetFiles(Carpeta, "*.servicio")
                .Select(f => new ServiceController(Path.GetFileNameWithoutExtension(f))).ToArray();
        }

        public ServiceStartMode StartType
        {
            get { return (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), Linea(0).Trim(), true); }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                int pid;
                if (!File.Exists(Ruta(".pid")) || !int.TryParse(File.ReadAllText(Ruta(".pid")).Trim(), out pid))
                    return ServiceControllerStatus.Stopped;
                try
                {
                    using (Process p = Process.GetProcessById(pid))
                        return p.HasExited ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
                }
                catch (ArgumentException) { return ServiceControllerStatus.Stopped; }
            }
        }

        public void Start()
        {
            if (StartType == ServiceStartMode.Disabled)
                throw new InvalidOperationException("No se puede iniciar el servicio " + ServiceName + ": esta deshabilitado.");
            using (Process p = Process.Start(new ProcessStartInfo(Linea(1).Trim(), Linea(2)) { UseShellExecute = false }))
                File.WriteAllText(Ruta(".pid"), p.Id.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var reloj = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (reloj.Elapsed > timeout)
                    throw new TimeoutException("Se agoto el tiempo de espera para la operacion solicitada.");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }
    }
}
