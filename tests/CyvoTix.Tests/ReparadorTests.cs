/*
 * Each test builds an Entorno, a temporary Bradaren install, calls Reparador's steps or its static
 * readers on files written there, and then checks the EstadoPaso, Detener and Detalle it reports
 * along with the files left behind. The test-folder case runs the steps in their usual order with
 * prueba: true and then inspects the folder. The other tests feed LeerVersion, LeerCanal,
 * ProductoDeCanal and InterpretarCheck edge cases directly, or check the machine certificate
 * stores through CertificadosEquipo. Entorno starts with the certificate removed and puts the
 * stores back on Dispose, so these tests can register it freely.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CyvoTix.Tests
{
    /// <summary>La carpeta de prueba (/carpeta=) y las reglas en que se apoyan todas las ejecuciones.</summary>
    public class ReparadorTests
    {
        [Fact]
        public async Task CarpetaDePrueba_ReparaDbYDllSinTocarElEquipo()
        {
            using (var e = new Entorno())
            {
                e.Archivo("Db/datos.fdb", "base");
                // Two copies of IKVM.Runtime.dll in differently dated folders; the test expects
                // the "nueva" one from instalador-20240101 to end up in the install root, while
                // FacilFactDLL.dll has a single copy and is taken as is.
                e.Archivo("_obsoletos/instalador-20230101/IKVM.Runtime.dll", "vieja");
                e.Archivo("_obsoletos/instalador-20240101/IKVM.Runtime.dll", "nueva");
                e.Archivo("_obsoletos/instalador-20230101/FacilFactDLL.dll", "unica");
                Reparador rep = e.CrearReparador(prueba: true);

                ResultadoPaso detectar = rep.Detectar();
                Assert.Equal(EstadoPaso.Ok, detectar.Estado);
                // Entorno writes the canal as " Legacy-Estable " with surrounding spaces, so this
                // expects it trimmed and lowercased.
                Assert.Equal("legacy-estable", rep.Canal);
                // In test-folder mode the certificate and service steps are expected to be
                // skipped. Detectar still gives Ok even though no service is described, unlike the
                // normal run in ServicioTests.
                Assert.Equal(EstadoPaso.Omitido, rep.Certificado().Estado);
                Assert.Equal(EstadoPaso.Ok, rep.CarpetaDb().Estado);
                ResultadoPaso dll = rep.DllRequeridas();
                Assert.Equal(EstadoPaso.Omitido, (await rep.Servicio()).Estado);
                // Buscar is expected to ask to stop here; it is still followed by Verificar so the
                // final report can be checked.
                ResultadoPaso buscar = await rep.Buscar();
                ResultadoPaso verificar = rep.Verificar();

                Assert.False(Directory.Exists(Path.Combine(e.Bradaren, "Db")));
                // Single() requires exactly one renamed Db folder, and its file must keep its
                // content.
                string renombrada = Directory.GetDirectories(e.Bradaren, "Db.desactivado-*").Single();
                Assert.Equal("base", File.ReadAllText(Path.Combine(renombrada, "datos.fdb")));
                Assert.Equal("nueva", File.ReadAllText(Path.Combine(e.Bradaren, "IKVM.Runtime.dll")));
                Assert.Equal("unica", File.ReadAllText(Path.Combine(e.Bradaren, "FacilFactDLL.dll")));
                Assert.Equal(EstadoPaso.Aviso, dll.Estado);
                // The two DLL with a copy under _obsoletos are restored, so the warning only
                // counts the required DLL that had no copy anywhere.
                Assert.Contains("Faltan 6 DLL sin copia local", dll.Detalle);
                Assert.True(buscar.Detener);
                Assert.Equal(EstadoPaso.Aviso, verificar.Estado);
                // Verificar must still list a missing DLL but not the one just restored, and must
                // report Db as gone.
                Assert.Contains("IKVM.OpenJDK.XML.Parse.dll", verificar.Detalle);
                Assert.DoesNotContain("IKVM.Runtime.dll", verificar.Detalle);
                Assert.Contains("Carpeta Db: no.", verificar.Detalle);
                Assert.False(e.CertificadoRegistrado());
            }
        }

        [Fact]
        public void Detectar_SinBradarenOSinCanal_PideElInstalador()
        {
            using (var sinExe = new Entorno())
            using (var sinCanal = new Entorno(canal: null))
            {
                // With the exe gone the canal is still readable, so the installer link is built
                // for "legacy-estable". Without appsettings.json the link is built for null.
                File.Delete(Path.Combine(sinExe.Bradaren, "Bradaren.exe"));
                ResultadoPaso r = sinExe.CrearReparador(prueba: true).Detectar();
                Assert.Equal(EstadoPaso.Error, r.Estado);
                Assert.True(r.Detener);
                Assert.Contains("No se encontro Bradaren", r.Detalle);
                Assert.EndsWith(Reparador.LinkInstalador("legacy-estable"), r.Detalle);

                r = sinCanal.CrearReparador(prueba: true).Detectar();
                Assert.Equal(EstadoPaso.Error, r.Estado);
                Assert.True(r.Detener);
                Assert.Contains("no tiene la instalacion con actualizador automatico", r.Detalle);
                Assert.EndsWith(Reparador.LinkInstalador(null), r.Detalle);
            }
        }

        /// <summary>
        /// The cases show that the reply is trimmed and compared case-insensitively. Listo carries
        /// only a version, while AlDia and SinNovedad keep the status word as Codigo. A bare
        /// "ERROR" yields the code "ERROR", a reply without an OK/ERROR prefix becomes
        /// RESPUESTA_INVALIDA, and null means no reply.
        /// </summary>
        [Theory]
        [InlineData("OK LISTO 3.2.0", ResultadoCheck.Listo, "3.2.0", null)]
        [InlineData(" ok al_dia 3.1.0 ", ResultadoCheck.AlDia, "3.1.0", "AL_DIA")]
        [InlineData("OK AL_DIA_DISTINTA 3.3.0", ResultadoCheck.AlDia, "3.3.0", "AL_DIA_DISTINTA")]
        [InlineData("OK SIN_NOVEDAD", ResultadoCheck.SinNovedad, null, "SIN_NOVEDAD")]
        [InlineData("ERROR CANAL_NO_PUBLICADO", ResultadoCheck.Error, null, "CANAL_NO_PUBLICADO")]
        [InlineData("ERROR", ResultadoCheck.Error, null, "ERROR")]
        [InlineData("LISTO 3.2.0", ResultadoCheck.Error, null, "RESPUESTA_INVALIDA")]
        [InlineData(null, ResultadoCheck.SinRespuesta, null, null)]
        public void InterpretarCheck_CadaFormaDeRespuesta(string respuesta, ResultadoCheck resultado, string version, string codigo)
        {
            RespuestaCheck r = Reparador.InterpretarCheck(respuesta);
            Assert.Equal(resultado, r.Resultado);
            Assert.Equal(version, r.Version);
            Assert.Equal(codigo, r.Codigo);
        }

        [Fact]
        public void LeerVersionCanalYProducto()
        {
            using (var e = new Entorno())
            {
                // a.cfg has spaces around the key and value plus a VersionAnterior line; only the
                // trimmed VersionActual value "3.1.0" must come back. A file without that key, or
                // a missing file, gives null rather than an exception.
                e.Archivo("a.cfg", "Producto=Legacy\n  VersionActual = 3.1.0 \nVersionAnterior=3.0.0");
                e.Archivo("b.cfg", "Producto=Legacy");
                e.Archivo("roto.json", "{ Canal: ");
                Assert.Equal("3.1.0", Reparador.LeerVersion(Path.Combine(e.Bradaren, "a.cfg")));
                Assert.Null(Reparador.LeerVersion(Path.Combine(e.Bradaren, "b.cfg")));
                Assert.Null(Reparador.LeerVersion(Path.Combine(e.Bradaren, "no-esta.cfg")));

                Assert.Equal("legacy-estable", Reparador.LeerCanal(Path.Combine(e.Bradaren, "Updater", "appsettings.json")));
                // Unparsable JSON and a missing file must both give null for the canal.
                Assert.Null(Reparador.LeerCanal(Path.Combine(e.Bradaren, "roto.json")));
                Assert.Null(Reparador.LeerCanal(Path.Combine(e.Bradaren, "no-esta.json")));

                // The product is the lowercased part before the dash, as in "Legacy-Beta" giving
                // "legacy"; an empty canal gives null.
                Assert.Equal("legacy", Reparador.ProductoDeCanal("Legacy-Beta"));
                Assert.Equal("comercial", Reparador.ProductoDeCanal("comercial-estable"));
                Assert.Null(Reparador.ProductoDeCanal(""));
            }
        }

        [Fact]
        public void Certificado_SeRegistraUnaVezEnRootYTrustedPublisher()
        {
            using (var e = new Entorno())
            {
                // A simulated Reparador must only report that both stores lack the certificate,
                // without registering it.
                ResultadoPaso simulado = e.CrearReparador(simular: true).Certificado();
                Assert.Equal(EstadoPaso.Aviso, simulado.Estado);
                Assert.Contains("falta en Root TrustedPublisher", simulado.Detalle);
                Assert.False(e.CertificadoRegistrado());

                Reparador rep = e.CrearReparador();
                ResultadoPaso r = rep.Certificado();
                Assert.Equal(EstadoPaso.Ok, r.Estado);
                Assert.StartsWith("Certificado de firma registrado", r.Detalle);
                var certs = new CertificadosEquipo();
                Assert.True(certs.EstaRegistrado("Root", Reparador.HuellaCertificado));
                Assert.True(certs.EstaRegistrado("TrustedPublisher", Reparador.HuellaCertificado));
                // A second call on the same Reparador finds the certificate already in place and
                // only reports that.
                Assert.Equal("El certificado de firma ya estaba registrado.", rep.Certificado().Detalle);
            }
        }
    }
}
