/*
 * Registers the ReplicadorCF Windows service with the install tooling. The process installer sets
 * the LocalSystem account, and the service installer sets the name, display text and automatic
 * start. Both are added to Installers so they run together during install and uninstall.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace RenlaZa.Replicador
{
  [RunInstaller(true)]
  public class ProjectInstaller : System.Configuration.Install.Installer
  {
    private ServiceProcessInstaller serviceProcessInstallerReplicadorCF;
    /// <summary>
    /// The ServiceName given to this installer must match the name Replicacao sets and the name
    /// StopService looks up, or the installed service won't match the running one.
    /// </summary>
    private ServiceInstaller serviceInstallerReplicadorCF;
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    public ProjectInstaller()
    {
      // This call is required by the Designer.
      InitializeComponent();
    }

    private void serviceInstallerReplicadorCF_AfterInstall( object sender, InstallEventArgs e )
    {

    }

    private void serviceProcessInstallerReplicadorCF_AfterInstall( object sender, InstallEventArgs e )
    {

    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( disposing && components != null )
      {
        components.Dispose();
      }
      base.Dispose( disposing );
    }

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.serviceProcessInstallerReplicadorCF = new ServiceProcessInstaller();
      this.serviceInstallerReplicadorCF = new ServiceInstaller();
      // 
      // serviceProcessInstallerReplicadorCF
      // 
      this.serviceProcessInstallerReplicadorCF.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
      this.serviceProcessInstallerReplicadorCF.Password = null;
      this.serviceProcessInstallerReplicadorCF.Username = null;
      this.serviceProcessInstallerReplicadorCF.AfterInstall += new System.Configuration.Install.InstallEventHandler( this.serviceProcessInstallerReplicadorCF_AfterInstall );
      // 
      // serviceInstallerReplicadorCF
      // 
      this.serviceInstallerReplicadorCF.Description = "Serviço de replicação de dados do Módulo PDV para o Módulo Retaguarda";
      this.serviceInstallerReplicadorCF.DisplayName = "Replicador do Módulo PDV";
      this.serviceInstallerReplicadorCF.ServiceName = "ReplicadorCF";
      this.serviceInstallerReplicadorCF.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
      this.serviceInstallerReplicadorCF.AfterInstall += new System.Configuration.Install.InstallEventHandler( this.serviceInstallerReplicadorCF_AfterInstall );
      // 
      // ProjectInstaller
      // 
      this.Installers.AddRange( new System.Configuration.Install.Installer[] { this.serviceProcessInstallerReplicadorCF, this.serviceInstallerReplicadorCF } );

    }

    #endregion
  }
}
