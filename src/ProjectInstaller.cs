/*
 * Installs the executable as an automatically starting Windows service. It runs under the
 * LocalSystem account, and its ServiceName, IntegrateService, matches the name the service sets
 * for itself.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace IntegrateService
{
    partial class ProjectInstaller
    {
        private IContainer components = null;

        private ServiceInstaller serviceInstaller;
        private ServiceProcessInstaller serviceProcessInstaller1;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Username = null;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.AfterInstall += ServiceProcessInstaller_AfterInstall;
            this.serviceInstaller.Description = "Mivabex Integration tool";
            this.serviceInstaller.DisplayName = "Mivabex Integrate";
            this.serviceInstaller.ServiceName = "IntegrateService";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller.AfterInstall += ServiceInstaller_AfterInstall;
            this.Installers.AddRange(
            new System.Configuration.Install.Installer[] {
        this.serviceProcessInstaller1,
        this.serviceInstaller});

        }
    }
}
