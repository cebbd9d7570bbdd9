/*
 * Sends raw text to a parallel printer port by opening the device named LPT plus the port number
 * as a write-only file stream and writing the text's bytes in the system default code page.
 * Success returns true; any exception is turned into a message in msgErro and false is returned.
 */
using System;
using System.IO;
using System.Text;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Impressão de texto puro numa impressora matricial ligada à porta paralela LPT informada.
    /// </summary>
    public static class Print2LPT
    {
        public static bool Print(int numeroPorta, string texto, ref string msgErro)
        {
            try
            {
                // A null texto becomes an empty byte array, so the port is still opened and
                // flushed with nothing written.
                byte[] dados = Encoding.Default.GetBytes(texto ?? string.Empty);
                using (FileStream porta = new FileStream("LPT" + numeroPorta, FileMode.Open, FileAccess.Write))
                {
                    porta.Write(dados, 0, dados.Length);
                    porta.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                msgErro = string.Format("Falha ao imprimir na porta LPT{0}: {1}", numeroPorta, ex.Message);
                return false;
            }
        }
    }
}
