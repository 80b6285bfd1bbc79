/*
 * Windows service wrapper for plugin monitoring. OnStart builds a new PluginsMonitor and starts
 * it. OnStop stops that monitor, drops the reference and reports exit code 0 to the service
 * manager.
 */
using System.ServiceProcess;

namespace PelveVik
{
    public class EvsavoMonitoring : ServiceBase
    {
        private PluginsMonitor plugins;
        private System.ComponentModel.IContainer components;

        #region Windows Service Control Manager methods

        public EvsavoMonitoring()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {            
            // A new monitor is created on every start, so nothing from an earlier start is reused.
            plugins = new PluginsMonitor();
            plugins.StartMonitoring();
        }

        protected override void OnStop()
        {
            // Expects OnStart to have run, because the monitor field is set only there.
            plugins.StopMonitoring();
            plugins = null;
            this.ExitCode = 0;
        }


        #endregion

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
            components = new System.ComponentModel.Container();
            this.ServiceName = "PelveVik";
        }
    }
}
