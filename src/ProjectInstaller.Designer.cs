namespace SyncAD
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.SyncADProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.SyncADInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // SyncADProcessInstaller1
            // 
            this.SyncADProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.SyncADProcessInstaller1.Password = null;
            this.SyncADProcessInstaller1.Username = null;
            // 
            // SyncADInstaller1
            // 
            this.SyncADInstaller1.Description = "Active Directory Integration Module for PrileVan";
            this.SyncADInstaller1.DisplayName = "PrileVan SyncAD Integration";
            this.SyncADInstaller1.ServiceName = "PrileVan SyncAD Integration";
            this.SyncADInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.SyncADInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.SyncADInstaller1_AfterInstall);
            this.SyncADInstaller1.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.SyncADInstaller1_AfterUninstall);
            this.SyncADInstaller1.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.SyncADInstaller1_BeforeUninstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.SyncADProcessInstaller1,
            this.SyncADInstaller1});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller SyncADProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller SyncADInstaller1;
    }
}
