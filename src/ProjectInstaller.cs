/*
 * Registers the service with Windows when an installer tool runs this assembly: it runs under
 * LocalSystem, starts automatically, and has the same name the service sets in its own
 * InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace CloudDataRecoveryService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
            // The account is set after InitializeComponent, so LocalSystem applies, and the null
            // user name and password set there play no part.
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceInstaller1.ServiceName = "CloudDataRecoveryService";
            this.serviceInstaller1.DisplayName = "CloudDataRecoveryService";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceProcessInstaller1.AfterInstall += new InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
            this.serviceInstaller1.ServiceName = "CloudDataRecoveryService";
            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }
    }
}
