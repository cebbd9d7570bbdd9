using System.ComponentModel;
using System.ServiceProcess;

namespace AtualizadorServico
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        private ServiceProcessInstaller serviceProcessInstallerAtualizadorServico;
        private ServiceInstaller serviceInstallerAtualizadorServico;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstallerAtualizadorServico = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstallerAtualizadorServico = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstallerAtualizadorServico
            // 
            this.serviceProcessInstallerAtualizadorServico.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstallerAtualizadorServico.Password = null;
            this.serviceProcessInstallerAtualizadorServico.Username = null;
            // 
            // serviceInstallerAtualizadorServico
            // 
            this.serviceInstallerAtualizadorServico.DelayedAutoStart = true;
            this.serviceInstallerAtualizadorServico.Description = "Posto Fácil - Serviço auxiliar de atualização do Caixa e de seus serviços satéli" +
    "tes";
            this.serviceInstallerAtualizadorServico.DisplayName = "Posto Fácil - Serviço auxiliar de atualização do Caixa e de seus serviços satéli" +
    "tes";
            this.serviceInstallerAtualizadorServico.ServiceName = "PFAtualizadorServico";
            this.serviceInstallerAtualizadorServico.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstallerAtualizadorServico,
            this.serviceInstallerAtualizadorServico});

        }

        #endregion
    }
}
