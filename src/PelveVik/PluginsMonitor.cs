/*
 * Runs plugin work on a background thread that calls Global.Init, creates a DataCollection and
 * calls its RunPlugins. StopMonitoring frees that DataCollection's resources only once the thread
 * has created it.
 */
using System.Threading;
 
namespace PelveVik
{
    internal class PluginsMonitor
    {   
        private Global global;
        private DataCollection dataCollection;
        private Thread serviceThread;

        public PluginsMonitor() 
        {
            global = new Global();
        }
    
        internal void StartMonitoring()
        {
            serviceThread = new Thread(new ThreadStart(ServiceMethod));
            // A background thread does not keep the process alive.
            serviceThread.IsBackground = true;
            serviceThread.Start();
        }

        public void StopMonitoring()
        {
            if (dataCollection != null)
                dataCollection.FreeResources();
        }
        private void ServiceMethod()
        {
           
            global.Init();
            dataCollection = new DataCollection();
            dataCollection.RunPlugins();
        }
    }
}
