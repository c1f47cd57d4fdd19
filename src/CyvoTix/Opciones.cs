using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyvoTix
{
    public sealed class Opciones
    {
        // Dónde está instalado Bradaren normalmente.
        public string CarpetaApp { get; set; } = @"C:\Bradaren";

        public bool Simular { get; set; }

        public bool CarpetaDePrueba { get; set; }
    }
}
