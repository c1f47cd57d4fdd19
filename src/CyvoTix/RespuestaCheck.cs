/*
 * Holds a parsed CHECK reply: outcome, version and service code.
 */
namespace CyvoTix
{
    public sealed class RespuestaCheck
    {
        public ResultadoCheck Resultado { get; set; }
        public string Version { get; set; }
        public string Codigo { get; set; }
    }
}
