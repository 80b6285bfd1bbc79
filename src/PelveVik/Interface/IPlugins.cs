/*
 * Contract for plugin runners: Init prepares one, RunPlugin executes it, and Export returns its
 * output.
 */
namespace PelveVik.Interface
{
    interface IPlugins
    {
        bool Init(string pluginFilePath,int timeout,string arguments = null,bool register = false);
        void RunPlugin(bool register = false);
        string Export();

    }
}
