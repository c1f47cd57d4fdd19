/*
 * Carries the run's settings: install folder, simulation flag and whether the folder is a test
 * copy.
 */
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
