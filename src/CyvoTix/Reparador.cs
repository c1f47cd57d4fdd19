/*
 * Carries out each repair step against the installation folder and reports it as a ResultadoPaso.
 * It talks to the update service through text commands on IPipeUpdater, to the certificate stores
 * through ICertificados and to the service manager through IServicioUpdater. Steps share state
 * through the public properties: Detectar must run first because it fills Canal, Producto and
 * VersionInicial, which later steps test, and Buscar fills VersionLista, without which Instalar
 * does nothing. With Simular, steps stop short of changing anything and return an Aviso starting
 * "Haria:"; with a test folder, the certificate, service and server steps are skipped. The static
 * helpers at the end parse files and replies without changing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.Web.Script.Serialization;

namespace CyvoTix
{
    /// <summary>Cómo terminó un paso: con éxito, cuando no correspondía hacerlo, con un aviso o con error.</summary>
    public enum EstadoPaso { Pendiente, EnCurso, Ok, Omitido, Aviso, Error }

    /// <summary>Resultado de un paso: su estado, una explicación para mostrar y si lo que viene después ya no tiene sentido.</summary>
    public sealed class ResultadoPaso
    {
        public EstadoPaso Estado { get; set; }
        public string Detalle { get; set; }
        /// <summary>
        /// When true, Ejecutar ends the run after this step, or after Buscar jumps straight to the
        /// final check.
        /// </summary>
        public bool Detener { get; set; }

        public static ResultadoPaso De(EstadoPaso e, string d, bool detener = false)
        {
            return new ResultadoPaso { Estado = e, Detalle = d, Detener = detener };
        }
    }

    public enum EstadoServicio { NoExiste, Detenido, EnEjecucion, Deshabilitado, Otro }

    public interface IPipeUpdater
    {
        /// <summary>
        /// Callers treat a null reply as no response from the service.
        /// </summary>
        Task<string> EnviarAsync(string comando, int timeoutMs);
    }

    public interface ICertificados
    {
        /// <summary>
        /// almacen is a store name, "Root" or "TrustedPublisher", and huella a thumbprint string.
        /// </summary>
        bool EstaRegistrado(string almacen, string huella);
        void Registrar(string almacen, byte[] certificado);
    }

    public interface IServicioUpdater
    {
        EstadoServicio Consultar();
        /// <summary>
        /// Servicio treats false as a failure to start within the wait.
        /// </summary>
        bool Arrancar(TimeSpan espera);
    }

    public sealed class Reparador
    {
        /// <summary>
        /// Thumbprint looked up in both stores before and after registration; the recheck only
        /// passes if the embedded certificate carries this thumbprint.
        /// </summary>
        public const string HuellaCertificado = "72890DC34DA087F805AE107BB1818D989D059754";
        /// <summary>
        /// CHECK gets 600000 ms, the 10 minutes quoted in Buscar's message. 5000 ms is both the
        /// STATUS/STATUSJSON timeout and the pause between STATUS retries, and APPLY gets 60000 ms.
        /// </summary>
        public const int TimeoutCheckMs = 600000;
        public const int TimeoutCortoMs = 5000;
        public const int TimeoutApplyMs = 60000;

        /// <summary>
        /// Files the legacy product needs in the folder root; PlanDll and Verificar test each one
        /// by name, and only when Producto is "legacy".
        /// </summary>
        public static readonly string[] DllRequeridasLegacy =
        {
            "FacilFactDLL.dll",
            "IKVM.Runtime.dll",
            "IKVM.OpenJDK.Core.dll",
            "IKVM.OpenJDK.Security.dll",
            "IKVM.OpenJDK.Text.dll",
            "IKVM.OpenJDK.Util.dll",
            "IKVM.OpenJDK.XML.API.dll",
            "IKVM.OpenJDK.XML.Parse.dll"
        };

        private readonly Opciones _op;
        private readonly IPipeUpdater _pipe;
        private readonly ICertificados _certs;
        private readonly IServicioUpdater _servicio;
        private readonly Action<string> _log;

        /// <summary>
        /// Canal, Producto and VersionInicial are set by Detectar. VersionFinal is set by Buscar
        /// when the install is already current, or by Instalar once version.cfg shows the new
        /// version. The form reads all of them for its summary.
        /// </summary>
        public string Canal { get; private set; }
        public string Producto { get; private set; }
        public string VersionInicial { get; private set; }
        public string VersionFinal { get; private set; }
        /// <summary>Version que el servicio dejo descargada y lista (si hay).</summary>
        public string VersionLista { get; private set; }
        /// <summary>Ultimo error conocido del servicio (pipe STATUSJSON), para que el mensaje sea concreto.</summary>
        public string UltimoErrorServicio { get; private set; }

        public Reparador(Opciones op, IPipeUpdater pipe, ICertificados certs, IServicioUpdater servicio, Action<string> log)
        {
            _op = op;
            _pipe = pipe;
            _certs = certs;
            _servicio = servicio;
            // A null log becomes a no-op, so steps can call _log unconditionally.
            _log = log ?? delegate { };
        }

        private bool SoloLecturaSistema
        {
            get { return _op.Simular || _op.CarpetaDePrueba; }
        }

        private string Raiz { get { return _op.CarpetaApp; } }

        // ------------------------------------------------------------------
        // 1 · Detectar la instalacion
        // ------------------------------------------------------------------
        public ResultadoPaso Detectar()
        {
            // All three values are read before the existence check, so the summary and the
            // installer hint have them even when the run stops here; unreadable files leave them
            // null.
            VersionInicial = LeerVersion(Path.Combine(Raiz, "version.cfg"));
            Canal = LeerCanal(Path.Combine(Raiz, "Updater", "appsettings.json"));
            Producto = ProductoDeCanal(Canal);

            bool hayBradaren = File.Exists(Path.Combine(Raiz, "Bradaren.exe"));

            if (!hayBradaren)
                return ResultadoPaso.De(EstadoPaso.Error,
                    "No se encontro Bradaren en " + Raiz +
                    ". Use el instalador completo: " + LinkInstalador(Canal), true);

            // A test folder is assumed to have a running service, so the machine's service isn't
            // queried.
            EstadoServicio estado = _op.CarpetaDePrueba ? EstadoServicio.EnEjecucion : _servicio.Consultar();

            // An empty Canal (no readable appsettings.json or no Canal key) is treated like a
            // missing service: both mean no auto-updating install, and the run stops.
            if (estado == EstadoServicio.NoExiste || string.IsNullOrEmpty(Canal))
                return ResultadoPaso.De(EstadoPaso.Error,
                    "Este equipo no tiene la instalacion con actualizador automatico. "
                    + "Use el instalador completo: " + LinkInstalador(Canal), true);

            return ResultadoPaso.De(EstadoPaso.Ok,
                "Bradaren " + NombreProducto(Producto) + ", canal " + Canal +
                ", version instalada " + (VersionInicial ?? "(desconocida)") + ".", false);
        }

        // ------------------------------------------------------------------
        // 2 · Certificado de firma en el almacen de Windows
        // ------------------------------------------------------------------
        public ResultadoPaso Certificado()
        {
            if (_op.CarpetaDePrueba)
                return ResultadoPaso.De(EstadoPaso.Omitido, "Carpeta de prueba: no se toca el certificado del equipo.", false);

            // Both stores are required. Only the missing ones are written, then both are
            // rechecked, so a registration that doesn't show up afterwards ends as an Error that
            // stops the run.
            bool root = _certs.EstaRegistrado("Root", HuellaCertificado);
            bool publisher = _certs.EstaRegistrado("TrustedPublisher", HuellaCertificado);
            if (root && publisher)
                return ResultadoPaso.De(EstadoPaso.Ok, "El certificado de firma ya estaba registrado.", false);

            // Example: with Root present and TrustedPublisher missing, a simulation reports "falta
            // en TrustedPublisher" and a real run writes only that store.
            if (_op.Simular)
                return ResultadoPaso.De(EstadoPaso.Aviso,
                    "Haria: registrar el certificado de firma (falta en " + (root ? "" : "Root ") + (publisher ? "" : "TrustedPublisher") + ").", false);

            byte[] cer = LeerCertificadoEmbebido();
            if (!root) _certs.Registrar("Root", cer);
            if (!publisher) _certs.Registrar("TrustedPublisher", cer);

            if (_certs.EstaRegistrado("Root", HuellaCertificado) && _certs.EstaRegistrado("TrustedPublisher", HuellaCertificado))
                return ResultadoPaso.De(EstadoPaso.Ok, "Certificado de firma registrado. Las actualizaciones ya no se rechazaran por firma.", false);

            return ResultadoPaso.De(EstadoPaso.Error, "No se pudo registrar el certificado de firma.", true);
        }

        public static byte[] LeerCertificadoEmbebido()
        {
            var asm = Assembly.GetExecutingAssembly();
            // Looked up under the namespace-qualified name first, then the bare name. If neither
            // exists, the exception becomes an Error in Paso that stops the run.
            using (Stream s = asm.GetManifestResourceStream("CyvoTix.cer.BradarenReleaseSigning.cer")
                              ?? asm.GetManifestResourceStream("BradarenReleaseSigning.cer"))
            {
                if (s == null)
                    throw new InvalidOperationException("El certificado no esta embebido en el reparador.");
                using (var m = new MemoryStream())
                {
                    s.CopyTo(m);
                    return m.ToArray();
                }
            }
        }

        // ------------------------------------------------------------------
        // 3 · Carpeta Db de 0 bytes
        // ------------------------------------------------------------------
        public ResultadoPaso CarpetaDb()
        {
            // Also Omitido when Producto is null, since the test is against "legacy" only.
            if (Producto != "legacy")
                return ResultadoPaso.De(EstadoPaso.Omitido, "No aplica a Comercial.", false);

            string db = Path.Combine(Raiz, "Db");
            if (!Directory.Exists(db))
                return ResultadoPaso.De(EstadoPaso.Ok, "No hay carpeta Db.", false);

            // The folder is renamed, not deleted, to a timestamped sibling named
            // Db.desactivado-yyyyMMdd-HHmmss; Directory.Move throws if that name already exists.
            string archivo = db + ".desactivado-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            if (_op.Simular)
                return ResultadoPaso.De(EstadoPaso.Aviso,
                    "Haria: renombrar la carpeta Db a " + Path.GetFileName(archivo) + " (impide que Bradaren abra). No se borra ni se toca la base de datos.", false);

            Directory.Move(db, archivo);
            _log("Db renombrada a " + archivo);
            return ResultadoPaso.De(EstadoPaso.Ok, "Carpeta Db desactivada (" + Path.GetFileName(archivo) + "). La base de datos no se toco.", false);
        }

        /// <summary>DLL requeridas que no estan, con su copia local. null = sin copia valida.</summary>
        public IList<KeyValuePair<string, string>> PlanDll()
        {
            var plan = new List<KeyValuePair<string, string>>();
            // Candidate sources are the instalador-* folders under _obsoletos, in descending name
            // order; without that folder there are none.
            var viejos = Directory.Exists(Path.Combine(Raiz, "_obsoletos"))
                ? Directory.GetDirectories(Path.Combine(Raiz, "_obsoletos"), "instalador-*")
                          .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();

            // Only DLLs missing from the root enter the plan, each paired with the first candidate
            // folder that holds it, or null. Example: two of eight missing, one of them found in
            // an old folder, gives two entries, one with a null source.
            foreach (string dll in DllRequeridasLegacy)
            {
                if (File.Exists(Path.Combine(Raiz, dll))) continue;
                string fuente = viejos.Select(c => Path.Combine(c, dll)).FirstOrDefault(File.Exists);
                plan.Add(new KeyValuePair<string, string>(dll, fuente));
            }
            return plan;
        }

        public ResultadoPaso DllRequeridas()
        {
            if (Producto != "legacy")
                return ResultadoPaso.De(EstadoPaso.Omitido, "No aplica a Comercial.", false);

            IList<KeyValuePair<string, string>> plan = PlanDll();
            // An empty plan means no required DLL is missing.
            if (plan.Count == 0)
                return ResultadoPaso.De(EstadoPaso.Ok, "Estan las " + DllRequeridasLegacy.Length + " DLL que Legacy exige al arrancar.", false);

            var restaurables = plan.Where(p => p.Value != null).ToList();
            var sinCopia = plan.Where(p => p.Value == null).Select(p => p.Key).ToList();

            if (_op.Simular)
                return ResultadoPaso.De(EstadoPaso.Aviso,
                    (restaurables.Count > 0 ? "Haria: restaurar " + string.Join(", ", restaurables.Select(p => p.Key)) + ". " : "") +
                    (sinCopia.Count > 0 ? "Faltan sin copia local (las trae la actualizacion): " + string.Join(", ", sinCopia) + "." : ""), false);

            foreach (KeyValuePair<string, string> p in restaurables)
            {
                // With overwrite false, File.Copy throws if the target exists. The plan only lists
                // names that were absent from the root when it was built.
                File.Copy(p.Value, Path.Combine(Raiz, p.Key), false);
                _log("Restaurada " + p.Key + " desde " + p.Value);
            }
            // Example: two missing with one restored gives an Aviso naming the restored DLL and
            // "Faltan 1 DLL"; when every missing DLL had a copy, the result is Ok.
            if (sinCopia.Count == 0)
                return ResultadoPaso.De(EstadoPaso.Ok, "Restauradas: " + string.Join(", ", restaurables.Select(p => p.Key)) + ".", false);
            return ResultadoPaso.De(EstadoPaso.Aviso,
                (restaurables.Count > 0 ? "Restauradas: " + string.Join(", ", restaurables.Select(p => p.Key)) + ". " : "") +
                "Faltan " + sinCopia.Count + " DLL sin copia local; las trae la actualizacion de los pasos siguientes.", false);
        }

        // ------------------------------------------------------------------
        // 4 y 5 · Servicio de actualizacion
        // ------------------------------------------------------------------
        public async Task<ResultadoPaso> Servicio()
        {
            if (_op.CarpetaDePrueba)
                return ResultadoPaso.De(EstadoPaso.Omitido, "Carpeta de prueba: no se toca el servicio.", false);

            // A disabled service is reported and left as it is. A stopped one is started with a 30
            // s wait, or in a simulation only reported.
            EstadoServicio estado = _servicio.Consultar();
            if (estado == EstadoServicio.Deshabilitado)
                return ResultadoPaso.De(EstadoPaso.Error, "El servicio de actualizacion esta DESHABILITADO. Un administrador debe habilitarlo; el reparador no lo cambia.", true);

            if (estado != EstadoServicio.EnEjecucion)
            {
                if (_op.Simular)
                    return ResultadoPaso.De(EstadoPaso.Aviso, "Haria: arrancar el servicio de actualizacion (esta detenido).", false);
                if (!_servicio.Arrancar(TimeSpan.FromSeconds(30)))
                    return ResultadoPaso.De(EstadoPaso.Error, "No se pudo arrancar el servicio de actualizacion.", true);
            }

            // Up to 12 STATUS calls, each followed by a 5 s pause when it gets no reply; any
            // non-null reply counts as the service answering. The message depends on whether the
            // service was already running before this step.
            for (int i = 0; i < 12; i++)
            {
                string r = await _pipe.EnviarAsync("STATUS", TimeoutCortoMs).ConfigureAwait(false);
                if (r != null)
                    return ResultadoPaso.De(EstadoPaso.Ok, estado == EstadoServicio.EnEjecucion
                        ? "El servicio de actualizacion esta funcionando."
                        : "Servicio de actualizacion arrancado.", false);
                await Task.Delay(TimeoutCortoMs).ConfigureAwait(false);
            }
            return ResultadoPaso.De(EstadoPaso.Error, "El servicio de actualizacion no responde.", true);
        }

        // ------------------------------------------------------------------
        // 6 · Buscar la actualizacion
        // ------------------------------------------------------------------
        public async Task<ResultadoPaso> Buscar()
        {
            // A test folder never contacts the server; Detener true sends Ejecutar straight to the
            // final check.
            if (_op.CarpetaDePrueba)
                return ResultadoPaso.De(EstadoPaso.Omitido, "Carpeta de prueba: no se consulta el servidor.", true);

            // A simulation only reads: it summarises the STATUS and STATUSJSON replies, including
            // the version the server offers and the last error code, and stops the run before
            // Instalar.
            if (_op.Simular)
            {
                string status = await _pipe.EnviarAsync("STATUS", TimeoutCortoMs).ConfigureAwait(false);
                var json = ParsearJson(await _pipe.EnviarAsync("STATUSJSON", TimeoutCortoMs).ConfigureAwait(false));
                return ResultadoPaso.De(EstadoPaso.Aviso,
                    "Haria: buscar y descargar la ultima version. Estado actual del servicio: " + (status ?? "sin respuesta")
                    + "; servidor ofrece " + (Texto(json, "VersionDisponible") ?? "?")
                    + (Texto(json, "UltimoCodigoError") != null ? "; ultimo error " + Texto(json, "UltimoCodigoError") : "") + ".", true);
            }

            string respuesta = await _pipe.EnviarAsync("CHECK", TimeoutCheckMs).ConfigureAwait(false);
            RespuestaCheck check = InterpretarCheck(respuesta);

            // Listo records the version for Instalar and lets the run continue. AlDia stops with
            // Ok because nothing is left to install, using VersionInicial when the reply carried
            // no version. SinNovedad gives an Aviso and Error gives an Error, both with the
            // service's reason appended.
            switch (check.Resultado)
            {
                case ResultadoCheck.Listo:
                    VersionLista = check.Version;
                    return ResultadoPaso.De(EstadoPaso.Ok, "Version " + check.Version + " descargada y verificada.", false);

                case ResultadoCheck.AlDia:
                    VersionFinal = check.Version ?? VersionInicial;
                    return ResultadoPaso.De(EstadoPaso.Ok, "Bradaren ya esta en la ultima version (" + VersionFinal + ").", true);

                case ResultadoCheck.SinRespuesta:
                    return ResultadoPaso.De(EstadoPaso.Error, "El servicio no respondio a tiempo a la busqueda (10 minutos).", true);

                default:
                    EstadoPaso gravedad = check.Resultado == ResultadoCheck.SinNovedad ? EstadoPaso.Aviso : EstadoPaso.Error;
                    string motivo = await MotivoDelServicio().ConfigureAwait(false);
                    return ResultadoPaso.De(gravedad,
                        "No se pudo obtener la actualizacion (" + (check.Codigo ?? "sin codigo") + "). " + motivo, true);
            }
        }

        private async Task<string> MotivoDelServicio()
        {
            // Asks STATUSJSON for UltimoError and keeps it for the support summary; when that is
            // empty, it falls back to the newest updater log. Returns an empty string when neither
            // yields anything.
            IDictionary<string, object> json = ParsearJson(await _pipe.EnviarAsync("STATUSJSON", TimeoutCortoMs).ConfigureAwait(false));
            UltimoErrorServicio = Texto(json, "UltimoError");
            string detalle = UltimoErrorServicio;
            if (string.IsNullOrEmpty(detalle))
                detalle = UltimaLineaErrorLog();
            return string.IsNullOrEmpty(detalle) ? "" : "Motivo: " + detalle;
        }

        /// <summary>Ultimo 'codigoError' del log mas reciente del actualizador.</summary>
        private string UltimaLineaErrorLog()
        {
            try
            {
                var dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                         "Bradaren", "Logs", "Updater"));
                // The most recently written updater-*.log is opened with FileShare.ReadWrite, so
                // it can be read while another process still has it open for writing.
                FileInfo log = dir.GetFiles("updater-*.log").OrderBy(f => f.LastWriteTime).LastOrDefault();
                if (log == null) return null;
                string linea;
                using (var fs = new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                    linea = sr.ReadToEnd().Split('\n').LastOrDefault(l => l.Contains("codigoError="));
                if (linea == null) return null;
                int corte = linea.LastIndexOf(" | ", StringComparison.Ordinal);
                return corte >= 0 ? linea.Substring(corte + 3).Trim() : null;
            }
            catch { return null; }
        }

        // ------------------------------------------------------------------
        // 7 · Instalar y verificar
        // ------------------------------------------------------------------
        public async Task<ResultadoPaso> Instalar(Func<string, bool> confirmar)
        {
            // Needs VersionLista from Buscar. If the user declines the prompt, the run stops with
            // an Aviso.
            if (VersionLista == null)
                return ResultadoPaso.De(EstadoPaso.Omitido, "No hay version lista para instalar.", false);
            if (!confirmar(VersionLista))
                return ResultadoPaso.De(EstadoPaso.Aviso, "Instalacion pospuesta. La version " + VersionLista + " quedo descargada: se instalara sola al cerrar Bradaren.", true);

            string respuesta = await _pipe.EnviarAsync("APPLY", TimeoutApplyMs).ConfigureAwait(false);
            string[] tokens = (respuesta ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string primero = tokens.Length > 0 ? tokens[0].ToUpperInvariant() : "";
            string segundo = tokens.Length > 1 ? tokens[1].ToUpperInvariant() : "";
            // Accepted when the first token is OK, or when the second token is OPERACION_EN_CURSO
            // or NADA_QUE_APLICAR whatever the first is, so "ERROR OPERACION_EN_CURSO" counts as
            // accepted. A null reply becomes an empty string and is rejected.
            bool aceptada = primero == "OK" || segundo == "OPERACION_EN_CURSO" || segundo == "NADA_QUE_APLICAR";
            if (!aceptada)
                return ResultadoPaso.De(EstadoPaso.Error, "El servicio no acepto la instalacion (" + (respuesta ?? "sin respuesta") + ").", true);

            // Polls version.cfg until it names VersionLista, ignoring case, waiting 3 s after each
            // mismatch. 100 rounds of 3 s is the roughly 5 minutes in the timeout message, which
            // ends as an Aviso rather than an Error.
            for (int i = 0; i < 100; i++)
            {
                string actual = LeerVersion(Path.Combine(Raiz, "version.cfg"));
                if (!string.Equals(actual, VersionLista, StringComparison.OrdinalIgnoreCase))
                {
                    await Task.Delay(3000).ConfigureAwait(false);
                    actual = LeerVersion(Path.Combine(Raiz, "version.cfg"));
                }
                if (string.Equals(actual, VersionLista, StringComparison.OrdinalIgnoreCase))
                {
                    VersionFinal = actual;
                    return ResultadoPaso.De(EstadoPaso.Ok, "Version " + actual + " instalada.", false);
                }
            }
            return ResultadoPaso.De(EstadoPaso.Aviso,
                "La instalacion sigue en curso despues de 5 minutos. Revise en unos minutos o pulse 'Copiar datos para soporte'.", false);
        }

        // ------------------------------------------------------------------
        // Verificacion final de todo lo reparado
        // ------------------------------------------------------------------
        public ResultadoPaso Verificar()
        {
            // For a non-legacy product no DLLs or Db folder are checked, so the result is always
            // Ok. For legacy, any missing DLL or a Db folder still present makes it an Aviso. It
            // never stops the run.
            string version = LeerVersion(Path.Combine(Raiz, "version.cfg"));
            var faltan = Producto == "legacy"
                ? DllRequeridasLegacy.Where(d => !File.Exists(Path.Combine(Raiz, d))).ToList()
                : new List<string>();
            bool dbPresente = Producto == "legacy" && Directory.Exists(Path.Combine(Raiz, "Db"));
            string servicio = _op.CarpetaDePrueba ? "(no revisado)" : _servicio.Consultar().ToString();

            var detalle = new System.Text.StringBuilder();
            detalle.Append("Version instalada: ").Append(version ?? "?").Append(". ");
            if (Producto == "legacy")
            {
                detalle.Append(faltan.Count == 0 ? "DLL requeridas: completas. " : "Faltan: " + string.Join(", ", faltan) + ". ");
                detalle.Append(dbPresente ? "Carpeta Db: PRESENTE. " : "Carpeta Db: no. ");
            }
            detalle.Append("Servicio: ").Append(servicio).Append('.');
            bool ok = faltan.Count == 0 && !dbPresente;
            return ResultadoPaso.De(ok ? EstadoPaso.Ok : EstadoPaso.Aviso, detalle.ToString(), false);
        }

        // ==================================================================
        //  Logica pura
        // ==================================================================

        public static RespuestaCheck InterpretarCheck(string respuesta)
        {
            if (respuesta == null)
                return new RespuestaCheck { Resultado = ResultadoCheck.SinRespuesta };
            // The reply is split on spaces; the first two tokens are compared ignoring case, and
            // the third, a version or code, is kept as sent. Examples: "OK LISTO 5.2.1" gives
            // Listo with Version 5.2.1; "ok al_dia_distinta 5.2" gives AlDia with Codigo
            // AL_DIA_DISTINTA; "ERROR" alone gives Error with Codigo ERROR; an empty or unknown
            // reply gives RESPUESTA_INVALIDA.
            string[] tokens = respuesta.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string primero = tokens.Length > 0 ? tokens[0].ToUpperInvariant() : "";
            string segundo = tokens.Length > 1 ? tokens[1].ToUpperInvariant() : "";
            string tercero = tokens.Length > 2 ? tokens[2] : null;

            if (primero == "OK" && segundo == "LISTO")
                return new RespuestaCheck { Resultado = ResultadoCheck.Listo, Version = tercero };
            if (primero == "OK" && (segundo == "AL_DIA" || segundo == "AL_DIA_DISTINTA"))
                return new RespuestaCheck { Resultado = ResultadoCheck.AlDia, Version = tercero, Codigo = segundo };
            if (primero == "OK" && segundo == "SIN_NOVEDAD")
                return new RespuestaCheck { Resultado = ResultadoCheck.SinNovedad, Codigo = tercero ?? "SIN_NOVEDAD" };
            if (primero == "ERROR")
                return new RespuestaCheck { Resultado = ResultadoCheck.Error, Codigo = segundo.Length > 0 ? segundo : "ERROR" };
            return new RespuestaCheck { Resultado = ResultadoCheck.Error, Codigo = "RESPUESTA_INVALIDA" };
        }

        public static string LeerVersion(string rutaVersionCfg)
        {
            try
            {
                if (!File.Exists(rutaVersionCfg)) return null;
                // Takes the first line that starts with VersionActual after any indentation and
                // returns the trimmed text after its first '=': "VersionActual = 5.2.1" gives
                // "5.2.1". A missing file, no such line, no '=' or a read error all give null.
                string linea = File.ReadAllLines(rutaVersionCfg)
                    .FirstOrDefault(l => l.TrimStart().StartsWith("VersionActual", StringComparison.OrdinalIgnoreCase));
                if (linea == null) return null;
                int igual = linea.IndexOf('=');
                return igual < 0 ? null : linea.Substring(igual + 1).Trim();
            }
            catch { return null; }
        }

        public static string LeerCanal(string rutaAppSettings)
        {
            try
            {
                if (!File.Exists(rutaAppSettings)) return null;
                var serializer = new JavaScriptSerializer();
                // DeserializeObject turns JSON objects into dictionaries, which BuscarClave
                // searches at any depth; any error gives null.
                object raiz = serializer.DeserializeObject(File.ReadAllText(rutaAppSettings));
                return BuscarClave(raiz, "Canal");
            }
            catch { return null; }
        }

        /// <summary>
        /// First checks this level for a matching key, ignoring case, whose value is a non-empty
        /// string; otherwise it searches each child in order, depth first. The value comes back
        /// trimmed and lower-cased: {"Updater":{"Canal":" Legacy-Beta "}} gives "legacy-beta".
        /// Non-dictionary nodes, arrays included, give null.
        /// </summary>
        private static string BuscarClave(object nodo, string clave)
        {
            var dict = nodo as IDictionary<string, object>;
            if (dict == null) return null;
            foreach (KeyValuePair<string, object> kv in dict)
            {
                if (string.Equals(kv.Key, clave, StringComparison.OrdinalIgnoreCase))
                {
                    string v = kv.Value as string;
                    if (!string.IsNullOrEmpty(v)) return v.Trim().ToLowerInvariant();
                }
            }
            foreach (KeyValuePair<string, object> kv in dict)
            {
                string hit = BuscarClave(kv.Value, clave);
                if (hit != null) return hit;
            }
            return null;
        }

        public static string ProductoDeCanal(string canal)
        {
            // A channel starting with "legacy" in any case is the legacy product, and every other
            // non-empty channel is "comercial": "legacy-beta" gives "legacy".
            if (string.IsNullOrEmpty(canal)) return null;
            return canal.StartsWith("legacy", StringComparison.OrdinalIgnoreCase) ? "legacy" : "comercial";
        }

        public static string NombreProducto(string producto)
        {
            // Null or unknown products are shown as "?".
            return producto == "legacy" ? "Legacy" : producto == "comercial" ? "Comercial" : "?";
        }

        public static string LinkInstalador(string canal)
        {
            // An empty channel falls back to the legacy installer.
            string c = string.IsNullOrEmpty(canal) ? "legacy" : canal;
            return "https://instalador.descargas.example/" + c + "/BradarenSetup.exe";
        }

        private static IDictionary<string, object> ParsearJson(string json)
        {
            // Only JSON objects are parsed. A plain-text or empty reply, or one that fails to
            // parse, gives null, which Texto accepts.
            if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("{")) return null;
            try { return new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>; }
            catch { return null; }
        }

        private static string Texto(IDictionary<string, object> d, string clave)
        {
            if (d == null) return null;
            object o;
            // A null dictionary, missing key, null value or empty text all give null; other values
            // come back through ToString, so numbers work too.
            return d.TryGetValue(clave, out o) && o != null && o.ToString().Length > 0 ? o.ToString() : null;
        }
    }
}
