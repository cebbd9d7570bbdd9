// Endpoint behaviour that plugs AutHeaderInserter into the PFQuita client, and the TAuth_header
// SOAP header (urn:PFSOA_intf) it adds to each request.
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Melnorel.RenlaZa.IntegracaoPFSOA
{
    /// <summary>
    /// Cabeçalho de autenticação enviado ao PFSOA com a ID da sessão aberta no login.
    /// </summary>
    [DataContract(Name = "TAuth_header", Namespace = "urn:PFSOA_intf")]
    public class Auth_header
    {
        [DataMember]
        public string Session_id { get; set; }

        public Auth_header(string sessionId)
        {
            Session_id = sessionId;
        }
    }

    /// <summary>
    /// Adiciona o inspetor de mensagens informado às chamadas do cliente SOAP.
    /// </summary>
    public class AuthHeaderBehavior : IEndpointBehavior
    {
        private readonly IClientMessageInspector inspetor;

        public AuthHeaderBehavior(IClientMessageInspector inspetor)
        {
            this.inspetor = inspetor;
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(inspetor);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
