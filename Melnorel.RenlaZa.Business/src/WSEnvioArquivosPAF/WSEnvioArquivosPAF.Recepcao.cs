/*
 * Rest of the client of the PAF-ECF file reception web service (RecepcaoSoap): the Validar and
 * Enviar messages and the service contract and client, in the form of the Consultar messages
 * beside them. The client takes the endpoint configuration name and the address of the service.
 */
namespace Melnorel.RenlaZa.Business.WSEnvioArquivosPAF
{
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class ValidarRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="Validar", Namespace="http://tempuri.org/", Order=0)]
        public WSEnvioArquivosPAF.ValidarRequestBody Body;
        
        public ValidarRequest() {
        }
        
        public ValidarRequest(WSEnvioArquivosPAF.ValidarRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public class ValidarRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public bool pValidarPAFECFeECF;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=1)]
        public bool pValidarAssinaturaDigital;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string pXml;
        
        public ValidarRequestBody() {
        }
        
        public ValidarRequestBody(bool pValidarPAFECFeECF, bool pValidarAssinaturaDigital, string pXml) {
            this.pValidarPAFECFeECF = pValidarPAFECFeECF;
            this.pValidarAssinaturaDigital = pValidarAssinaturaDigital;
            this.pXml = pXml;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class ValidarResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="ValidarResponse", Namespace="http://tempuri.org/", Order=0)]
        public WSEnvioArquivosPAF.ValidarResponseBody Body;
        
        public ValidarResponse() {
        }
        
        public ValidarResponse(WSEnvioArquivosPAF.ValidarResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public class ValidarResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string ValidarResult;
        
        public ValidarResponseBody() {
        }
        
        public ValidarResponseBody(string ValidarResult) {
            this.ValidarResult = ValidarResult;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class EnviarRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="Enviar", Namespace="http://tempuri.org/", Order=0)]
        public WSEnvioArquivosPAF.EnviarRequestBody Body;
        
        public EnviarRequest() {
        }
        
        public EnviarRequest(WSEnvioArquivosPAF.EnviarRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public class EnviarRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public byte[] pArquivo;
        
        public EnviarRequestBody() {
        }
        
        public EnviarRequestBody(byte[] pArquivo) {
            this.pArquivo = pArquivo;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class EnviarResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="EnviarResponse", Namespace="http://tempuri.org/", Order=0)]
        public WSEnvioArquivosPAF.EnviarResponseBody Body;
        
        public EnviarResponse() {
        }
        
        public EnviarResponse(WSEnvioArquivosPAF.EnviarResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public class EnviarResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string EnviarResult;
        
        public EnviarResponseBody() {
        }
        
        public EnviarResponseBody(string EnviarResult) {
            this.EnviarResult = EnviarResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="WSEnvioArquivosPAF.RecepcaoSoap")]
    public interface RecepcaoSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Validar", ReplyAction="*")]
        WSEnvioArquivosPAF.ValidarResponse Validar(WSEnvioArquivosPAF.ValidarRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Enviar", ReplyAction="*")]
        WSEnvioArquivosPAF.EnviarResponse Enviar(WSEnvioArquivosPAF.EnviarRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Consultar", ReplyAction="*")]
        WSEnvioArquivosPAF.ConsultarResponse Consultar(WSEnvioArquivosPAF.ConsultarRequest request);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RecepcaoSoapClient : System.ServiceModel.ClientBase<WSEnvioArquivosPAF.RecepcaoSoap>, WSEnvioArquivosPAF.RecepcaoSoap {
        
        public RecepcaoSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public WSEnvioArquivosPAF.ValidarResponse Validar(WSEnvioArquivosPAF.ValidarRequest request) {
            return base.Channel.Validar(request);
        }
        
        public WSEnvioArquivosPAF.EnviarResponse Enviar(WSEnvioArquivosPAF.EnviarRequest request) {
            return base.Channel.Enviar(request);
        }
        
        public WSEnvioArquivosPAF.ConsultarResponse Consultar(WSEnvioArquivosPAF.ConsultarRequest request) {
            return base.Channel.Consultar(request);
        }
        
        public string Consultar(string pRecibo) {
            WSEnvioArquivosPAF.ConsultarResponse retVal = ((WSEnvioArquivosPAF.RecepcaoSoap)(this)).Consultar(new WSEnvioArquivosPAF.ConsultarRequest(new WSEnvioArquivosPAF.ConsultarRequestBody(pRecibo)));
            return retVal.Body.ConsultarResult;
        }
    }
}
