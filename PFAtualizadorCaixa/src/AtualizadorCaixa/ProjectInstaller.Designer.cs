namespace AtualizadorCaixa
{
  partial class ProjectInstaller
  {
    /// <summary>
    /// Variável de designer necessária.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Limpar os recursos que estão sendo usados.
    /// </summary>
    /// <param name="disposing">true se for necessário descartar os recursos gerenciados; caso contrário, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Código gerado pelo Designer de Componentes

    /// <summary>
    /// Método necessário para suporte ao Designer - não modifique 
    /// o conteúdo deste método com o editor de código.
    /// </summary>
    private void InitializeComponent()
    {
            this.serviceProcessInstallerAtualizadorCaixa = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstallerAtualizadorCaixa = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstallerAtualizadorCaixa
            // 
            this.serviceProcessInstallerAtualizadorCaixa.Password = null;
            this.serviceProcessInstallerAtualizadorCaixa.Username = null;
            // 
            // serviceInstallerAtualizadorCaixa
            // 
            this.serviceInstallerAtualizadorCaixa.DelayedAutoStart = true;
            this.serviceInstallerAtualizadorCaixa.Description = "Posto Fácil - Serviço principal de atualização do Caixa e de seus serviços satélites";
            this.serviceInstallerAtualizadorCaixa.DisplayName = "Posto Fácil - Serviço principal de atualização do Caixa e de seus serviços satélite" +
    "s";
            this.serviceInstallerAtualizadorCaixa.ServiceName = "PFAtualizadorCaixa";
            this.serviceInstallerAtualizadorCaixa.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstallerAtualizadorCaixa,
            this.serviceInstallerAtualizadorCaixa});

    }

    #endregion

    private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstallerAtualizadorCaixa;
    private System.ServiceProcess.ServiceInstaller serviceInstallerAtualizadorCaixa;
  }
}
