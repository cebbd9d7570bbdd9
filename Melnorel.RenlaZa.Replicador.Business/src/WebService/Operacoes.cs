/*
 * Client proxy of the replication web service Operacoes.asmx (part 021), the web reference that
 * ComunicacaoInternet uses: one SOAP call per web method, in the service's namespace, with the
 * parameters and out values as the service declares them.
 */
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Melnorel.RenlaZa.Replicador.Business.WebService
{
    /// <summary>
    /// The binding name and namespace attach this proxy to the service's SOAP binding. Nothing in
    /// this class sets Url, so each call goes to whatever address the caller or the base class has
    /// assigned.
    /// </summary>
    [WebServiceBinding(Name = "OperacoesSoap", Namespace = Operacoes.NamespaceServico)]
    [DesignerCategory("code")]
    public class Operacoes : SoapHttpClientProtocol
    {
        /// <summary>
        /// Every SOAP action and every request and response namespace below is built from this
        /// constant, so one change here alters the wire contract of all six methods at once.
        /// </summary>
        public const string NamespaceServico = "http://www.servico.example/";

        /// <summary>
        /// Document/literal wrapped style means the request element carries the method's name and
        /// holds each parameter as a child element.
        /// </summary>
        [SoapDocumentMethod(NamespaceServico + "TestarComunicacao", RequestNamespace = NamespaceServico, ResponseNamespace = NamespaceServico, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string TestarComunicacao()
        {
            // Invoke finds this method by the name string, so the string must stay identical to
            // the C# method name. A method without parameters still passes an empty array, not
            // null.
            object[] resultado = this.Invoke("TestarComunicacao", new object[0]);
            // With wrapped responses the return value is always element 0 of the result array.
            return (string)resultado[0];
        }

        /// <summary>
        /// Both byte arrays travel as base64 text inside XML elements, so payloads grow by about a
        /// third on the wire; for example, 3 bytes become 4 characters.
        /// </summary>
        [SoapDocumentMethod(NamespaceServico + "ObterDados", RequestNamespace = NamespaceServico, ResponseNamespace = NamespaceServico, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement(DataType = "base64Binary")]
        public byte[] ObterDados([XmlElement(DataType = "base64Binary")] byte[] comando, bool commit)
        {
            // Values are serialized in array order, which has to follow the parameter declaration
            // order.
            object[] resultado = this.Invoke("ObterDados", new object[] { comando, commit });
            return (byte[])resultado[0];
        }

        [SoapDocumentMethod(NamespaceServico + "ObterDadosComTesteDeadLock", RequestNamespace = NamespaceServico, ResponseNamespace = NamespaceServico, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement(DataType = "base64Binary")]
        public byte[] ObterDadosComTesteDeadLock([XmlElement(DataType = "base64Binary")] byte[] comando, [XmlElement(DataType = "base64Binary")] byte[] queriesParaExecucaoComTesteDeadlock)
        {
            object[] resultado = this.Invoke("ObterDadosComTesteDeadLock", new object[] { comando, queriesParaExecucaoComTesteDeadlock });
            return (byte[])resultado[0];
        }

        /// <summary>
        /// The three out parameters are filled from the same response as the return value. No extra
        /// request is made for them.
        /// </summary>
        [SoapDocumentMethod(NamespaceServico + "ObterItensReplicacao", RequestNamespace = NamespaceServico, ResponseNamespace = NamespaceServico, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement(DataType = "base64Binary")]
        public byte[] ObterItensReplicacao([XmlElement(DataType = "base64Binary")] byte[] query, [XmlElement(DataType = "base64Binary")] byte[] filtroEmpresa,
            int qtdMaximaItensReplicacaoProcessamento, int idUltimoItemProcessado, int[] listaIdsTarefasComFalhasAProcessar,
            int[] listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, int[] listaIdsTarefasComFalhasDeadlockTarefaConhecida,
            out int[] idsItensNovasFalhasDeadlock, out int[] idsItensFalhasDeadlockReferentesTarefasInexistentes,
            [XmlElement(DataType = "base64Binary")] out byte[] dadosTarefasDeadlockResolvido)
        {
            // Only the seven input parameters go into the request. The out parameters are never
            // sent.
            object[] resultado = this.Invoke("ObterItensReplicacao", new object[] { query, filtroEmpresa, qtdMaximaItensReplicacaoProcessamento, idUltimoItemProcessado,
                listaIdsTarefasComFalhasAProcessar, listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, listaIdsTarefasComFalhasDeadlockTarefaConhecida });
            // Result slots after index 0 follow the out parameters in declaration order: 1 holds
            // idsItensNovasFalhasDeadlock, 2 holds
            // idsItensFalhasDeadlockReferentesTarefasInexistentes and 3 holds
            // dadosTarefasDeadlockResolvido.
            idsItensNovasFalhasDeadlock = (int[])resultado[1];
            idsItensFalhasDeadlockReferentesTarefasInexistentes = (int[])resultado[2];
            dadosTarefasDeadlockResolvido = (byte[])resultado[3];
            // The return value is read last, but it still comes from slot 0.
            return (byte[])resultado[0];
        }

        [SoapDocumentMethod(NamespaceServico + "ExecutarComando", RequestNamespace = NamespaceServico, ResponseNamespace = NamespaceServico, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement(DataType = "base64Binary")]
        public byte[] ExecutarComando([XmlElement(DataType = "base64Binary")] byte[] comando)
        {
            // The single command array is the only request element.
            object[] resultado = this.Invoke("ExecutarComando", new object[] { comando });
            return (byte[])resultado[0];
        }

        [SoapDocumentMethod(NamespaceServico + "ExecutarComandosComplexos", RequestNamespace = NamespaceServico, ResponseNamespace = NamespaceServico, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement(DataType = "base64Binary")]
        public byte[] ExecutarComandosComplexos([XmlElement(DataType = "base64Binary")] byte[] comandos)
        {
            // The batch of commands is sent as one base64 element and returns one base64 result.
            object[] resultado = this.Invoke("ExecutarComandosComplexos", new object[] { comandos });
            return (byte[])resultado[0];
        }
    }
}
