/*
 * FormReparador runs here on its own STA thread with its own message loop, opened as Program would
 * open it, with only CarpetaApp set, so it makes real changes. A WinForms timer on that thread
 * stands in for the user. It accepts every other open form as the install confirmation, and once
 * btnCerrar is enabled it copies the result label, its colour and the step count out, then clicks
 * Close. The published 3.2.0 has no files, so the install succeeds but Verificar still finds DLL
 * missing, and the window must not show a success.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CyvoTix.Tests
{
    /// <summary>
    /// La ventana de reparacion de principio a fin, como la abre Program. Necesita pantalla
    /// (DISPLAY; en CI, xvfb-run).
    /// </summary>
    public class VentanaTests
    {
        [Fact]
        public void InstalacionOkConVerificacionEnAviso_NoSeDaPorReparada()
        {
            using (var e = new Entorno())
            {
                e.DescribirServicio("Manual");
                e.Publicar("3.2.0");   // la version nueva no trae las DLL de Legacy
                string texto = null;
                Color color = Color.Empty;
                int filas = 0;

                var hilo = new Thread(() =>
                {
                    var form = new FormReparador(new Opciones { CarpetaApp = e.Bradaren });
                    Control resultado = form.Controls.Find("lblResultado", true)[0];
                    var cerrar = (Button)form.Controls.Find("btnCerrar", true)[0];
                    var reloj = new System.Windows.Forms.Timer { Interval = 200 };
                    reloj.Tick += (s, ev) =>
                    {
                        // Acepta la confirmacion de instalar, como el usuario.
                        foreach (Form dialogo in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                            dialogo.DialogResult = DialogResult.OK;
                        // An enabled Close button is taken as the sign that all steps have
                        // finished.
                        if (!cerrar.Enabled) return;
                        reloj.Stop();
                        texto = resultado.Text;
                        color = resultado.ForeColor;
                        filas = ((ListView)form.Controls.Find("lvPasos", true)[0]).Items.Count;
                        // Closing the form ends Application.Run, letting the thread finish so that
                        // Join returns.
                        cerrar.PerformClick();
                    };
                    reloj.Start();
                    Application.Run(form);
                });
                // WinForms requires a single-threaded apartment for the UI thread.
                hilo.SetApartmentState(ApartmentState.STA);
                hilo.Start();
                Assert.True(hilo.Join(TimeSpan.FromMinutes(2)), "La ventana no termino.");

                // The copied values were set on the UI thread before it ended, so they can be read
                // safely after Join.
                Assert.Equal(8, filas);
                Assert.StartsWith("Version instalada: 3.2.0. Faltan: FacilFactDLL.dll", texto);
                Assert.Equal(Color.DarkRed, color);
            }
        }
    }
}
