/*
 * Exposes the service's installers to installation tools, which find this class through
 * RunInstaller.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace AtualizadorServico
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            // Adds the LocalSystem process installer and the delayed-auto-start service installer.
            InitializeComponent();
        }
    }
}
