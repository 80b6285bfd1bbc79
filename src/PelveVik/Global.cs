/*
 * Holds process-wide settings and shared plugin state in static fields, so the service and the
 * script runners read the same values. Init fills them: it reads the agent registry key and
 * install directory, derives the plugin, data, register and log paths from that directory, and
 * picks the plugin binary folder for the process bitness. It then sets debug logging from the
 * agent log level and starts the log. Init must run before any runner, since the runners log
 * through Global.log and the Python runner falls back to Global.pythonPath.
 */
using System;
using System.Collections.Generic;
using PelveVik.Utils;
using System.Collections;
using PelveVik.Utils.ScriptUtils;

namespace PelveVik
{
    class Global
    {
		#region Class Variables
        internal static bool isdebug = false;
        internal static string regKeyName;
        internal static string agentInstallDir;
        internal static string logFileDirectory;
        internal static string logFilePath;
		internal static string binPluginDir;
        internal static string reglogFilePath;
        internal static string pythonPath;
        internal static string pluginfileDir;
        internal static string pluginRegDir;
        internal static string pluginRegPath;
        internal static string pluginDataDir;
        internal static string pluginDetailsPath;
        internal static string pluginfilepath;
		internal static string pluginInfoPath;
        internal static string monAgentKey;
        internal static string monAgentKeyPath;
        /// <summary>
        /// Seconds between plugin data collections, kept as text; Init falls back to "300" when the
        /// registry value is missing or empty.
        /// </summary>
        internal static string pollInterval;
        internal static string disablePlugin;
		internal static int maxplugins;
		internal static int scripttimeout;
        internal static int dlltimeout;
        internal static int maxthreads;
        internal static Log log;
        internal static Dictionary<string,int> pluginFiles;  // Hold plugin paths and LCM
        internal static Hashtable pluginDetails; // Hold plugin paths and details given by script
        internal static ArrayList pluginReg; // Hold List of registed plugins
        internal static ArrayList logList; // Ref for PluginLog, log threads details
        internal static DateTime pluginDirLastChange;      
        internal static Hashtable pluginConfig;
        internal static string seckey;
        internal static Scheduler pluginScheduler;
        internal void Init()
        {
            
            regKeyName = RegistryUtil.GetRegKey();
            agentInstallDir = RegistryUtil.ReadReg(regKeyName, "AgentInstallDir");
            pluginConfig = new Hashtable();

            // The binary folder follows the process bitness; a 64-bit process gets
            // "...Monitoring\bin\Pluginbin\x64\".
            if (DotNetAgent.Util.ProcessUtility.Is64BitProcess) 
            { 
                // Code runs as 64-bit
                binPluginDir =  agentInstallDir + "Monitoring\\bin\\Pluginbin\\x64\\";
            } 
            else 
            { 
                // Code runs as 32-bit
                binPluginDir =  agentInstallDir + "Monitoring\\bin\\Pluginbin\\x86\\";
            }

            // Everything below depends on the install directory; when the registry has none, Init
            // does not set these paths, the log or the poll interval.
            if (agentInstallDir != null)
            {
                monAgentKeyPath = regKeyName + "\\Monitoring";
                // Starts at DateTime.MinValue, which is earlier than any real file time.
                pluginDirLastChange = DateTime.MinValue;
                monAgentKey = RegistryUtil.ReadReg(monAgentKeyPath, "MonitoringAgentKey");
                // Paths are built by plain concatenation, so the install directory is expected to
                // end with a backslash: "C:\Agent\" gives
                // "C:\Agent\monitoring\logs\Details\PluginLog.log".
                logFileDirectory = agentInstallDir + "monitoring\\logs\\Details\\";
                logFilePath = logFileDirectory + "PluginLog.log";
                reglogFilePath = logFileDirectory + "PluginRegisterLog.log";
                pluginfileDir = agentInstallDir + "monitoring\\Plugins\\";
                pluginDataDir = agentInstallDir + "monitoring\\bin\\PluginData\\";
                pluginRegDir = agentInstallDir + "monitoring\\bin\\PluginRegister\\";
                pluginRegPath = pluginRegDir + "PluginRegister.txt";
                pluginDetailsPath = agentInstallDir + "monitoring\\Plugins\\PluginDetails\\PluginDetails.txt";
				pluginInfoPath = agentInstallDir + "monitoring\\bin\\Pluginbin\\info.config";
                pluginfilepath = agentInstallDir + "monitoring\\bin\\Pluginbin\\Plugins";
                string logLevel = RegistryUtil.ReadReg(regKeyName, "AgentLogLevel");

                int level;
                // A missing or non-numeric AgentLogLevel fails TryParse and turns debug logging
                // off; any number at or above Constants.debuglevel turns it on.
                if (int.TryParse(logLevel, out level) && level >= Constants.debuglevel)
                {
                    isdebug = true;
                }
                else
                {
                    isdebug = false;
                }

                // Global.log is first assigned here, so a log call made before this point would
                // find it null.
                log = new Log();
                log.PrintHeader(" PLUGIN LOGGING STARTED ", false);
                log.PrintHeader(" PLUGIN REGISTER LOGGING STARTED ",true);
                log.PrintText("RegKeyName is " + regKeyName, false);
                seckey = string.Empty;
                pollInterval = RegistryUtil.ReadReg(monAgentKeyPath, "PluginDCInterval");
                if (string.IsNullOrEmpty(pollInterval))
                {
                    pollInterval = "300";
                    log.PrintText("Init :: PollValue is null..... "+"Hence Default Value is Assigned ", false);
                }
                log.PrintText("Poll Interval of agent ..... "+pollInterval+"sec", false);

                // The value is stored as returned; the Python runner treats an empty value and the
                // value "path" specially.
                pythonPath = Util.GetPythonPath();
            }

        }

		#endregion       
    }
}
