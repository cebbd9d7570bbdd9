using System;
using System.Net.Sockets;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        /// <summary>
        /// Testa se o servidor aceita conexão TCP na porta informada (até 5 segundos de espera).
        /// </summary>
        /// <returns>True se a conexão foi aceita.</returns>
        public static bool TestarAcessoIPPorta(string servidor, int porta)
        {
            try
            {
                using (TcpClient cliente = new TcpClient())
                {
                    IAsyncResult resultado = cliente.BeginConnect(servidor, porta, null, null);
                    if (!resultado.AsyncWaitHandle.WaitOne(5000))
                        return false;
                    cliente.EndConnect(resultado);
                    return cliente.Connected;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
