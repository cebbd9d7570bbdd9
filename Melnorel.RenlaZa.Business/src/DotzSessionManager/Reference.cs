namespace Melnorel.RenlaZa.Business.DotzSessionManager
{
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://bws.dotz.com.br/", ConfigurationName="DotzSessionManager.SessionManagerSoap")]
    public interface SessionManagerSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://bws.dotz.com.br/PartnerLogin", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        PartnerLoginResponse PartnerLogin(PartnerInformationRequest PartnerInformation, ApplicationInformationRequest ApplicationInformation);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class PartnerInformationRequest {
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string LoginName { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string EncryptedPassword { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class ApplicationInformationRequest {
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public System.Guid ApplicationCode { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class SessionContext {
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public System.Guid SessionToken { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class PartnerLoginResponse {
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public DotzEarnManager.Result Result { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public SessionContext SessionContext { get; set; }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class SessionManagerSoapClient : System.ServiceModel.ClientBase<SessionManagerSoap>, SessionManagerSoap {
        
        public SessionManagerSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public PartnerLoginResponse PartnerLogin(PartnerInformationRequest PartnerInformation, ApplicationInformationRequest ApplicationInformation) {
            return base.Channel.PartnerLogin(PartnerInformation, ApplicationInformation);
        }
    }
}
