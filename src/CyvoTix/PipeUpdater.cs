/*
 * Sends one text command over a local named pipe and returns the single reply line, or null on a
 * timeout or any error. EnviarAsync moves the blocking exchange onto a thread-pool task. Enviar
 * splits one time budget between connecting and reading, measured by a stopwatch started before
 * the connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace CyvoTix
{
    /// <summary>
    /// Habla con el servicio por su named pipe.
    /// </summary>
    public sealed class PipeUpdater : IPipeUpdater
    {
        private const string NombrePipe = "BradarenUpdater";

        public Task<string> EnviarAsync(string comando, int timeoutMs)
        {
            return Task.Run(() => Enviar(comando, timeoutMs));
        }

        private static string Enviar(string comando, int timeoutMs)
        {
            var reloj = Stopwatch.StartNew();
            try
            {
                using (var pipe = new NamedPipeClientStream(".", NombrePipe, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    // The connect wait is clamped to 1–10000 ms, so a timeoutMs of 0 becomes 1 and
                    // 30000 becomes 10000.
                    pipe.Connect(Math.Max(1, Math.Min(timeoutMs, 10000)));
                    var escritor = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                    escritor.WriteLine(comando);
                    var sr = new StreamReader(pipe, Encoding.UTF8, false, 1024, true);
                    Task<string> tarea = sr.ReadLineAsync();
                    // The read gets whatever is left of the budget: with timeoutMs 3000 and 1200
                    // ms spent connecting, it waits 1800 ms, and never less than 1 ms.
                    int resto = Math.Max(1, timeoutMs - (int)reloj.ElapsedMilliseconds);
                    if (!tarea.Wait(resto))
                    {
                        // Observes a later fault of the abandoned read so that it is not raised as
                        // an unobserved task exception.
                        tarea.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                        return null;
                    }
                    return tarea.Result;
                }
            }
            catch
            {
                // Connect timeouts, pipe errors and encoding failures all end here as null, the
                // same result as a read timeout.
                return null;
            }
        }
    }
}
