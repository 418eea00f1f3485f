namespace RdaSessionManager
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.RdaSessionManagerProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.RdaSessionManagerInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // RdaSessionManagerProcessInstaller
            // 
            this.RdaSessionManagerProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.RdaSessionManagerProcessInstaller.Password = null;
            this.RdaSessionManagerProcessInstaller.Username = null;
            // 
            // RdaSessionManagerInstaller
            // 
            this.RdaSessionManagerInstaller.ServiceName = "RdaSessionManager";
            this.RdaSessionManagerInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.RdaSessionManagerProcessInstaller,
            this.RdaSessionManagerInstaller});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller RdaSessionManagerProcessInstaller;
        private System.ServiceProcess.ServiceInstaller RdaSessionManagerInstaller;
    }
}
