/*
 * Registers the PFAtualizadorCaixa Windows service for installation, configured in
 * InitializeComponent for delayed automatic start.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace AtualizadorCaixa
{
  [System.ComponentModel.RunInstallerAttribute(true)]
  public partial class ProjectInstaller : System.Configuration.Install.Installer
  {
    public ProjectInstaller()
    {
      this.InitializeComponent();
    }
  }
}
