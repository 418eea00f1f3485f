/*
 * Lets installer tools register the service to run as LocalSystem and start automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace RdaSessionManager
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// The installer tools create this class through RunInstaller; the account and start
        /// settings come from InitializeComponent.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
