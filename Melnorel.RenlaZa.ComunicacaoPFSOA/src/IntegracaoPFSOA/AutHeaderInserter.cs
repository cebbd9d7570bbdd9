using System;
using System.Xml;
using System.IO;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Melnorel.RenlaZa.IntegracaoPFSOA
{
    /// <summary>
    /// Cria cabeçalho na chamada SOAP com suporte a preenchimento automático da ID da sessão no PFSOA.
    /// </summary>
    public class AutHeaderInserter : IClientMessageInspector
    {
        private string idSessaoPFSOA = string.Empty;

        private static XmlElement FindNodeByTitle(XmlDocument doc, string title)
        {
            var list = doc.GetElementsByTagName(title);
            if (list != null && list.Count > 0)
            {
                return list[0] as XmlElement;
            }
            return null;
        }

        /// <summary>
        /// Recupera dados do PFSOA após chamada e recupera ID da sessão (quando o método for de Login) e preenche no atributo do cabeçalho da mensagem SOAP.
        /// </summary>
        /// <param name="reply">Retorno do PFSOA.</param>
        /// <param name="correlationState"></param>
        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            var doc = new XmlDocument();
            var mem = new MemoryStream();
            var writer = XmlWriter.Create(mem);
            reply.WriteMessage(writer);
            writer.Flush();
            mem.Position = 0;
            doc.Load(mem);

            // Recupera session id que veio na resposta do login
            var sessionIdElem = FindNodeByTitle(doc, "Session_id");
            if (sessionIdElem != null)
            {
                idSessaoPFSOA = sessionIdElem.InnerText;
            }

            // Apaga o elemento <faultactor $xsi:nil="true"/>, pois a mensagem de erro somente é recebida caso não exista child;
            // caso contrário, tentará retirar a mensagem de faultstring do XML de erro e read será nulo
            var node = FindNodeByTitle(doc, "faultactor");
            if (node != null)
            {
                node.ParentNode.RemoveChild(node);
            }
            // Gera novamente a message
            mem.SetLength(0);
            writer = XmlWriter.Create(mem);
            doc.WriteTo(writer);
            writer.Flush();
            mem.Position = 0;
            var reader = XmlReader.Create(mem);
            reply = Message.CreateMessage(reader, int.MaxValue, reply.Version);
        }

        /// <summary>
        /// Adiciona no cabeçalho da mensagem SOAP o elemento Auth_header.
        /// </summary>
        /// <param name="request">Mensagem SOAP gerada.</param>
        /// <param name="channel">Canal de comunicação utilizado na conexão SOAP.</param>
        /// <returns></returns>
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            if (string.IsNullOrEmpty(idSessaoPFSOA))
            {
                return null;
            }

            // Cria header com o ID da sessão
            var header = new Auth_header(idSessaoPFSOA);
            var messageHeader = MessageHeader.CreateHeader("TAuth_header", "urn:PFSOA_intf", header);
            request.Headers.Add(messageHeader);

            return null;
        }
    }
}
