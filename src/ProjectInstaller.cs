/*
 * Installs the program as the automatically started CMSWinService running as LocalSystem. After
 * the install is committed, it tries to start the service and then adds a Windows Firewall allow
 * rule for this executable through the HNetCfg COM objects. After uninstall, it removes that rule
 * by name. Each of these handler steps swallows its own exceptions, so a failure there leaves the
 * installation in place.
 */
using NetFwTypeLib;
using System;

using System.Configuration.Install;
using System.ServiceProcess;



namespace CMSWinService
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

        System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            this.InitializeComponent();
            // Committed fires only after the whole install succeeds, so the service is registered
            // by the time the handler starts it.
            this.Committed += new InstallEventHandler(ProjectInstaller_Committed);
            this.AfterUninstall += new InstallEventHandler(ProjectInstaller_AfterUninstall);
        }

        void ProjectInstaller_AfterUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                INetFwPolicy2 _netFwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

                // Removes the rule by the name given in ProjectInstaller_Committed, so the two
                // names must stay the same.
                _netFwPolicy2.Rules.Remove("CMSWinService");
            }
            catch (Exception) { }
        }

        void ProjectInstaller_Committed(object sender, InstallEventArgs e)
        {
            try
            {

                // The name must match the ServiceName set in InitializeComponent; a start failure
                // is ignored and the firewall step still runs.
                using (ServiceController sc = new ServiceController("CMSWinService"))
                {
                    if (sc != null)
                    {
                        sc.Start();
                    }
                }
            }
            catch (Exception) { }

            try
            {
                INetFwRule firewallRule = (INetFwRule)Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FWRule"));
                firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                firewallRule.Description = "Allow CMS Windows Service";
                // The rule is bound to this assembly's file path and to all interface types rather
                // than to ports.
                firewallRule.ApplicationName = System.Reflection.Assembly.GetExecutingAssembly().Location;
                firewallRule.Enabled = true;
                firewallRule.InterfaceTypes = "All";
                firewallRule.Name = "CMSWinService";

                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                firewallPolicy.Rules.Add(firewallRule);
            }
            catch (Exception) {  }

           
            
        }
        /// <summary> 
        /// 清除任何使用過的資源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 元件設計工具產生的程式碼

        /// <summary> 
        /// 此為設計工具支援所必須的方法 - 請勿使用程式碼編輯器修改
        /// 這個方法的內容。
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "CMS Windows Service";
            this.serviceInstaller1.DisplayName = "CMS Windows Service";
            this.serviceInstaller1.ServiceName = "CMSWinService";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }

        #endregion


    }
}
