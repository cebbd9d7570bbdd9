namespace Melnorel.RenlaZa.Business.WebServiceCofresBrinks {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    using System.Data;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2046.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ServiceSoap", Namespace="http://wwws.brinks.com.br/cwc")]
    public class Service : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback existeFTPOperationCompleted;
        
        private System.Threading.SendOrPostCallback getDadosCofreOperationCompleted;
        
        private System.Threading.SendOrPostCallback statusCofreOperationCompleted;
        
        private System.Threading.SendOrPostCallback validacaoAtualizacaoIDEOperationCompleted;
        
        private System.Threading.SendOrPostCallback listarDepositosCofreOperationCompleted;
        
        private System.Threading.SendOrPostCallback listarDepositosNaoEnviadosCofreOperationCompleted;
        
        private System.Threading.SendOrPostCallback listarDepositosDetalheOperationCompleted;
        
        private System.Threading.SendOrPostCallback listarDepositosDetalheNaoEnviadosOperationCompleted;
        
        private System.Threading.SendOrPostCallback listarColetasConferidasCofreOperationCompleted;
        
        private System.Threading.SendOrPostCallback ConfirmarRecebimentoDepositosOperationCompleted;
        
        private System.Threading.SendOrPostCallback insereArquivoOperationCompleted;
        
        private System.Threading.SendOrPostCallback insereArquivoXmlOperationCompleted;
        
        private System.Threading.SendOrPostCallback getDataAtualServidorOperationCompleted;
        
        private System.Threading.SendOrPostCallback enviarGTVsColetaUtilizadasOperationCompleted;
        
        private System.Threading.SendOrPostCallback listarGTVsColetaDisponiveisOperationCompleted;
        
        private System.Threading.SendOrPostCallback enviarGTVsColetaPreEmitidasOperationCompleted;
        
        private System.Threading.SendOrPostCallback listarCodigosDesbloqueioDisponiveisOperationCompleted;
        
        private System.Threading.SendOrPostCallback enviarCodigosDesbloqueioUtilizadosOperationCompleted;
        
        private System.Threading.SendOrPostCallback criarSolicitacaoArquivosOperationCompleted;
        
        private System.Threading.SendOrPostCallback listarSolicitacoesArquivosPendentesOperationCompleted;
        
        private System.Threading.SendOrPostCallback processarSolicitacaoArquivosOperationCompleted;
        
        private System.Threading.SendOrPostCallback recuperarInformacoesProcessamentoArquivoOperationCompleted;
        
        private System.Threading.SendOrPostCallback enviarStatusAtualizacaoOperationCompleted;
        
        private System.Threading.SendOrPostCallback recuperarNovaAtualizacaoDisponivelOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public Service() {
            this.Url = global::Melnorel.RenlaZa.Business.Properties.Settings.Default.Melnorel_RenlaZa_Business_WebServiceCofresBrinks_Service;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event existeFTPCompletedEventHandler existeFTPCompleted;
        
        public event getDadosCofreCompletedEventHandler getDadosCofreCompleted;
        
        public event statusCofreCompletedEventHandler statusCofreCompleted;
        
        public event validacaoAtualizacaoIDECompletedEventHandler validacaoAtualizacaoIDECompleted;
        
        public event listarDepositosCofreCompletedEventHandler listarDepositosCofreCompleted;
        
        public event listarDepositosNaoEnviadosCofreCompletedEventHandler listarDepositosNaoEnviadosCofreCompleted;
        
        public event listarDepositosDetalheCompletedEventHandler listarDepositosDetalheCompleted;
        
        public event listarDepositosDetalheNaoEnviadosCompletedEventHandler listarDepositosDetalheNaoEnviadosCompleted;
        
        public event listarColetasConferidasCofreCompletedEventHandler listarColetasConferidasCofreCompleted;
        
        public event ConfirmarRecebimentoDepositosCompletedEventHandler ConfirmarRecebimentoDepositosCompleted;
        
        public event insereArquivoCompletedEventHandler insereArquivoCompleted;
        
        public event insereArquivoXmlCompletedEventHandler insereArquivoXmlCompleted;
        
        public event getDataAtualServidorCompletedEventHandler getDataAtualServidorCompleted;
        
        public event enviarGTVsColetaUtilizadasCompletedEventHandler enviarGTVsColetaUtilizadasCompleted;
        
        public event listarGTVsColetaDisponiveisCompletedEventHandler listarGTVsColetaDisponiveisCompleted;
        
        public event enviarGTVsColetaPreEmitidasCompletedEventHandler enviarGTVsColetaPreEmitidasCompleted;
        
        public event listarCodigosDesbloqueioDisponiveisCompletedEventHandler listarCodigosDesbloqueioDisponiveisCompleted;
        
        public event enviarCodigosDesbloqueioUtilizadosCompletedEventHandler enviarCodigosDesbloqueioUtilizadosCompleted;
        
        public event criarSolicitacaoArquivosCompletedEventHandler criarSolicitacaoArquivosCompleted;
        
        public event listarSolicitacoesArquivosPendentesCompletedEventHandler listarSolicitacoesArquivosPendentesCompleted;
        
        public event processarSolicitacaoArquivosCompletedEventHandler processarSolicitacaoArquivosCompleted;
        
        public event recuperarInformacoesProcessamentoArquivoCompletedEventHandler recuperarInformacoesProcessamentoArquivoCompleted;
        
        public event enviarStatusAtualizacaoCompletedEventHandler enviarStatusAtualizacaoCompleted;
        
        public event recuperarNovaAtualizacaoDisponivelCompletedEventHandler recuperarNovaAtualizacaoDisponivelCompleted;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/existeFTP", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet existeFTP(int codigoCofre, string senha) {
            object[] results = this.Invoke("existeFTP", new object[] {
                        codigoCofre,
                        senha});
            return ((System.Data.DataSet)(results[0]));
        }
        
        public void existeFTPAsync(int codigoCofre, string senha) {
            this.existeFTPAsync(codigoCofre, senha, null);
        }
        
        public void existeFTPAsync(int codigoCofre, string senha, object userState) {
            if ((this.existeFTPOperationCompleted == null)) {
                this.existeFTPOperationCompleted = new System.Threading.SendOrPostCallback(this.OnexisteFTPOperationCompleted);
            }
            this.InvokeAsync("existeFTP", new object[] {
                        codigoCofre,
                        senha}, this.existeFTPOperationCompleted, userState);
        }
        
        private void OnexisteFTPOperationCompleted(object arg) {
            if ((this.existeFTPCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.existeFTPCompleted(this, new existeFTPCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/getDadosCofre", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataSet getDadosCofre(string numeroSerial, string senha) {
            object[] results = this.Invoke("getDadosCofre", new object[] {
                        numeroSerial,
                        senha});
            return ((System.Data.DataSet)(results[0]));
        }
        
        public void getDadosCofreAsync(string numeroSerial, string senha) {
            this.getDadosCofreAsync(numeroSerial, senha, null);
        }
        
        public void getDadosCofreAsync(string numeroSerial, string senha, object userState) {
            if ((this.getDadosCofreOperationCompleted == null)) {
                this.getDadosCofreOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetDadosCofreOperationCompleted);
            }
            this.InvokeAsync("getDadosCofre", new object[] {
                        numeroSerial,
                        senha}, this.getDadosCofreOperationCompleted, userState);
        }
        
        private void OngetDadosCofreOperationCompleted(object arg) {
            if ((this.getDadosCofreCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getDadosCofreCompleted(this, new getDadosCofreCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/statusCofre", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool statusCofre(int codigocofre, string senha, int statusConexao, string data, string hora, int versaoServico) {
            object[] results = this.Invoke("statusCofre", new object[] {
                        codigocofre,
                        senha,
                        statusConexao,
                        data,
                        hora,
                        versaoServico});
            return ((bool)(results[0]));
        }
        
        public void statusCofreAsync(int codigocofre, string senha, int statusConexao, string data, string hora, int versaoServico) {
            this.statusCofreAsync(codigocofre, senha, statusConexao, data, hora, versaoServico, null);
        }
        
        public void statusCofreAsync(int codigocofre, string senha, int statusConexao, string data, string hora, int versaoServico, object userState) {
            if ((this.statusCofreOperationCompleted == null)) {
                this.statusCofreOperationCompleted = new System.Threading.SendOrPostCallback(this.OnstatusCofreOperationCompleted);
            }
            this.InvokeAsync("statusCofre", new object[] {
                        codigocofre,
                        senha,
                        statusConexao,
                        data,
                        hora,
                        versaoServico}, this.statusCofreOperationCompleted, userState);
        }
        
        private void OnstatusCofreOperationCompleted(object arg) {
            if ((this.statusCofreCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.statusCofreCompleted(this, new statusCofreCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/validacaoAtualizacaoIDE", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool validacaoAtualizacaoIDE(int codigocofre, string codigoEquipamento, int Tp_ConfigCofre, string senha) {
            object[] results = this.Invoke("validacaoAtualizacaoIDE", new object[] {
                        codigocofre,
                        codigoEquipamento,
                        Tp_ConfigCofre,
                        senha});
            return ((bool)(results[0]));
        }
        
        public void validacaoAtualizacaoIDEAsync(int codigocofre, string codigoEquipamento, int Tp_ConfigCofre, string senha) {
            this.validacaoAtualizacaoIDEAsync(codigocofre, codigoEquipamento, Tp_ConfigCofre, senha, null);
        }
        
        public void validacaoAtualizacaoIDEAsync(int codigocofre, string codigoEquipamento, int Tp_ConfigCofre, string senha, object userState) {
            if ((this.validacaoAtualizacaoIDEOperationCompleted == null)) {
                this.validacaoAtualizacaoIDEOperationCompleted = new System.Threading.SendOrPostCallback(this.OnvalidacaoAtualizacaoIDEOperationCompleted);
            }
            this.InvokeAsync("validacaoAtualizacaoIDE", new object[] {
                        codigocofre,
                        codigoEquipamento,
                        Tp_ConfigCofre,
                        senha}, this.validacaoAtualizacaoIDEOperationCompleted, userState);
        }
        
        private void OnvalidacaoAtualizacaoIDEOperationCompleted(object arg) {
            if ((this.validacaoAtualizacaoIDECompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.validacaoAtualizacaoIDECompleted(this, new validacaoAtualizacaoIDECompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/listarDepositosCofre", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode listarDepositosCofre(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha) {
            object[] results = this.Invoke("listarDepositosCofre", new object[] {
                        strNumeroSerial,
                        strDataIni,
                        strDataFim,
                        strUsuario,
                        strSenha});
            return ((System.Xml.XmlNode)(results[0]));
        }
        
        public void listarDepositosCofreAsync(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha) {
            this.listarDepositosCofreAsync(strNumeroSerial, strDataIni, strDataFim, strUsuario, strSenha, null);
        }
        
        public void listarDepositosCofreAsync(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha, object userState) {
            if ((this.listarDepositosCofreOperationCompleted == null)) {
                this.listarDepositosCofreOperationCompleted = new System.Threading.SendOrPostCallback(this.OnlistarDepositosCofreOperationCompleted);
            }
            this.InvokeAsync("listarDepositosCofre", new object[] {
                        strNumeroSerial,
                        strDataIni,
                        strDataFim,
                        strUsuario,
                        strSenha}, this.listarDepositosCofreOperationCompleted, userState);
        }
        
        private void OnlistarDepositosCofreOperationCompleted(object arg) {
            if ((this.listarDepositosCofreCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.listarDepositosCofreCompleted(this, new listarDepositosCofreCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/listarDepositosNaoEnviadosCofre", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode listarDepositosNaoEnviadosCofre(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha) {
            object[] results = this.Invoke("listarDepositosNaoEnviadosCofre", new object[] {
                        strNumeroSerial,
                        strDataIni,
                        strDataFim,
                        strUsuario,
                        strSenha});
            return ((System.Xml.XmlNode)(results[0]));
        }
        
        public void listarDepositosNaoEnviadosCofreAsync(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha) {
            this.listarDepositosNaoEnviadosCofreAsync(strNumeroSerial, strDataIni, strDataFim, strUsuario, strSenha, null);
        }
        
        public void listarDepositosNaoEnviadosCofreAsync(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha, object userState) {
            if ((this.listarDepositosNaoEnviadosCofreOperationCompleted == null)) {
                this.listarDepositosNaoEnviadosCofreOperationCompleted = new System.Threading.SendOrPostCallback(this.OnlistarDepositosNaoEnviadosCofreOperationCompleted);
            }
            this.InvokeAsync("listarDepositosNaoEnviadosCofre", new object[] {
                        strNumeroSerial,
                        strDataIni,
                        strDataFim,
                        strUsuario,
                        strSenha}, this.listarDepositosNaoEnviadosCofreOperationCompleted, userState);
        }
        
        private void OnlistarDepositosNaoEnviadosCofreOperationCompleted(object arg) {
            if ((this.listarDepositosNaoEnviadosCofreCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.listarDepositosNaoEnviadosCofreCompleted(this, new listarDepositosNaoEnviadosCofreCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/listarDepositosDetalhe", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode listarDepositosDetalhe(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha) {
            object[] results = this.Invoke("listarDepositosDetalhe", new object[] {
                        strNumeroSerial,
                        strDataIni,
                        strDataFim,
                        strUsuario,
                        strSenha});
            return ((System.Xml.XmlNode)(results[0]));
        }
        
        public void listarDepositosDetalheAsync(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha) {
            this.listarDepositosDetalheAsync(strNumeroSerial, strDataIni, strDataFim, strUsuario, strSenha, null);
        }
        
        public void listarDepositosDetalheAsync(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha, object userState) {
            if ((this.listarDepositosDetalheOperationCompleted == null)) {
                this.listarDepositosDetalheOperationCompleted = new System.Threading.SendOrPostCallback(this.OnlistarDepositosDetalheOperationCompleted);
            }
            this.InvokeAsync("listarDepositosDetalhe", new object[] {
                        strNumeroSerial,
                        strDataIni,
                        strDataFim,
                        strUsuario,
                        strSenha}, this.listarDepositosDetalheOperationCompleted, userState);
        }
        
        private void OnlistarDepositosDetalheOperationCompleted(object arg) {
            if ((this.listarDepositosDetalheCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.listarDepositosDetalheCompleted(this, new listarDepositosDetalheCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/listarDepositosDetalheNaoEnviados", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode listarDepositosDetalheNaoEnviados(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha) {
            object[] results = this.Invoke("listarDepositosDetalheNaoEnviados", new object[] {
                        strNumeroSerial,
                        strDataIni,
                        strDataFim,
                        strUsuario,
                        strSenha});
            return ((System.Xml.XmlNode)(results[0]));
        }
        
        public void listarDepositosDetalheNaoEnviadosAsync(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha) {
            this.listarDepositosDetalheNaoEnviadosAsync(strNumeroSerial, strDataIni, strDataFim, strUsuario, strSenha, null);
        }
        
        public void listarDepositosDetalheNaoEnviadosAsync(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha, object userState) {
            if ((this.listarDepositosDetalheNaoEnviadosOperationCompleted == null)) {
                this.listarDepositosDetalheNaoEnviadosOperationCompleted = new System.Threading.SendOrPostCallback(this.OnlistarDepositosDetalheNaoEnviadosOperationCompleted);
            }
            this.InvokeAsync("listarDepositosDetalheNaoEnviados", new object[] {
                        strNumeroSerial,
                        strDataIni,
                        strDataFim,
                        strUsuario,
                        strSenha}, this.listarDepositosDetalheNaoEnviadosOperationCompleted, userState);
        }
        
        private void OnlistarDepositosDetalheNaoEnviadosOperationCompleted(object arg) {
            if ((this.listarDepositosDetalheNaoEnviadosCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.listarDepositosDetalheNaoEnviadosCompleted(this, new listarDepositosDetalheNaoEnviadosCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/listarColetasConferidasCofre", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode listarColetasConferidasCofre(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha, bool bitSeparar_Tipo_Deposito) {
            object[] results = this.Invoke("listarColetasConferidasCofre", new object[] {
                        strNumeroSerial,
                        strDataIni,
                        strDataFim,
                        strUsuario,
                        strSenha,
                        bitSeparar_Tipo_Deposito});
            return ((System.Xml.XmlNode)(results[0]));
        }
        
        public void listarColetasConferidasCofreAsync(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha, bool bitSeparar_Tipo_Deposito) {
            this.listarColetasConferidasCofreAsync(strNumeroSerial, strDataIni, strDataFim, strUsuario, strSenha, bitSeparar_Tipo_Deposito, null);
        }
        
        public void listarColetasConferidasCofreAsync(string strNumeroSerial, string strDataIni, string strDataFim, string strUsuario, string strSenha, bool bitSeparar_Tipo_Deposito, object userState) {
            if ((this.listarColetasConferidasCofreOperationCompleted == null)) {
                this.listarColetasConferidasCofreOperationCompleted = new System.Threading.SendOrPostCallback(this.OnlistarColetasConferidasCofreOperationCompleted);
            }
            this.InvokeAsync("listarColetasConferidasCofre", new object[] {
                        strNumeroSerial,
                        strDataIni,
                        strDataFim,
                        strUsuario,
                        strSenha,
                        bitSeparar_Tipo_Deposito}, this.listarColetasConferidasCofreOperationCompleted, userState);
        }
        
        private void OnlistarColetasConferidasCofreOperationCompleted(object arg) {
            if ((this.listarColetasConferidasCofreCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.listarColetasConferidasCofreCompleted(this, new listarColetasConferidasCofreCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/ConfirmarRecebimentoDepositos", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Xml.XmlNode ConfirmarRecebimentoDepositos(string strID_TRANSACAO, string strUsuario, string strSenha) {
            object[] results = this.Invoke("ConfirmarRecebimentoDepositos", new object[] {
                        strID_TRANSACAO,
                        strUsuario,
                        strSenha});
            return ((System.Xml.XmlNode)(results[0]));
        }
        
        public void ConfirmarRecebimentoDepositosAsync(string strID_TRANSACAO, string strUsuario, string strSenha) {
            this.ConfirmarRecebimentoDepositosAsync(strID_TRANSACAO, strUsuario, strSenha, null);
        }
        
        public void ConfirmarRecebimentoDepositosAsync(string strID_TRANSACAO, string strUsuario, string strSenha, object userState) {
            if ((this.ConfirmarRecebimentoDepositosOperationCompleted == null)) {
                this.ConfirmarRecebimentoDepositosOperationCompleted = new System.Threading.SendOrPostCallback(this.OnConfirmarRecebimentoDepositosOperationCompleted);
            }
            this.InvokeAsync("ConfirmarRecebimentoDepositos", new object[] {
                        strID_TRANSACAO,
                        strUsuario,
                        strSenha}, this.ConfirmarRecebimentoDepositosOperationCompleted, userState);
        }
        
        private void OnConfirmarRecebimentoDepositosOperationCompleted(object arg) {
            if ((this.ConfirmarRecebimentoDepositosCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ConfirmarRecebimentoDepositosCompleted(this, new ConfirmarRecebimentoDepositosCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/insereArquivo", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool insereArquivo(string nome, int status, int origem, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] dados, string senha) {
            object[] results = this.Invoke("insereArquivo", new object[] {
                        nome,
                        status,
                        origem,
                        dados,
                        senha});
            return ((bool)(results[0]));
        }
        
        public void insereArquivoAsync(string nome, int status, int origem, byte[] dados, string senha) {
            this.insereArquivoAsync(nome, status, origem, dados, senha, null);
        }
        
        public void insereArquivoAsync(string nome, int status, int origem, byte[] dados, string senha, object userState) {
            if ((this.insereArquivoOperationCompleted == null)) {
                this.insereArquivoOperationCompleted = new System.Threading.SendOrPostCallback(this.OninsereArquivoOperationCompleted);
            }
            this.InvokeAsync("insereArquivo", new object[] {
                        nome,
                        status,
                        origem,
                        dados,
                        senha}, this.insereArquivoOperationCompleted, userState);
        }
        
        private void OninsereArquivoOperationCompleted(object arg) {
            if ((this.insereArquivoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.insereArquivoCompleted(this, new insereArquivoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/insereArquivoXml", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int insereArquivoXml(string nome, int status, int origem, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] dados, string senha) {
            object[] results = this.Invoke("insereArquivoXml", new object[] {
                        nome,
                        status,
                        origem,
                        dados,
                        senha});
            return ((int)(results[0]));
        }
        
        public void insereArquivoXmlAsync(string nome, int status, int origem, byte[] dados, string senha) {
            this.insereArquivoXmlAsync(nome, status, origem, dados, senha, null);
        }

        public void insereArquivoXmlAsync(string nome, int status, int origem, byte[] dados, string senha, object userState) {
            if ((this.insereArquivoXmlOperationCompleted == null)) {
                this.insereArquivoXmlOperationCompleted = new System.Threading.SendOrPostCallback(this.OninsereArquivoXmlOperationCompleted);
            }
            this.InvokeAsync("insereArquivoXml", new object[] {
                        nome,
                        status,
                        origem,
                        dados,
                        senha}, this.insereArquivoXmlOperationCompleted, userState);
        }
        
        private void OninsereArquivoXmlOperationCompleted(object arg) {
            if ((this.insereArquivoXmlCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.insereArquivoXmlCompleted(this, new insereArquivoXmlCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/getDataAtualServidor", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.DateTime getDataAtualServidor() {
            object[] results = this.Invoke("getDataAtualServidor", new object[0]);
            return ((System.DateTime)(results[0]));
        }
        
        public void getDataAtualServidorAsync() {
            this.getDataAtualServidorAsync(null);
        }
        
        public void getDataAtualServidorAsync(object userState) {
            if ((this.getDataAtualServidorOperationCompleted == null)) {
                this.getDataAtualServidorOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetDataAtualServidorOperationCompleted);
            }
            this.InvokeAsync("getDataAtualServidor", new object[0], this.getDataAtualServidorOperationCompleted, userState);
        }
        
        private void OngetDataAtualServidorOperationCompleted(object arg) {
            if ((this.getDataAtualServidorCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getDataAtualServidorCompleted(this, new getDataAtualServidorCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/enviarGTVsColetaUtilizadas", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool enviarGTVsColetaUtilizadas(int codigoCofre, System.Data.DataTable dtGTVsUtilizadas) {
            object[] results = this.Invoke("enviarGTVsColetaUtilizadas", new object[] {
                        codigoCofre,
                        dtGTVsUtilizadas});
            return ((bool)(results[0]));
        }
        
        public void enviarGTVsColetaUtilizadasAsync(int codigoCofre, System.Data.DataTable dtGTVsUtilizadas) {
            this.enviarGTVsColetaUtilizadasAsync(codigoCofre, dtGTVsUtilizadas, null);
        }
        
        public void enviarGTVsColetaUtilizadasAsync(int codigoCofre, System.Data.DataTable dtGTVsUtilizadas, object userState) {
            if ((this.enviarGTVsColetaUtilizadasOperationCompleted == null)) {
                this.enviarGTVsColetaUtilizadasOperationCompleted = new System.Threading.SendOrPostCallback(this.OnenviarGTVsColetaUtilizadasOperationCompleted);
            }
            this.InvokeAsync("enviarGTVsColetaUtilizadas", new object[] {
                        codigoCofre,
                        dtGTVsUtilizadas}, this.enviarGTVsColetaUtilizadasOperationCompleted, userState);
        }

        private void OnenviarGTVsColetaUtilizadasOperationCompleted(object arg) {
            if ((this.enviarGTVsColetaUtilizadasCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.enviarGTVsColetaUtilizadasCompleted(this, new enviarGTVsColetaUtilizadasCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/listarGTVsColetaDisponiveis", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable listarGTVsColetaDisponiveis(int codigoCofre) {
            object[] results = this.Invoke("listarGTVsColetaDisponiveis", new object[] {
                        codigoCofre});
            return ((System.Data.DataTable)(results[0]));
        }
        
        public void listarGTVsColetaDisponiveisAsync(int codigoCofre) {
            this.listarGTVsColetaDisponiveisAsync(codigoCofre, null);
        }
        
        public void listarGTVsColetaDisponiveisAsync(int codigoCofre, object userState) {
            if ((this.listarGTVsColetaDisponiveisOperationCompleted == null)) {
                this.listarGTVsColetaDisponiveisOperationCompleted = new System.Threading.SendOrPostCallback(this.OnlistarGTVsColetaDisponiveisOperationCompleted);
            }
            this.InvokeAsync("listarGTVsColetaDisponiveis", new object[] {
                        codigoCofre}, this.listarGTVsColetaDisponiveisOperationCompleted, userState);
        }
        
        private void OnlistarGTVsColetaDisponiveisOperationCompleted(object arg) {
            if ((this.listarGTVsColetaDisponiveisCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.listarGTVsColetaDisponiveisCompleted(this, new listarGTVsColetaDisponiveisCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/enviarGTVsColetaPreEmitidas", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool enviarGTVsColetaPreEmitidas(System.Data.DataTable dtGTVsColetaPreEmitidas) {
            object[] results = this.Invoke("enviarGTVsColetaPreEmitidas", new object[] {
                        dtGTVsColetaPreEmitidas});
            return ((bool)(results[0]));
        }
        
        public void enviarGTVsColetaPreEmitidasAsync(System.Data.DataTable dtGTVsColetaPreEmitidas) {
            this.enviarGTVsColetaPreEmitidasAsync(dtGTVsColetaPreEmitidas, null);
        }
        
        public void enviarGTVsColetaPreEmitidasAsync(System.Data.DataTable dtGTVsColetaPreEmitidas, object userState) {
            if ((this.enviarGTVsColetaPreEmitidasOperationCompleted == null)) {
                this.enviarGTVsColetaPreEmitidasOperationCompleted = new System.Threading.SendOrPostCallback(this.OnenviarGTVsColetaPreEmitidasOperationCompleted);
            }
            this.InvokeAsync("enviarGTVsColetaPreEmitidas", new object[] {
                        dtGTVsColetaPreEmitidas}, this.enviarGTVsColetaPreEmitidasOperationCompleted, userState);
        }
        
        private void OnenviarGTVsColetaPreEmitidasOperationCompleted(object arg) {
            if ((this.enviarGTVsColetaPreEmitidasCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.enviarGTVsColetaPreEmitidasCompleted(this, new enviarGTVsColetaPreEmitidasCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/listarCodigosDesbloqueioDisponiveis", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable listarCodigosDesbloqueioDisponiveis(int codigoCofre) {
            object[] results = this.Invoke("listarCodigosDesbloqueioDisponiveis", new object[] {
                        codigoCofre});
            return ((System.Data.DataTable)(results[0]));
        }
        
        public void listarCodigosDesbloqueioDisponiveisAsync(int codigoCofre) {
            this.listarCodigosDesbloqueioDisponiveisAsync(codigoCofre, null);
        }
        
        public void listarCodigosDesbloqueioDisponiveisAsync(int codigoCofre, object userState) {
            if ((this.listarCodigosDesbloqueioDisponiveisOperationCompleted == null)) {
                this.listarCodigosDesbloqueioDisponiveisOperationCompleted = new System.Threading.SendOrPostCallback(this.OnlistarCodigosDesbloqueioDisponiveisOperationCompleted);
            }
            this.InvokeAsync("listarCodigosDesbloqueioDisponiveis", new object[] {
                        codigoCofre}, this.listarCodigosDesbloqueioDisponiveisOperationCompleted, userState);
        }
        
        private void OnlistarCodigosDesbloqueioDisponiveisOperationCompleted(object arg) {
            if ((this.listarCodigosDesbloqueioDisponiveisCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.listarCodigosDesbloqueioDisponiveisCompleted(this, new listarCodigosDesbloqueioDisponiveisCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/enviarCodigosDesbloqueioUtilizados", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool enviarCodigosDesbloqueioUtilizados(int codigoCofre, System.Data.DataTable dtCodigosUtilizados) {
            object[] results = this.Invoke("enviarCodigosDesbloqueioUtilizados", new object[] {
                        codigoCofre,
                        dtCodigosUtilizados});
            return ((bool)(results[0]));
        }
        
        public void enviarCodigosDesbloqueioUtilizadosAsync(int codigoCofre, System.Data.DataTable dtCodigosUtilizados) {
            this.enviarCodigosDesbloqueioUtilizadosAsync(codigoCofre, dtCodigosUtilizados, null);
        }
        
        public void enviarCodigosDesbloqueioUtilizadosAsync(int codigoCofre, System.Data.DataTable dtCodigosUtilizados, object userState) {
            if ((this.enviarCodigosDesbloqueioUtilizadosOperationCompleted == null)) {
                this.enviarCodigosDesbloqueioUtilizadosOperationCompleted = new System.Threading.SendOrPostCallback(this.OnenviarCodigosDesbloqueioUtilizadosOperationCompleted);
            }
            this.InvokeAsync("enviarCodigosDesbloqueioUtilizados", new object[] {
                        codigoCofre,
                        dtCodigosUtilizados}, this.enviarCodigosDesbloqueioUtilizadosOperationCompleted, userState);
        }
        
        private void OnenviarCodigosDesbloqueioUtilizadosOperationCompleted(object arg) {
            if ((this.enviarCodigosDesbloqueioUtilizadosCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.enviarCodigosDesbloqueioUtilizadosCompleted(this, new enviarCodigosDesbloqueioUtilizadosCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/criarSolicitacaoArquivos", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool criarSolicitacaoArquivos(int CodigoCofre, System.DateTime DataInicio, System.DateTime DataTermino, int TipoFinalidade, string Senha) {
            object[] results = this.Invoke("criarSolicitacaoArquivos", new object[] {
                        CodigoCofre,
                        DataInicio,
                        DataTermino,
                        TipoFinalidade,
                        Senha});
            return ((bool)(results[0]));
        }
        
        public void criarSolicitacaoArquivosAsync(int CodigoCofre, System.DateTime DataInicio, System.DateTime DataTermino, int TipoFinalidade, string Senha) {
            this.criarSolicitacaoArquivosAsync(CodigoCofre, DataInicio, DataTermino, TipoFinalidade, Senha, null);
        }
        
        public void criarSolicitacaoArquivosAsync(int CodigoCofre, System.DateTime DataInicio, System.DateTime DataTermino, int TipoFinalidade, string Senha, object userState) {
            if ((this.criarSolicitacaoArquivosOperationCompleted == null)) {
                this.criarSolicitacaoArquivosOperationCompleted = new System.Threading.SendOrPostCallback(this.OncriarSolicitacaoArquivosOperationCompleted);
            }
            this.InvokeAsync("criarSolicitacaoArquivos", new object[] {
                        CodigoCofre,
                        DataInicio,
                        DataTermino,
                        TipoFinalidade,
                        Senha}, this.criarSolicitacaoArquivosOperationCompleted, userState);
        }
        
        private void OncriarSolicitacaoArquivosOperationCompleted(object arg) {
            if ((this.criarSolicitacaoArquivosCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.criarSolicitacaoArquivosCompleted(this, new criarSolicitacaoArquivosCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/listarSolicitacoesArquivosPendentes", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable listarSolicitacoesArquivosPendentes(int CodigoCofre, string Senha) {
            object[] results = this.Invoke("listarSolicitacoesArquivosPendentes", new object[] {
                        CodigoCofre,
                        Senha});
            return ((System.Data.DataTable)(results[0]));
        }
        
        public void listarSolicitacoesArquivosPendentesAsync(int CodigoCofre, string Senha) {
            this.listarSolicitacoesArquivosPendentesAsync(CodigoCofre, Senha, null);
        }
        
        public void listarSolicitacoesArquivosPendentesAsync(int CodigoCofre, string Senha, object userState) {
            if ((this.listarSolicitacoesArquivosPendentesOperationCompleted == null)) {
                this.listarSolicitacoesArquivosPendentesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnlistarSolicitacoesArquivosPendentesOperationCompleted);
            }
            this.InvokeAsync("listarSolicitacoesArquivosPendentes", new object[] {
                        CodigoCofre,
                        Senha}, this.listarSolicitacoesArquivosPendentesOperationCompleted, userState);
        }
        
        private void OnlistarSolicitacoesArquivosPendentesOperationCompleted(object arg) {
            if ((this.listarSolicitacoesArquivosPendentesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.listarSolicitacoesArquivosPendentesCompleted(this, new listarSolicitacoesArquivosPendentesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/processarSolicitacaoArquivos", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool processarSolicitacaoArquivos(int IdSolicitacaoArquivo, string Senha) {
            object[] results = this.Invoke("processarSolicitacaoArquivos", new object[] {
                        IdSolicitacaoArquivo,
                        Senha});
            return ((bool)(results[0]));
        }
        
        public void processarSolicitacaoArquivosAsync(int IdSolicitacaoArquivo, string Senha) {
            this.processarSolicitacaoArquivosAsync(IdSolicitacaoArquivo, Senha, null);
        }
        
        public void processarSolicitacaoArquivosAsync(int IdSolicitacaoArquivo, string Senha, object userState) {
            if ((this.processarSolicitacaoArquivosOperationCompleted == null)) {
                this.processarSolicitacaoArquivosOperationCompleted = new System.Threading.SendOrPostCallback(this.OnprocessarSolicitacaoArquivosOperationCompleted);
            }
            this.InvokeAsync("processarSolicitacaoArquivos", new object[] {
                        IdSolicitacaoArquivo,
                        Senha}, this.processarSolicitacaoArquivosOperationCompleted, userState);
        }
        
        private void OnprocessarSolicitacaoArquivosOperationCompleted(object arg) {
            if ((this.processarSolicitacaoArquivosCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.processarSolicitacaoArquivosCompleted(this, new processarSolicitacaoArquivosCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/recuperarInformacoesProcessamentoArquivo", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable recuperarInformacoesProcessamentoArquivo(string nomeArquivo, string Senha) {
            object[] results = this.Invoke("recuperarInformacoesProcessamentoArquivo", new object[] {
                        nomeArquivo,
                        Senha});
            return ((System.Data.DataTable)(results[0]));
        }
        
        public void recuperarInformacoesProcessamentoArquivoAsync(string nomeArquivo, string Senha) {
            this.recuperarInformacoesProcessamentoArquivoAsync(nomeArquivo, Senha, null);
        }
        
        public void recuperarInformacoesProcessamentoArquivoAsync(string nomeArquivo, string Senha, object userState) {
            if ((this.recuperarInformacoesProcessamentoArquivoOperationCompleted == null)) {
                this.recuperarInformacoesProcessamentoArquivoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnrecuperarInformacoesProcessamentoArquivoOperationCompleted);
            }
            this.InvokeAsync("recuperarInformacoesProcessamentoArquivo", new object[] {
                        nomeArquivo,
                        Senha}, this.recuperarInformacoesProcessamentoArquivoOperationCompleted, userState);
        }
        
        private void OnrecuperarInformacoesProcessamentoArquivoOperationCompleted(object arg) {
            if ((this.recuperarInformacoesProcessamentoArquivoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.recuperarInformacoesProcessamentoArquivoCompleted(this, new recuperarInformacoesProcessamentoArquivoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/enviarStatusAtualizacao", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool enviarStatusAtualizacao(int CodigoCofre, int StatusAtualizacao, string DescricaoErro, string Senha) {
            object[] results = this.Invoke("enviarStatusAtualizacao", new object[] {
                        CodigoCofre,
                        StatusAtualizacao,
                        DescricaoErro,
                        Senha});
            return ((bool)(results[0]));
        }
        
        public void enviarStatusAtualizacaoAsync(int CodigoCofre, int StatusAtualizacao, string DescricaoErro, string Senha) {
            this.enviarStatusAtualizacaoAsync(CodigoCofre, StatusAtualizacao, DescricaoErro, Senha, null);
        }
        
        public void enviarStatusAtualizacaoAsync(int CodigoCofre, int StatusAtualizacao, string DescricaoErro, string Senha, object userState) {
            if ((this.enviarStatusAtualizacaoOperationCompleted == null)) {
                this.enviarStatusAtualizacaoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnenviarStatusAtualizacaoOperationCompleted);
            }
            this.InvokeAsync("enviarStatusAtualizacao", new object[] {
                        CodigoCofre,
                        StatusAtualizacao,
                        DescricaoErro,
                        Senha}, this.enviarStatusAtualizacaoOperationCompleted, userState);
        }
        
        private void OnenviarStatusAtualizacaoOperationCompleted(object arg) {
            if ((this.enviarStatusAtualizacaoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.enviarStatusAtualizacaoCompleted(this, new enviarStatusAtualizacaoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://wwws.brinks.com.br/cwc/recuperarNovaAtualizacaoDisponivel", RequestNamespace="http://wwws.brinks.com.br/cwc", ResponseNamespace="http://wwws.brinks.com.br/cwc", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable recuperarNovaAtualizacaoDisponivel(int CodigoCofre, bool IncluiInstalador, string Senha) {
            object[] results = this.Invoke("recuperarNovaAtualizacaoDisponivel", new object[] {
                        CodigoCofre,
                        IncluiInstalador,
                        Senha});
            return ((System.Data.DataTable)(results[0]));
        }
        
        public void recuperarNovaAtualizacaoDisponivelAsync(int CodigoCofre, bool IncluiInstalador, string Senha) {
            this.recuperarNovaAtualizacaoDisponivelAsync(CodigoCofre, IncluiInstalador, Senha, null);
        }
        
        public void recuperarNovaAtualizacaoDisponivelAsync(int CodigoCofre, bool IncluiInstalador, string Senha, object userState) {
            if ((this.recuperarNovaAtualizacaoDisponivelOperationCompleted == null)) {
                this.recuperarNovaAtualizacaoDisponivelOperationCompleted = new System.Threading.SendOrPostCallback(this.OnrecuperarNovaAtualizacaoDisponivelOperationCompleted);
            }
            this.InvokeAsync("recuperarNovaAtualizacaoDisponivel", new object[] {
                        CodigoCofre,
                        IncluiInstalador,
                        Senha}, this.recuperarNovaAtualizacaoDisponivelOperationCompleted, userState);
        }
        
        private void OnrecuperarNovaAtualizacaoDisponivelOperationCompleted(object arg) {
            if ((this.recuperarNovaAtualizacaoDisponivelCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.recuperarNovaAtualizacaoDisponivelCompleted(this, new recuperarNovaAtualizacaoDisponivelCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}
