using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace CyvoTix
{
    /// <summary>Cómo terminó un paso: con éxito, cuando no correspondía hacerlo, con un aviso o con error.</summary>
    public enum EstadoPaso
    {
        Ok,
        Omitido,
        Aviso,
        Error
    }

    /// <summary>Resultado de un paso: su estado, una explicación para mostrar y si lo que viene después ya no tiene sentido.</summary>
    public sealed class ResultadoPaso
    {
        public EstadoPaso Estado { get; set; }
        public string Detalle { get; set; }
        public bool Detener { get; set; }

        public static ResultadoPaso De(EstadoPaso e, string d, bool detener = false)
        {
            return new ResultadoPaso { Estado = e, Detalle = d, Detener = detener };
        }
    }
}
