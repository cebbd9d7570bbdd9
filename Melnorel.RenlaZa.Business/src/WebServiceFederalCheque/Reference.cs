namespace Melnorel.RenlaZa.Business.WebServiceFederalCheque
{
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="WebServiceFederalCheque.WebServiceSoap")]
    public interface WebServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Consultar", ReplyAction="*")]
        string Consultar(string codigoCliente, int codigoUsuario, string senhaUsuario, string cpfCnpj, System.DateTime dataDeposito, double valor, string cmc7, int parametro1, int parametro2, int parametro3, int parametro4);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class WebServiceSoapClient : System.ServiceModel.ClientBase<WebServiceSoap>, WebServiceSoap {
        
        public WebServiceSoapClient() {
        }
        
        public string Consultar(string codigoCliente, int codigoUsuario, string senhaUsuario, string cpfCnpj, System.DateTime dataDeposito, double valor, string cmc7, int parametro1, int parametro2, int parametro3, int parametro4) {
            return base.Channel.Consultar(codigoCliente, codigoUsuario, senhaUsuario, cpfCnpj, dataDeposito, valor, cmc7, parametro1, parametro2, parametro3, parametro4);
        }
    }
}
