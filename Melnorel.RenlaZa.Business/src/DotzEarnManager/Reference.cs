namespace Melnorel.RenlaZa.Business.DotzEarnManager
{
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetBonusCardInformation", WrapperNamespace="http://bws.dotz.com.br/", IsWrapped=true)]
    public class GetBonusCardInformationRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://bws.dotz.com.br/", Order=0)]
        public ValidateBonusCardInformationRequest BonusCardInformation;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://bws.dotz.com.br/", Order=1)]
        public System.Guid CurrentSessionToken;
        
        public GetBonusCardInformationRequest() {
        }
        
        public GetBonusCardInformationRequest(ValidateBonusCardInformationRequest BonusCardInformation, System.Guid CurrentSessionToken) {
            this.BonusCardInformation = BonusCardInformation;
            this.CurrentSessionToken = CurrentSessionToken;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class EarnManagerSoapClient : System.ServiceModel.ClientBase<EarnManagerSoap>, EarnManagerSoap {
        public EarnManagerSoapClient() {
        }
        
        public EarnManagerSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public EarnManagerSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public EarnManagerSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public EarnManagerSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ValidateBonusCardResponse1 EarnManagerSoap.ValidateBonusCard(ValidateBonusCardRequest request) {
            return base.Channel.ValidateBonusCard(request);
        }
        
        public ValidateBonusCardResponse ValidateBonusCard(
                    ValidateBonusCardInformationRequest BonusCardInformation, 
                    System.Guid CurrentSessionToken) {
            ValidateBonusCardRequest inValue = new ValidateBonusCardRequest();
            inValue.BonusCardInformation = BonusCardInformation;
            inValue.CurrentSessionToken = CurrentSessionToken;
            ValidateBonusCardResponse1 retVal = ((EarnManagerSoap)(this)).ValidateBonusCard(inValue);
            return retVal.ValidateBonusCardResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetBonusCardInformationResponse1 EarnManagerSoap.GetBonusCardInformation(GetBonusCardInformationRequest request) {
            return base.Channel.GetBonusCardInformation(request);
        }
        
        public GetBonusCardInformationResponse GetBonusCardInformation(
                    ValidateBonusCardInformationRequest BonusCardInformation, 
                    System.Guid CurrentSessionToken) {
            GetBonusCardInformationRequest inValue = new GetBonusCardInformationRequest();
            inValue.BonusCardInformation = BonusCardInformation;
            inValue.CurrentSessionToken = CurrentSessionToken;
            GetBonusCardInformationResponse1 retVal = ((EarnManagerSoap)(this)).GetBonusCardInformation(inValue);
            return retVal.GetBonusCardInformationResult;
        }
        
        public CreditTransactionResponse CreditTransactionEntry(CreditTransactionRequest CreditInformation, System.Guid sessionToken) {
            return base.Channel.CreditTransactionEntry(CreditInformation, sessionToken);
        }
        
        public CreditTransactionListResponse CreditTransactionListEntry(CreditTransactionListRequest CreditInformation, System.Guid sessionToken) {
            return base.Channel.CreditTransactionListEntry(CreditInformation, sessionToken);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetSponsorsResponse1 EarnManagerSoap.GetSponsors(GetSponsorsRequest request) {
            return base.Channel.GetSponsors(request);
        }
        
        public GetSponsorsResponse GetSponsors(System.Guid CurrentSessionToken) {
            GetSponsorsRequest inValue = new GetSponsorsRequest();
            inValue.CurrentSessionToken = CurrentSessionToken;
            GetSponsorsResponse1 retVal = ((EarnManagerSoap)(this)).GetSponsors(inValue);
            return retVal.GetSponsorsResult;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://bws.dotz.com.br/", ConfigurationName="DotzEarnManager.EarnManagerSoap")]
    public interface EarnManagerSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://bws.dotz.com.br/ValidateBonusCard", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        ValidateBonusCardResponse1 ValidateBonusCard(ValidateBonusCardRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://bws.dotz.com.br/GetBonusCardInformation", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetBonusCardInformationResponse1 GetBonusCardInformation(GetBonusCardInformationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://bws.dotz.com.br/CreditTransactionEntry", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        CreditTransactionResponse CreditTransactionEntry(CreditTransactionRequest CreditInformation, System.Guid sessionToken);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://bws.dotz.com.br/CreditTransactionListEntry", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        CreditTransactionListResponse CreditTransactionListEntry(CreditTransactionListRequest CreditInformation, System.Guid sessionToken);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://bws.dotz.com.br/GetSponsors", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        GetSponsorsResponse1 GetSponsors(GetSponsorsRequest request);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public enum ResultCode {
        
        ResultSuccess,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class Result {
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public ResultCode ResultCode { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string ResultMessage { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class ValidateBonusCardInformationRequest {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class ValidateBonusCardResponse {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class GetBonusCardInformationResponse {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class GetSponsorsResponse {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class CreditTransactionRequest {
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string CustomerCardNumber { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string CustomerDocument { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public int PartnerId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public int LocationId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public System.DateTime TicketCheckoutDate { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public string EmployeeDocument { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public string TicketId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=7)]
        public string DeviceId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=8)]
        public int ProductId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=9)]
        public int OfferId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=10)]
        public decimal PurchaseValue { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=11)]
        public int Quantity { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=12)]
        public int Points { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class CreditTransactionResponse {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class CreditTransactionListRequest {
        
        [System.Xml.Serialization.XmlArrayAttribute(Order=0)]
        public CreditTransactionRequest[] ListCredits { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://bws.dotz.com.br/")]
    public partial class CreditTransactionListResponse {
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public Result Result { get; set; }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ValidateBonusCard", WrapperNamespace="http://bws.dotz.com.br/", IsWrapped=true)]
    public class ValidateBonusCardRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://bws.dotz.com.br/", Order=0)]
        public ValidateBonusCardInformationRequest BonusCardInformation;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://bws.dotz.com.br/", Order=1)]
        public System.Guid CurrentSessionToken;
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ValidateBonusCardResponse", WrapperNamespace="http://bws.dotz.com.br/", IsWrapped=true)]
    public class ValidateBonusCardResponse1 {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://bws.dotz.com.br/", Order=0)]
        public ValidateBonusCardResponse ValidateBonusCardResult;
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetBonusCardInformationResponse", WrapperNamespace="http://bws.dotz.com.br/", IsWrapped=true)]
    public class GetBonusCardInformationResponse1 {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://bws.dotz.com.br/", Order=0)]
        public GetBonusCardInformationResponse GetBonusCardInformationResult;
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSponsors", WrapperNamespace="http://bws.dotz.com.br/", IsWrapped=true)]
    public class GetSponsorsRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://bws.dotz.com.br/", Order=0)]
        public System.Guid CurrentSessionToken;
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetSponsorsResponse", WrapperNamespace="http://bws.dotz.com.br/", IsWrapped=true)]
    public class GetSponsorsResponse1 {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://bws.dotz.com.br/", Order=0)]
        public GetSponsorsResponse GetSponsorsResult;
    }
}
