/*
 * Defines a five-member enum of check results.
 */
namespace CyvoTix {

    public enum ResultadoCheck { 
        /// <summary>
        /// Value zero, so also the enum's default.
        /// </summary>
        SinRespuesta, 
        Listo, 
        AlDia,
        SinNovedad,
        Error 
    }
}
