/*
 * Install tooling picks up this class through RunInstaller. It adds a process installer and a
 * service installer that register the service, its account and its descriptive text.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace MivoVel.Service
{
    [System.ComponentModel.RunInstaller(true)]
    public class DADMServiceInstall : Installer
    {
        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller DADMProcessInstaller;
        private ServiceInstaller DADMInstaller;

        public DADMServiceInstall()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
       
        /// <summary>
        /// The service name set here matches the one DADMService sets on itself.
        /// </summary>
        private void InitializeComponent()
        {
            this.DADMProcessInstaller = new ServiceProcessInstaller();
            this.DADMInstaller = new ServiceInstaller();
            // 
            // DADMProcessInstaller

            this.DADMProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.DADMProcessInstaller.Password = null;
            this.DADMProcessInstaller.Username = null;
            // 
            // DADMInstaller
            // 
            this.DADMInstaller.Description = "Download management system for Dragon Age: Origins content and updates";
            this.DADMInstaller.DisplayName = "Dragon Age: Origins Updater";
            this.DADMInstaller.ServiceName = "MivoVelSvc";
            // 
            // DADMServiceInstall
            // 
            this.Installers.AddRange(new Installer[] {
            this.DADMProcessInstaller,
            this.DADMInstaller});
        }
    }
}
