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
}
