using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// Las pruebas comparten el pipe BradarenUpdater y los almacenes de certificados del equipo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvoTix.Tests
{
    /// <summary>
    /// Una instalacion de Bradaren en una carpeta temporal, su carpeta de publicaciones y la carpeta del
    /// administrador de servicios sustituto. Empieza sin el certificado de firma en el equipo y al terminar
    /// detiene el servicio y deja los almacenes de certificados como estaban.
    /// </summary>
    sealed class Entorno : IDisposable
    {
        /// <summary>
        /// Both stores are checked and restored. The certificate counts as present if it is in
        /// either one.
        /// </summary>
        private static readonly string[] Almacenes = { "Root", "TrustedPublisher" };
        /// <summary>
        /// One flag per entry of Almacenes, in the same order. It is read before QuitarCertificado
        /// so that Dispose puts the certificate back only where it was.
        /// </summary>
        private readonly bool[] _certificadoAntes;

        /// <summary>
        /// A new GUID for each instance, so leftover folders from earlier runs never collide.
        /// Dispose deletes the whole tree.
        /// </summary>
        public string Raiz { get; } = Path.Combine(Path.GetTempPath(), "cyvotix-" + Guid.NewGuid().ToString("N"));
        public string Bradaren => Path.Combine(Raiz, "Bradaren");
        public string Publicaciones => Path.Combine(Raiz, "publicaciones");
        public string Servicios => Path.Combine(Raiz, "servicios");
        public string ArchivoPid => Path.Combine(Servicios, ServicioUpdaterWindows.Nombre + ".pid");

        public Entorno(string canal = "Legacy-Estable", string version = "3.1.0")
        {
            Archivo("Bradaren.exe", "");
            Archivo("version.cfg", "Producto=Legacy\nVersionActual=" + version + "\n");
            if (canal != null)
                Archivo("Updater/appsettings.json", "{ \"Actualizador\": { \"Servidor\": { \"Canal\": \" " + canal + " \" } } }");
            Directory.CreateDirectory(Servicios);
            // This is process-wide. When two Entorno objects are alive, the folder of the one
            // created last is the one in effect.
            Environment.SetEnvironmentVariable("CYVOTIX_SERVICIOS", Servicios);
            // Recorded before QuitarCertificado, otherwise every flag would read false.
            _certificadoAntes = Almacenes.Select(a => new CertificadosEquipo().EstaRegistrado(a, Reparador.HuellaCertificado)).ToArray();
            QuitarCertificado();
        }

        /// <summary>Escribe un archivo dentro de la instalacion.</summary>
        public void Archivo(string ruta, string contenido)
        {
            string completa = Path.Combine(Bradaren, ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(completa));
            File.WriteAllText(completa, contenido);
        }

        /// <summary>Publica una version del canal Legacy-Estable con esos archivos.</summary>
        public void Publicar(string version, params string[] archivos)
        {
            // Always published under Legacy-Estable, which matches the default channel. The stub
            // matches channel folders ignoring case.
            string carpeta = Path.Combine(Publicaciones, "Legacy-Estable", version);
            Directory.CreateDirectory(carpeta);
            foreach (string a in archivos)
                File.WriteAllText(Path.Combine(carpeta, a), version);
        }

        /// <summary>Instala el servicio BradarenUpdater en el sustituto, con el sustituto del servicio como programa.</summary>
        public void DescribirServicio(string modoInicio)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BradarenUpdater.exe");
            // Three lines: start mode, program, arguments. The paths are quoted so that a space in
            // a path keeps it one argument.
            File.WriteAllLines(Path.Combine(Servicios, ServicioUpdaterWindows.Nombre + ".servicio"), new[]
            {
                modoInicio, "mono", "\"" + exe + "\" \"" + Bradaren + "\" \"" + Publicaciones + "\""
            });
        }

        public Reparador CrearReparador(bool simular = false, bool prueba = false)
        {
            var op = new Opciones { CarpetaApp = Bradaren, Simular = simular, CarpetaDePrueba = prueba };
            return new Reparador(op, new PipeUpdater(), new CertificadosEquipo(), new ServicioUpdaterWindows(), null);
        }

        /// <summary>Rutas y contenidos de todo lo que hay en la instalacion.</summary>
        public string Foto()
        {
            // Sorted so that two snapshots of the same tree compare equal. Folders appear without
            // "=".
            return string.Join("\n", Directory.GetFileSystemEntries(Bradaren, "*", SearchOption.AllDirectories).OrderBy(r => r)
                .Select(r => r + (File.Exists(r) ? "=" + File.ReadAllText(r) : "")));
        }

        public bool CertificadoRegistrado()
        {
            return Almacenes.Any(a => new CertificadosEquipo().EstaRegistrado(a, Reparador.HuellaCertificado));
        }

        public void DetenerServicio()
        {
            if (!File.Exists(ArchivoPid)) return;
            try
            {
                using (Process p = Process.GetProcessById(int.Parse(File.ReadAllText(ArchivoPid))))
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
            }
            catch (ArgumentException) { }
            File.Delete(ArchivoPid);
        }

        private static void QuitarCertificado()
        {
            foreach (string almacen in Almacenes)
                using (var store = new X509Store(almacen, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    foreach (X509Certificate2 c in store.Certificates.Find(X509FindType.FindByThumbprint, Reparador.HuellaCertificado, false))
                        store.Remove(c);
                }
        }

        public void Dispose()
        {
            DetenerServicio();
            QuitarCertificado();
            for (int i = 0; i < Almacenes.Length; i++)
                if (_certificadoAntes[i])
                    new CertificadosEquipo().Registrar(Almacenes[i], Reparador.LeerCertificadoEmbebido());
            // Deleted last, after the service that runs from these folders has been stopped.
            Directory.Delete(Raiz, true);
        }
    }
}
