#pragma warning disable 1591

namespace Melnorel.RenlaZa.ComunicacaoPFSOA.PFQuita {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:U_ClassUsuario")]
    public enum TRole {
        
        rlOperador,
        
        rlSupervisor,
        
        rlAdministrador,
        
        rlSem_restricao,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="PFQuita.IPFQuita")]
    public interface IPFQuita {
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:PFQuita_intf-IPFQuita#Login", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, Use=System.ServiceModel.OperationFormatUse.Encoded, SupportFaults=true)]
        LoginResponse Login(LoginRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:PFQuita_intf-IPFQuita#Logout", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, Use=System.ServiceModel.OperationFormatUse.Encoded, SupportFaults=true)]
        LogoutResponse Logout(LogoutRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:PFQuita_intf-IPFQuita#Set_cnpj_empresa", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, Use=System.ServiceModel.OperationFormatUse.Encoded, SupportFaults=true)]
        Set_cnpj_empresaResponse Set_cnpj_empresa(Set_cnpj_empresaRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:PFQuita_intf-IPFQuita#Get_usuario", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, Use=System.ServiceModel.OperationFormatUse.Encoded, SupportFaults=true)]
        Get_usuarioResponse Get_usuario(Get_usuarioRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:PFQuita_intf-IPFQuita#Set_usuario", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, Use=System.ServiceModel.OperationFormatUse.Encoded, SupportFaults=true)]
        Set_usuarioResponse Set_usuario(Set_usuarioRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:PFQuita_intf-IPFQuita#Get_intf_version", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, Use=System.ServiceModel.OperationFormatUse.Encoded, SupportFaults=true)]
        Get_intf_versionResponse Get_intf_version(Get_intf_versionRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:PFQuita_intf-IPFQuita#GetConsulta", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, Use=System.ServiceModel.OperationFormatUse.Encoded, SupportFaults=true)]
        GetConsultaResponse GetConsulta(GetConsultaRequest request);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class PFQuitaClient : System.ServiceModel.ClientBase<IPFQuita>, IPFQuita {
        
        public PFQuitaClient() {
        }
        
        public PFQuitaClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public PFQuitaClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public PFQuitaClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public PFQuitaClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        LoginResponse IPFQuita.Login(LoginRequest request) {
            return base.Channel.Login(request);
        }
        
        public bool Login(string User_name, string Password, string Cnpj, bool ConexaoBD) {
            LoginRequest inValue = new LoginRequest();
            inValue.User_name = User_name;
            inValue.Password = Password;
            inValue.Cnpj = Cnpj;
            inValue.ConexaoBD = ConexaoBD;
            LoginResponse retVal = ((IPFQuita)(this)).Login(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        LogoutResponse IPFQuita.Logout(LogoutRequest request) {
            return base.Channel.Logout(request);
        }
        
        public bool Logout() {
            LogoutRequest inValue = new LogoutRequest();
            LogoutResponse retVal = ((IPFQuita)(this)).Logout(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Set_cnpj_empresaResponse IPFQuita.Set_cnpj_empresa(Set_cnpj_empresaRequest request) {
            return base.Channel.Set_cnpj_empresa(request);
        }
        
        public void Set_cnpj_empresa(string ACnpj) {
            Set_cnpj_empresaRequest inValue = new Set_cnpj_empresaRequest();
            inValue.ACnpj = ACnpj;
            ((IPFQuita)(this)).Set_cnpj_empresa(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Get_usuarioResponse IPFQuita.Get_usuario(Get_usuarioRequest request) {
            return base.Channel.Get_usuario(request);
        }
        
        public TUsuario Get_usuario(string ALogin) {
            Get_usuarioRequest inValue = new Get_usuarioRequest();
            inValue.ALogin = ALogin;
            Get_usuarioResponse retVal = ((IPFQuita)(this)).Get_usuario(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Set_usuarioResponse IPFQuita.Set_usuario(Set_usuarioRequest request) {
            return base.Channel.Set_usuario(request);
        }
        
        public void Set_usuario(TUsuario AUsuario) {
            Set_usuarioRequest inValue = new Set_usuarioRequest();
            inValue.AUsuario = AUsuario;
            ((IPFQuita)(this)).Set_usuario(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Get_intf_versionResponse IPFQuita.Get_intf_version(Get_intf_versionRequest request) {
            return base.Channel.Get_intf_version(request);
        }
        
        public string Get_intf_version() {
            Get_intf_versionRequest inValue = new Get_intf_versionRequest();
            Get_intf_versionResponse retVal = ((IPFQuita)(this)).Get_intf_version(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetConsultaResponse IPFQuita.GetConsulta(GetConsultaRequest request) {
            return base.Channel.GetConsulta(request);
        }
        
        public string GetConsulta(string ADadosCompletos, string ASerial_hd) {
            GetConsultaRequest inValue = new GetConsultaRequest();
            inValue.ADadosCompletos = ADadosCompletos;
            inValue.ASerial_hd = ASerial_hd;
            GetConsultaResponse retVal = ((IPFQuita)(this)).GetConsulta(inValue);
            return retVal.@return;
        }
    }
}
#pragma warning restore 1591
