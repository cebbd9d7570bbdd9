/*
 * Stand-in for the parking-barrier controller (a device reached at the address set in the
 * profile); the code holds no protocol for it. AbrirCancela records each opening request, with
 * the address, in the log and in the file $RENLAZA_CANCELA (default /var/lib/renlaza/cancela.log).
 */
using System;
using System.IO;

namespace Melnorel.RenlaZa.Business
{
    public static class Cancela
    {
        public static void AbrirCancela(string enderecoCancela)
        {
            string linha = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " abrir " + enderecoCancela;
            Util.GerarLog(TiposLog.Informacao, "Cancela - " + linha);
            File.AppendAllText(Environment.GetEnvironmentVariable("RENLAZA_CANCELA") ?? "/var/lib/renlaza/cancela.log", linha + Environment.NewLine);
        }
    }
}
