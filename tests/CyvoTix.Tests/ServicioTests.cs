/*
 * These tests run Reparador in normal and simulated mode against a real child process.
 * Entorno.DescribirServicio writes a .servicio file that the ServiceController stub launches with
 * mono as the BradarenUpdater stub, and PipeUpdater talks to it over the BradarenUpdater pipe.
 * Entorno.Publicar creates version folders under publicaciones/Legacy-Estable; the updater stub
 * picks the highest, copies it to its download folder on CHECK, and copies it into the install on
 * APPLY. Entorno.Dispose kills the process through the pid file, so each test leaves no service
 * running.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CyvoTix.Tests
{
    /// <summary>
    /// Ejecuciones normal y simulada con ServicioUpdaterWindows sobre el administrador de servicios
    /// sustituto (MONO_GAC_PREFIX) y el sustituto de BradarenUpdater como servicio.
    /// </summary>
    public class ServicioTests
    {
        /// <summary>
        /// The array initializer evaluates left to right, so the five steps run in their usual
        /// order, with Servicio awaited last. Only after all of them have run does any step asking
        /// to stop fail the test, with that step's detail as the message.
        /// </summary>
        private static async Task<ResultadoPaso> HastaBuscar(Reparador rep)
        {
            foreach (ResultadoPaso paso in new[] { rep.Detectar(), rep.Certificado(), rep.CarpetaDb(), rep.DllRequeridas(), await rep.Servicio() })
                Assert.False(paso.Detener, paso.Detalle);
            return await rep.Buscar();
        }

        [Fact]
        public async Task ReparacionNormal_ArrancaElServicioEInstalaLaVersionNueva()
        {
            using (var e = new Entorno())
            {
                // The Manual service is described but not started, so the Servicio step has to
                // start it itself.
                e.DescribirServicio("Manual");
                e.Archivo("Db/datos.fdb", "base");
                e.Publicar("3.2.0", Reparador.DllRequeridasLegacy);
                Reparador rep = e.CrearReparador();

                Assert.Equal(EstadoPaso.Ok, rep.Detectar().Estado);
                Assert.Equal(EstadoPaso.Ok, rep.Certificado().Estado);
                Assert.Equal(EstadoPaso.Ok, rep.CarpetaDb().Estado);
                // The install starts with no required DLL and no _obsoletos copies, hence Aviso.
                // The published 3.2.0 carries every DllRequeridasLegacy file, so Verificar ends as
                // "completas".
                Assert.Equal(EstadoPaso.Aviso, rep.DllRequeridas().Estado);
                Assert.Equal("Servicio de actualizacion arrancado.", (await rep.Servicio()).Detalle);
                ResultadoPaso buscar = await rep.Buscar();
                Assert.Equal("Version 3.2.0 descargada y verificada.", buscar.Detalle);
                Assert.False(buscar.Detener);
                // The predicate receives the offered version; returning true only for "3.2.0"
                // accepts the install.
                ResultadoPaso instalar = await rep.Instalar(v => v == "3.2.0");
                ResultadoPaso verificar = rep.Verificar();

                Assert.Equal("Version 3.2.0 instalada.", instalar.Detalle);
                Assert.Equal("3.2.0", rep.VersionFinal);
                // The updater stub replaces only the VersionActual line and keeps Producto=Legacy.
                // WriteAllLines ends each line with the newline, which is "\n" on Linux, where
                // these tests run.
                Assert.Equal("Producto=Legacy\nVersionActual=3.2.0\n", File.ReadAllText(Path.Combine(e.Bradaren, "version.cfg")));
                Assert.Equal(EstadoPaso.Ok, verificar.Estado);
                Assert.Equal("Version instalada: 3.2.0. DLL requeridas: completas. Carpeta Db: no. Servicio: EnEjecucion.", verificar.Detalle);
            }
        }

        [Fact]
        public async Task Simulacion_NoCambiaNadaYCitaAlServicio()
        {
            using (var e = new Entorno())
            {
                e.DescribirServicio("Manual");
                e.Archivo("Db/datos.fdb", "base");
                e.Archivo("_obsoletos/instalador-20240101/IKVM.Runtime.dll", "copia");
                e.Publicar("3.2.0", Reparador.DllRequeridasLegacy);
                // The service is started before the snapshot so that the Servicio step finds it
                // already running and the simulation has nothing to start.
                Assert.True(new ServicioUpdaterWindows().Arrancar(TimeSpan.FromSeconds(30)));
                string antes = e.Foto();
                Reparador rep = e.CrearReparador(simular: true);

                Assert.Equal(EstadoPaso.Ok, rep.Detectar().Estado);
                Assert.StartsWith("Haria: registrar", rep.Certificado().Detalle);
                Assert.StartsWith("Haria: renombrar la carpeta Db", rep.CarpetaDb().Detalle);
                Assert.StartsWith("Haria: restaurar IKVM.Runtime.dll", rep.DllRequeridas().Detalle);
                Assert.Equal("El servicio de actualizacion esta funcionando.", (await rep.Servicio()).Detalle);
                ResultadoPaso buscar = await rep.Buscar();
                Assert.Equal(EstadoPaso.Aviso, rep.Verificar().Estado);

                // OK INACTIVO is the stub's initial status and changes with any CHECK, so this
                // shows the simulation never sent CHECK.
                Assert.Contains("Estado actual del servicio: OK INACTIVO; servidor ofrece 3.2.0.", buscar.Detalle);
                Assert.True(buscar.Detener);
                // Identical snapshots of paths and contents prove the simulation wrote nothing in
                // the install.
                Assert.Equal(antes, e.Foto());
                Assert.False(e.CertificadoRegistrado());
            }
        }

        [Fact]
        public async Task Buscar_YaAlDia_TerminaAhi()
        {
            using (var e = new Entorno(version: "3.2.0"))
            {
                e.DescribirServicio("Automatic");
                // With 3.1.0 and 3.2.0 published and 3.2.0 installed, the highest published
                // version equals the installed one. Buscar therefore ends Ok but asks to stop.
                e.Publicar("3.1.0");
                e.Publicar("3.2.0");
                Reparador rep = e.CrearReparador();
                ResultadoPaso r = await HastaBuscar(rep);
                Assert.Equal(EstadoPaso.Ok, r.Estado);
                Assert.True(r.Detener);
                Assert.Equal("Bradaren ya esta en la ultima version (3.2.0).", r.Detalle);
            }
        }

        [Fact]
        public async Task Buscar_ServidorNoDisponible_DaElMotivoDelServicio()
        {
            using (var e = new Entorno())
            {
                e.DescribirServicio("Manual");
                // Nothing is published, so the publications folder does not exist and the updater
                // stub answers SERVIDOR_NO_DISPONIBLE with that path in its message.
                Reparador rep = e.CrearReparador();
                ResultadoPaso r = await HastaBuscar(rep);
                Assert.Equal(EstadoPaso.Error, r.Estado);
                Assert.True(r.Detener);
                Assert.StartsWith("No se pudo obtener la actualizacion (SERVIDOR_NO_DISPONIBLE). Motivo: ", r.Detalle);
                Assert.EndsWith(rep.UltimoErrorServicio, r.Detalle);
                Assert.Contains(e.Publicaciones, rep.UltimoErrorServicio);
            }
        }

        [Fact]
        public async Task Instalar_PospuestaYLuegoRechazada()
        {
            using (var e = new Entorno())
            {
                e.DescribirServicio("Manual");
                e.Publicar("3.2.0", Reparador.DllRequeridasLegacy);
                Reparador rep = e.CrearReparador();
                Assert.Equal(EstadoPaso.Ok, (await HastaBuscar(rep)).Estado);

                // Declining the version gives Aviso and a stop, and version.cfg stays at 3.1.0.
                ResultadoPaso pospuesta = await rep.Instalar(v => false);
                Assert.Equal(EstadoPaso.Aviso, pospuesta.Estado);
                Assert.True(pospuesta.Detener);
                Assert.Equal("3.1.0", Reparador.LeerVersion(Path.Combine(e.Bradaren, "version.cfg")));

                // Killing the service makes the next pipe request get no answer. The same
                // Reparador is reused after the postponement, and VersionFinal stays null.
                e.DetenerServicio();
                ResultadoPaso rechazada = await rep.Instalar(v => true);
                Assert.Equal(EstadoPaso.Error, rechazada.Estado);
                Assert.Equal("El servicio no acepto la instalacion (sin respuesta).", rechazada.Detalle);
                Assert.Null(rep.VersionFinal);
            }
        }

        [Fact]
        public void ServicioNoInstalado_DetectarPideElInstalador()
        {
            using (var e = new Entorno())
            {
                // Without DescribirServicio no .servicio file exists, and outside test-folder mode
                // Detectar treats this as a missing install.
                ResultadoPaso r = e.CrearReparador().Detectar();
                Assert.Equal(EstadoPaso.Error, r.Estado);
                Assert.True(r.Detener);
                Assert.EndsWith(Reparador.LinkInstalador("legacy-estable"), r.Detalle);
            }
        }

        [Fact]
        public async Task ServicioDeshabilitado_NoSeArranca()
        {
            using (var e = new Entorno())
            {
                e.DescribirServicio("Disabled");
                Reparador rep = e.CrearReparador();
                Assert.Equal(EstadoPaso.Ok, rep.Detectar().Estado);
                // The ServiceController stub refuses to start a Disabled service, so no pid file
                // appears and Verificar reports the service as disabled.
                ResultadoPaso r = await rep.Servicio();
                Assert.Equal(EstadoPaso.Error, r.Estado);
                Assert.True(r.Detener);
                Assert.Contains("DESHABILITADO", r.Detalle);
                Assert.False(File.Exists(e.ArchivoPid));
                Assert.EndsWith("Servicio: Deshabilitado.", rep.Verificar().Detalle);
            }
        }
    }
}
