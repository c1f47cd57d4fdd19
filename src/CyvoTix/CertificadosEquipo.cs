/*
 * Checks for and adds certificates in a named certificate store under the local machine location.
 * EstaRegistrado opens the store read-only and compares thumbprints; Registrar parses raw
 * certificate bytes and adds the certificate with read-write access.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace CyvoTix
{
    /// <summary>Almacen de certificados del equipo (LocalMachine\Root y TrustedPublisher).</summary>
    public sealed class CertificadosEquipo : ICertificados
    {
        public bool EstaRegistrado(string almacen, string huella)
        {
            using (var store = new X509Store(almacen, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                // The match ignores case, so a thumbprint given as "ab12" matches a stored "AB12";
                // a null huella matches no certificate.
                return store.Certificates.Cast<X509Certificate2>()
                    .Any(c => string.Equals(c.Thumbprint, huella, System.StringComparison.OrdinalIgnoreCase));
            }
        }

        public void Registrar(string almacen, byte[] certificado)
        {
            using (var cert = new X509Certificate2(certificado))
            using (var store = new X509Store(almacen, StoreLocation.LocalMachine))
            {
                // Writing to a local machine store generally needs administrative rights, so
                // opening it for read-write can fail without them.
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
        }
    }
}
