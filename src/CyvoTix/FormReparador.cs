/*
 * Shows the repair run in a window. When the window first appears, it walks Reparador's steps in a
 * fixed order, adds one list row per step and ends with a coloured verdict. Each step's work runs
 * on a thread-pool thread through Paso, while rows, labels and the elapsed-time timer are only
 * touched on the UI thread after each await. Every message goes through Registrar to a timestamped
 * log file, and the Reparador built here calls that same method from its worker threads. The Close
 * and support-copy buttons stay disabled, and user closes are refused, until the run ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyvoTix
{
    public class FormReparador : Form
    {
        private readonly Opciones _op;
        private readonly Reparador _rep;
        private readonly string _rutaLog;
        /// <summary>
        /// Set at the start of FormReparador_Shown and cleared only after the verdict is shown;
        /// FormReparador_FormClosing reads it to refuse closes while a step is running.
        /// </summary>
        private bool _enCurso;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblTitulo;
        private System.Windows.Forms.Label lblDetectado;
        private System.Windows.Forms.ListView lvPasos;
        private System.Windows.Forms.ColumnHeader colPaso;
        private System.Windows.Forms.ColumnHeader colEstado;
        private System.Windows.Forms.ColumnHeader colDetalle;
        private System.Windows.Forms.ProgressBar barra;
        private System.Windows.Forms.Label lblResultado;
        private System.Windows.Forms.Button btnCopiar;
        private System.Windows.Forms.Button btnCerrar;

        private readonly StringBuilder _registro = new StringBuilder();

        public FormReparador(Opciones op)
        {
            InitializeComponent();
            _op = op;
            // Title suffixes flag a simulated run or a test folder; both can appear together,
            // since Program can set both flags.
            if (op.Simular) this.Text += " (SIMULACION: no se cambia nada)";
            if (op.CarpetaDePrueba) this.Text += " (CARPETA DE PRUEBA: " + op.CarpetaApp + ")";

            // Si una carpeta de pruebas lleva su propio log, se guarda ahí
            // y no en el del equipo real.
            string carpetaLog = op.CarpetaDePrueba
                ? Path.Combine(op.CarpetaApp, "..", "logs-reparador")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                               "Bradaren", "Logs", "Reparador");
            // A failure to create the folder is swallowed; Registrar then fails silently on each
            // write, so the run goes on without a file log.
            try { Directory.CreateDirectory(carpetaLog); } catch { }
            // One file per run, named by its start time to the second in the pattern
            // reparador-yyyyMMdd-HHmmss.log.
            _rutaLog = Path.Combine(carpetaLog, "reparador-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");

            IPipeUpdater pipe = new PipeUpdater();
            ICertificados certs = new CertificadosEquipo();
            IServicioUpdater serv = new ServicioUpdaterWindows();
            // Registrar is handed to Reparador as its log callback, so the notes Reparador writes
            // on its own land in the same file as the step lines.
            _rep = new Reparador(op, pipe, certs, serv, Registrar);
        }

        /// <summary>
        /// Prefixes each line with a second-resolution timestamp, appends it to the in-memory
        /// buffer under a lock and to the log file, and ignores write errors. The lock is needed
        /// because this runs from thread-pool threads as well as the UI thread.
        /// </summary>
        private void Registrar(string linea)
        {
            string marcada = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + linea;
            lock (_registro) _registro.AppendLine(marcada);
            try { File.AppendAllText(_rutaLog, marcada + Environment.NewLine, System.Text.Encoding.UTF8); } catch { }
        }

        /// <summary>
        /// Runs once, when the window first appears. Any exception escaping Ejecutar is logged in
        /// full and turned into a failure text, so the finishing block always runs: the marquee
        /// becomes a full bar, the verdict turns green or red, and both buttons are enabled.
        /// </summary>
        private async void FormReparador_Shown(object sender, EventArgs e)
        {
            _enCurso = true;
            Registrar("Inicio. Carpeta " + _op.CarpetaApp + ", simular=" + _op.Simular + ", prueba=" + _op.CarpetaDePrueba);
            string texto;
            bool ok;
            try
            {
                var final = await Ejecutar();
                ok = final.Key;
                texto = final.Value;
            }
            catch (Exception ex)
            {
                Registrar("EXCEPCION: " + ex);
                ok = false;
                texto = "No se pudo completar la reparacion: " + ex.Message;
            }
            Registrar("Resultado: " + texto);

            barra.Style = ProgressBarStyle.Continuous;
            barra.Value = 100;
            lblResultado.ForeColor = ok ? Color.DarkGreen : Color.DarkRed;
            lblResultado.Text = texto;
            btnCopiar.Enabled = true;
            btnCerrar.Enabled = true;
            _enCurso = false;
        }

        /// <summary>
        /// Each step is gated by its Detener flag: a stop after detection, certificate or service
        /// ends the run as a failure with that step's detail. Buscar sets Detener both when nothing
        /// is left to install and in simulated or test-folder runs, and those cases divert to the
        /// final check instead of Instalar.
        /// </summary>
        private async Task<KeyValuePair<bool, string>> Ejecutar()
        {
            var r = await Paso("Revisar el equipo", () => Task.FromResult(_rep.Detectar()));
            // The header shows the detected installation only when detection returned Ok.
            lblDetectado.Text = r.Estado == EstadoPaso.Ok ? r.Detalle : "No se pudo continuar.";
            if (r.Detener) return Fin(false, r.Detalle);

            r = await Paso("Certificado de firma", () => Task.FromResult(_rep.Certificado()));
            if (r.Detener) return Fin(false, r.Detalle);

            // Detener is not consulted after these two steps, so the run goes on whatever they
            // return.
            r = await Paso("Carpeta Db", () => Task.FromResult(_rep.CarpetaDb()));
            r = await Paso("DLL de Legacy", () => Task.FromResult(_rep.DllRequeridas()));

            r = await Paso("Servicio de actualizacion", () => _rep.Servicio());
            if (r.Detener) return Fin(false, r.Detalle);

            r = await Paso("Buscar y descargar", () => _rep.Buscar(),
                "Descargando la ultima version (puede tardar varios minutos)...");
            // Example: Buscar reporting AlDia with Estado Ok ends the run as success with its
            // detail, while an Error from the search ends it as failure. Simulated and test-folder
            // runs always end green and leave the details to the Detalle column.
            if (r.Detener)
            {
                await Paso("Verificacion final", () => Task.FromResult(_rep.Verificar()));
                if (_op.Simular || _op.CarpetaDePrueba)
                    return Fin(true, "Simulacion terminada: revise la columna Detalle.");
                return Fin(r.Estado == EstadoPaso.Ok, r.Detalle);
            }

            // ConfirmarCierre is passed to Instalar, which calls it from a worker thread before
            // asking the service to apply the update.
            r = await Paso("Instalar", () => _rep.Instalar(ConfirmarCierre),
                "Instalando: Bradaren se cerrara y se volvera a abrir solo...");
            var verificacion = await Paso("Verificacion final", () => Task.FromResult(_rep.Verificar()));

            // Verdict rules: install and check both Ok gives success with the new version; install
            // Ok but check only Aviso gives failure with what the check found. Any other case
            // shows the install's own detail and counts as success unless it was Error, so a
            // postponed install, or one still running after the wait, shows green.
            if (r.Estado == EstadoPaso.Ok && verificacion.Estado == EstadoPaso.Ok)
                return Fin(true, "Bradaren actualizado a " + _rep.VersionFinal + ". Ya puede usarlo.");
            if (r.Estado == EstadoPaso.Ok)
                return Fin(false, verificacion.Detalle);
            return Fin(r.Estado != EstadoPaso.Error, r.Detalle);
        }

        private static KeyValuePair<bool, string> Fin(bool ok, string texto)
        {
            return new KeyValuePair<bool, string>(ok, texto);
        }

        /// <summary>Envuelve una acción: muestra el paso, registra su detalle y devuelve el resultado.</summary>
        private async Task<ResultadoPaso> Paso(string nombre, Func<Task<ResultadoPaso>> accion, string enCurso = null)
        {
            // The row is added as "En curso" before the work starts, so a step that hangs stays
            // visible; the optional progress text fills the Detalle column meanwhile.
            var fila = new ListViewItem(new string[] { nombre, "En curso", enCurso ?? "" });
            lvPasos.Items.Add(fila);
            fila.EnsureVisible();
            Registrar("Paso: " + nombre);

            var inicio = DateTime.Now;
            // The WinForms timer ticks on the UI thread, so its handler can write to the row
            // directly. It starts only for steps that pass a progress text; after 42 s the cell
            // reads that text followed by "42 s".
            var reloj = new System.Windows.Forms.Timer { Interval = 1000 };
            if (enCurso != null)
            {
                reloj.Tick += (s, ev) => fila.SubItems[2].Text = enCurso + " " + (int)(DateTime.Now - inicio).TotalSeconds + " s";
                reloj.Start();
            }

            ResultadoPaso r;
            // The action runs on a thread-pool thread and the await resumes on the UI thread for
            // the row updates below. An exception becomes an Error that stops the run, and the
            // timer is stopped and disposed either way.
            try { r = await Task.Run(accion); }
            catch (Exception ex) { r = ResultadoPaso.De(EstadoPaso.Error, ex.Message, true); }
            finally { reloj.Stop(); reloj.Dispose(); }

            fila.SubItems[1].Text = TextoEstado(r.Estado);
            fila.SubItems[2].Text = r.Detalle;
            fila.ForeColor = ColorEstado(r.Estado);
            Registrar("  " + r.Estado + ": " + r.Detalle);
            return r;
        }

        /// <summary>
        /// Called from Instalar on a worker thread. Invoke runs the dialog on the UI thread and
        /// blocks until the user answers, so the captured ok is already set when Invoke returns.
        /// Only OK counts as consent; Cancel or closing the box gives false.
        /// </summary>
        private bool ConfirmarCierre(string version)
        {
            bool ok = false;
            this.Invoke(new Action(() =>
            {
                ok = MessageBox.Show(this,
                    "La version " + version + " esta lista.\n\nBradaren se cerrara y se volvera a abrir solo cuando termine (alrededor de un minuto).\nGuarde su trabajo antes de continuar.\n\n¿Instalar ahora?",
                    "Reparar Bradaren", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK;
            }));
            Registrar("Confirmacion de instalacion: " + ok);
            return ok;
        }

        /// <summary>
        /// Maps step states to the Estado column text; Pendiente and EnCurso fall through to their
        /// enum names.
        /// </summary>
        private static string TextoEstado(EstadoPaso e)
        {
            switch (e)
            {
                case EstadoPaso.Ok: return "OK";
                case EstadoPaso.Omitido: return "Omitido";
                case EstadoPaso.Aviso: return "Atencion";
                case EstadoPaso.Error: return "Error";
                default: return e.ToString();
            }
        }

        /// <summary>
        /// Ok, Aviso and Error get their own colours; Omitido and any other state are grey.
        /// </summary>
        private static Color ColorEstado(EstadoPaso e)
        {
            switch (e)
            {
                case EstadoPaso.Ok: return Color.DarkGreen;
                case EstadoPaso.Aviso: return Color.DarkOrange;
                case EstadoPaso.Error: return Color.DarkRed;
                default: return Color.DimGray;
            }
        }

        /// <summary>
        /// Builds a plain-text summary for support from the rows as they stand, the detected
        /// product, channel and versions, and the service's last error if Buscar recorded one. The
        /// final version is reread from version.cfg rather than taken from VersionFinal, so it
        /// reflects the folder even when the run stopped before Instalar.
        /// </summary>
        private void btnCopiar_Click(object sender, EventArgs e)
        {
            var texto = new StringBuilder();
            texto.AppendLine("Reparar Bradaren - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            texto.AppendLine("Equipo: " + Environment.MachineName);
            texto.AppendLine("Producto: " + Reparador.NombreProducto(_rep.Producto) + "  Canal: " + (_rep.Canal ?? "?"));
            texto.AppendLine("Version inicial: " + (_rep.VersionInicial ?? "?") + "  Version final: " +
                (Reparador.LeerVersion(Path.Combine(_op.CarpetaApp, "version.cfg")) ?? "?"));
            foreach (ListViewItem fila in lvPasos.Items)
                texto.AppendLine("- " + fila.SubItems[0].Text + ": " + fila.SubItems[1].Text + ". " + fila.SubItems[2].Text);
            if (!string.IsNullOrEmpty(_rep.UltimoErrorServicio))
                texto.AppendLine("Ultimo error del servicio: " + _rep.UltimoErrorServicio);
            texto.AppendLine("Resultado: " + lblResultado.Text);
            // Setting the clipboard can throw while another process holds it; the error is then
            // shown in a dialog instead of escaping the handler.
            try
            {
                Clipboard.SetText(texto.ToString());
                MessageBox.Show(this, "Datos copiados. Peguelos en el mensaje a soporte.", "Reparar Bradaren",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudo copiar: " + ex.Message, "Reparar Bradaren",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void FormReparador_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only closes started by the user are refused mid-run; closes for other reasons, such
            // as Windows shutting down, go through.
            if (_enCurso && e.CloseReason == CloseReason.UserClosing)
            {
                MessageBox.Show(this, "Espere a que termine la reparacion.", "Reparar Bradaren",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                e.Cancel = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The progress bar starts as a marquee and both buttons start disabled, and
        /// FormReparador_Shown switches them once the run ends. The Shown and FormClosing handlers
        /// are attached at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitulo = new System.Windows.Forms.Label();
            this.lblDetectado = new System.Windows.Forms.Label();
            this.lvPasos = new System.Windows.Forms.ListView();
            this.colPaso = new System.Windows.Forms.ColumnHeader();
            this.colEstado = new System.Windows.Forms.ColumnHeader();
            this.colDetalle = new System.Windows.Forms.ColumnHeader();
            this.barra = new System.Windows.Forms.ProgressBar();
            this.lblResultado = new System.Windows.Forms.Label();
            this.btnCopiar = new System.Windows.Forms.Button();
            this.btnCerrar = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblTitulo
            // 
            this.lblTitulo.AutoSize = true;
            this.lblTitulo.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            this.lblTitulo.Location = new System.Drawing.Point(16, 12);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.Size = new System.Drawing.Size(230, 25);
            this.lblTitulo.TabIndex = 0;
            this.lblTitulo.Text = "Reparar Bradaren";
            // 
            // lblDetectado
            // 
            this.lblDetectado.AutoSize = true;
            this.lblDetectado.Font = new System.Drawing.Font("Segoe UI", 9.75F);
            this.lblDetectado.Location = new System.Drawing.Point(18, 44);
            this.lblDetectado.Name = "lblDetectado";
            this.lblDetectado.Size = new System.Drawing.Size(150, 17);
            this.lblDetectado.TabIndex = 1;
            this.lblDetectado.Text = "Revisando el equipo...";
            // 
            // lvPasos
            // 
            this.lvPasos.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lvPasos.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.colPaso, this.colEstado, this.colDetalle });
            this.lvPasos.Font = new System.Drawing.Font("Segoe UI", 9.75F);
            this.lvPasos.FullRowSelect = true;
            this.lvPasos.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvPasos.HideSelection = false;
            this.lvPasos.Location = new System.Drawing.Point(16, 72);
            this.lvPasos.MultiSelect = false;
            this.lvPasos.Name = "lvPasos";
            this.lvPasos.Size = new System.Drawing.Size(792, 250);
            this.lvPasos.TabIndex = 2;
            this.lvPasos.UseCompatibleStateImageBehavior = false;
            this.lvPasos.View = System.Windows.Forms.View.Details;
            // 
            // colPaso
            // 
            this.colPaso.Text = "Paso";
            this.colPaso.Width = 200;
            // 
            // colEstado
            // 
            this.colEstado.Text = "Estado";
            this.colEstado.Width = 90;
            // 
            // colDetalle
            // 
            this.colDetalle.Text = "Detalle";
            this.colDetalle.Width = 480;
            // 
            // barra
            // 
            this.barra.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left
                | System.Windows.Forms.AnchorStyles.Right;
            this.barra.Location = new System.Drawing.Point(16, 332);
            this.barra.MarqueeAnimationSpeed = 30;
            this.barra.Name = "barra";
            this.barra.Size = new System.Drawing.Size(792, 14);
            this.barra.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.barra.TabIndex = 3;
            // 
            // lblResultado
            // 
            this.lblResultado.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left
                | System.Windows.Forms.AnchorStyles.Right;
            this.lblResultado.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold);
            this.lblResultado.Location = new System.Drawing.Point(16, 354);
            this.lblResultado.Name = "lblResultado";
            this.lblResultado.Size = new System.Drawing.Size(792, 44);
            this.lblResultado.TabIndex = 4;
            this.lblResultado.Text = "";
            // 
            // btnCopiar
            // 
            this.btnCopiar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btnCopiar.Enabled = false;
            this.btnCopiar.Font = new System.Drawing.Font("Segoe UI", 9.75F);
            this.btnCopiar.Location = new System.Drawing.Point(16, 404);
            this.btnCopiar.Name = "btnCopiar";
            this.btnCopiar.Size = new System.Drawing.Size(220, 32);
            this.btnCopiar.TabIndex = 5;
            this.btnCopiar.Text = "Copiar datos para soporte";
            this.btnCopiar.UseVisualStyleBackColor = true;
            this.btnCopiar.Click += new System.EventHandler(this.btnCopiar_Click);
            // 
            // btnCerrar
            // 
            this.btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnCerrar.Enabled = false;
            this.btnCerrar.Font = new System.Drawing.Font("Segoe UI", 9.75F);
            this.btnCerrar.Location = new System.Drawing.Point(688, 404);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(120, 32);
            this.btnCerrar.TabIndex = 6;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.UseVisualStyleBackColor = true;
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // FormReparador
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(824, 450);
            this.Controls.Add(this.btnCerrar);
            this.Controls.Add(this.btnCopiar);
            this.Controls.Add(this.lblResultado);
            this.Controls.Add(this.barra);
            this.Controls.Add(this.lvPasos);
            this.Controls.Add(this.lblDetectado);
            this.Controls.Add(this.lblTitulo);
            this.MinimumSize = new System.Drawing.Size(700, 420);
            this.Name = "FormReparador";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Reparar Bradaren";
            this.Shown += new System.EventHandler(this.FormReparador_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormReparador_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
