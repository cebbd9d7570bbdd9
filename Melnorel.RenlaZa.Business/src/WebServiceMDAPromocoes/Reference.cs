namespace Melnorel.RenlaZa.Business.WebServiceMDAPromocoes
{
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="WebServiceMDAPromocoes.wsEnviarDadosSoap")]
    public interface wsEnviarDadosSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ObterConfiguracoes", ReplyAction="*")]
        string ObterConfiguracoes(string xml);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/EnviarVenda", ReplyAction="*")]
        string EnviarVenda(string xml);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class wsEnviarDadosSoapClient : System.ServiceModel.ClientBase<wsEnviarDadosSoap>, wsEnviarDadosSoap {
        
        public wsEnviarDadosSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public string ObterConfiguracoes(string xml) {
            return base.Channel.ObterConfiguracoes(xml);
        }
        
        public string EnviarVenda(string xml) {
            return base.Channel.EnviarVenda(xml);
        }
    }
}
