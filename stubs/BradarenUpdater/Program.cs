// Sustituto del servicio de actualizacion de Bradaren (BradarenUpdater), que es del fabricante y no se
// puede tener aqui. No es su codigo: hace lo que Reparador espera de el, para probar CyvoTix con Mono.
//   BradarenUpdater.exe <carpeta de Bradaren> <carpeta de publicaciones>
// La carpeta de publicaciones hace de servidor de actualizaciones: <canal>/<version>/ guarda los
// archivos de cada version publicada. Atiende el pipe BradarenUpdater, una linea de entrada y una de
// salida por conexion: STATUS, STATUSJSON, CHECK y APPLY.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using CyvoTix;

namespace BradarenUpdater
{
    static class Program
    {
        private static string _bradaren;
        private static string _publicaciones;
        private static string _descarga;
        private static string _estado = "INACTIVO";
        private static string _versionLista;
        private static string _codigoError;
        private static string _error;
        private static volatile bool _aplicando;

        static void Main(string[] args)
        {
            _bradaren = args[0];
            _publicaciones = args[1];
            _descarga = Path.Combine(_bradaren, "Updater", "descarga");
            var escucha = new NamedPipeServerStream("BradarenUpdater", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            while (true)
            {
                escucha.WaitForConnection();
                // La siguiente instancia ya escucha antes de cerrar esta: el proximo cliente no encuentra el pipe cerrado.
                NamedPipeServerStream conectado = escucha;
                escucha = new NamedPipeServerStream("BradarenUpdater", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                using (NamedPipeServerStream pipe = conectado)
                {
                    try
                    {
                        string comando = new StreamReader(pipe, Encoding.UTF8, false, 1024, true).ReadLine();
                        var escritor = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                        escritor.WriteLine(Atender((comando ?? "").Trim().ToUpperInvariant()));
                    }
                    catch (IOException) { }
                }
            }
        }

        private static string Atender(string comando)
        {
            switch (comando)
            {
                case "STATUS":
                    return "OK " + _estado;
                case "STATUSJSON":
                    string codigo, error;
                    return new JavaScriptSerializer().Serialize(new Dictionary<string, string>
                    {
                        { "VersionDisponible", Path.GetFileName(UltimaPublicada(out codigo, out error)) },
                        { "UltimoCodigoError", _codigoError },
                        { "UltimoError", _error }
                    });
                case "CHECK":
                    return _aplicando ? "ERROR OPERACION_EN_CURSO" : Buscar();
                case "APPLY":
                    return Aplicar();
                default:
                    return "ERROR COMANDO_DESCONOCIDO";
            }
        }

        /// <summary>Carpeta de la version mas alta publicada para el canal de la instalacion; null si no hay o no se pudo leer.</summary>
        private static string UltimaPublicada(out string codigo, out string error)
        {
            codigo = error = null;
            string appsettings = Path.Combine(_bradaren, "Updater", "appsettings.json");
            string canal = Reparador.LeerCanal(appsettings);
            if (canal == null)
            {
                codigo = "SIN_CANAL";
                error = "No se pudo leer el canal de " + appsettings + ".";
                return null;
            }
            if (!Directory.Exists(_publicaciones))
            {
                codigo = "SERVIDOR_NO_DISPONIBLE";
                error = "No se pudo conectar con el servidor de actualizaciones (" + _publicaciones + ").";
                return null;
            }
            string carpetaCanal = Directory.GetDirectories(_publicaciones)
                .FirstOrDefault(d => string.Equals(Path.GetFileName(d), canal, StringComparison.OrdinalIgnoreCase));
            if (carpetaCanal == null)
            {
                codigo = "CANAL_NO_PUBLICADO";
                error = "El canal " + canal + " no esta publicado en el servidor.";
                return null;
            }
            return Directory.GetDirectories(carpetaCanal)
                .OrderByDescending(Path.GetFileName, Comparer<string>.Create(Comparar)).FirstOrDefault();
        }

        private static int Comparar(string a, string b)
        {
            Version va, vb;
            if (Version.TryParse(a, out va) && Version.TryParse(b, out vb))
                return va.CompareTo(vb);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Buscar()
        {
            string publicada = UltimaPublicada(out _codigoError, out _error);
            if (_codigoError != null)
            {
                _estado = "ERROR " + _codigoError;
                return _estado;
            }
            if (publicada == null)
            {
                _estado = "SIN_NOVEDAD";
                return "OK SIN_NOVEDAD";
            }
            string version = Path.GetFileName(publicada);
            string instalada = Reparador.LeerVersion(Path.Combine(_bradaren, "version.cfg"));
            int orden = instalada == null ? 1 : Comparar(version, instalada);
            if (orden > 0)
            {
                if (Directory.Exists(_descarga)) Directory.Delete(_descarga, true);
                Copiar(publicada, _descarga);
                _versionLista = version;
                _estado = "LISTO " + version;
            }
            else
                _estado = orden == 0 ? "AL_DIA " + version : "AL_DIA_DISTINTA " + instalada;
            return "OK " + _estado;
        }

        private static string Aplicar()
        {
            if (_aplicando) return "ERROR OPERACION_EN_CURSO";
            if (_versionLista == null) return "ERROR NADA_QUE_APLICAR";
            string version = _versionLista;
            _aplicando = true;
            _estado = "APLICANDO " + version;
            new Thread(() =>
            {
                try
                {
                    Copiar(_descarga, _bradaren);
                    FijarVersion(version);
                    _versionLista = null;
                    _estado = "APLICADO " + version;
                }
                catch (Exception ex)
                {
                    _codigoError = "FALLO_INSTALACION";
                    _error = ex.Message;
                    _estado = "ERROR " + _codigoError;
                }
                finally { _aplicando = false; }
            }).Start();
            return "OK " + _estado;
        }

        private static void Copiar(string desde, string hacia)
        {
            Directory.CreateDirectory(hacia);
            foreach (string carpeta in Directory.GetDirectories(desde, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(hacia, carpeta.Substring(desde.Length + 1)));
            foreach (string archivo in Directory.GetFiles(desde, "*", SearchOption.AllDirectories))
                File.Copy(archivo, Path.Combine(hacia, archivo.Substring(desde.Length + 1)), true);
        }

        /// <summary>Pone VersionActual en version.cfg y deja como estan sus demas lineas.</summary>
        private static void FijarVersion(string version)
        {
            string ruta = Path.Combine(_bradaren, "version.cfg");
            var lineas = File.Exists(ruta) ? File.ReadAllLines(ruta).ToList() : new List<string>();
            int i = lineas.FindIndex(l => l.TrimStart().StartsWith("VersionActual", StringComparison.OrdinalIgnoreCase));
            if (i < 0) lineas.Add("VersionActual=" + version);
            else lineas[i] = "VersionActual=" + version;
            File.WriteAllLines(ruta, lineas);
        }
    }
}
