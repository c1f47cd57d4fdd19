/*
 * Reads the command line into Opciones and runs the repair window on an STA thread, which WinForms
 * and the clipboard require.
 */
using System;
using System.Windows.Forms;

namespace CyvoTix
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var op = new Opciones();
            // Unknown arguments are ignored. /carpeta= points the run at another folder, strips
            // surrounding quotes and marks it as a test folder: /carpeta="D:\copia" gives
            // D:\copia.
            foreach (string a in args ?? new string[0])
            {
                if (string.Equals(a, "/simular", StringComparison.OrdinalIgnoreCase))
                    op.Simular = true;
                else if (a.StartsWith("/carpeta=", StringComparison.OrdinalIgnoreCase))
                {
                    op.CarpetaApp = a.Substring("/carpeta=".Length).Trim('"');
                    op.CarpetaDePrueba = true;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormReparador(op));
        }
    }
}
