/*
 * Runs the update work as a Windows service. The constructor hooks logging for unhandled
 * exceptions and sets test mode on Operacoes. OnStart logs the product version and mode, then runs
 * Operacoes.Iniciar on a new thread. OnStop sets Operacoes.Encerrando and closes the log. In an
 * interactive session the constructor calls OnStart itself, so the work starts without the service
 * controller.
 */
using Beltaro.PostoFacil.Servicos;
using System;
using System.ServiceProcess;

namespace Beltaro.PostoFacil.AtualizadorServico {
    public class Servico : ServiceBase {
        #region VARIÁVEIS

        private System.ComponentModel.IContainer components = null;
        private System.Threading.Thread threadPrincipal;
        #endregion
        #region CONSTRUTORES
        public Servico() {
            InitializeComponent();
            // Subscribed before the interactive OnStart call below, so exceptions that reach the
            // top of the worker thread are logged as well.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            // Set before any OnStart call, so the start log line reports the mode.
            Operacoes.ModoTeste = true;
            if (Environment.UserInteractive)
                OnStart(null);
        }
        #endregion
        #region MÉTODOS

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // Throw objects that are not Exception instances get a generic message instead of
            // details.
            if (e != null && e.ExceptionObject != null && e.ExceptionObject is Exception)
                Operacoes.GerarLog("Erro não tratado: " + Comum.GetExceptionDetails(e.ExceptionObject as Exception) + "\r\nStackTrace: " + (((Exception)e.ExceptionObject).StackTrace ?? "NULO"));
            else
                Operacoes.GerarLog("Erro não tratado desconhecido");
        }
        protected override void OnStart(string[] args) {
            string versao;

            try {
                versao = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
            catch(Exception ex) {
                Operacoes.GerarLog("Erro na leitura do número da versão do próprio serviço: " + Comum.GetExceptionDetails(ex));
                // Falling back here means a failed version read never stops the service from
                // starting.
                versao = "Desconhecida";
            }

            Operacoes.GerarLog("Iniciando serviço - modo " + (Operacoes.ModoTeste ? "teste" : "produção") + " - Versão " + versao);
            threadPrincipal = new System.Threading.Thread(Operacoes.Iniciar);
            threadPrincipal.Start();
        }
        protected override void OnStop() {
            // Only sets the flag and returns; the worker thread is not joined here.
            Operacoes.Encerrando = true;
            Operacoes.GerarLog("Encerrando serviço");
            // Called after the stop message, so that message is logged before the log is closed.
            Operacoes.FecharLog();
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
        #region CÓDIGO GERADO PELO DESIGNER

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
        #endregion
    }
}
