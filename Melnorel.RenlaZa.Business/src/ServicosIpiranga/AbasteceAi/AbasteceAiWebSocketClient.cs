/*
 * Websocket client of the Ipiranga payment hub. It connects, with the session code as bearer
 * token, to the address kept in the system information ParametrosIntegracaoAbasteceAiWebSocket;
 * EnviarAcao sends an action as one JSON text message and ObterResposta reads the next message and
 * converts it from JSON.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public class AbasteceAiWebSocketClient
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();

        public AbasteceAiWebSocketClient(string sessionToken)
        {
            string url = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ParametrosIntegracaoAbasteceAiWebSocket);
            _socket.Options.SetRequestHeader("Authorization", string.Format("Bearer {0}", sessionToken));
            _socket.ConnectAsync(new Uri(url), CancellationToken.None).GetAwaiter().GetResult();
        }

        public void EnviarAcao(object dados)
        {
            byte[] mensagem = Encoding.UTF8.GetBytes(Util.ToJson(dados));
            _socket.SendAsync(new ArraySegment<byte>(mensagem), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        public T ObterResposta<T>()
        {
            byte[] buffer = new byte[8192];
            using (MemoryStream mensagem = new MemoryStream())
            {
                WebSocketReceiveResult resultado;
                do
                {
                    resultado = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (resultado.MessageType == WebSocketMessageType.Close)
                        return default(T);
                    mensagem.Write(buffer, 0, resultado.Count);
                }
                while (!resultado.EndOfMessage);

                return Encoding.UTF8.GetString(mensagem.ToArray()).ToObjectFromJson<T>();
            }
        }

        public void Desconectar()
        {
            if (_socket.State == WebSocketState.Open)
                _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).GetAwaiter().GetResult();
            _socket.Dispose();
        }
    }
}
