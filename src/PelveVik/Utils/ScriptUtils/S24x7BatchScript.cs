/*
 * Runs a batch file plugin as a hidden child process and keeps the result as text for Export. Init
 * stores the path, arguments and timeout and creates the Process, and RunPlugin must come after
 * it. RunPlugin starts the file directly, reads stdout and stderr concurrently, waits up to the
 * timeout and kills the process tree when the script runs over. Any stderr text replaces the
 * output with an error message, and an empty result becomes a timeout or no-output message.
 */
using System;
using System.Collections;
using PelveVik.Interface;
using System.Diagnostics;
using JSONAdaptor;
using System.IO;
using System.Threading.Tasks;

namespace PelveVik.Utils.ScriptUtils
{
    class S24x7BatchScript:IPlugins
    {
        private string output;
        private string pluginPath;
        private string argumentlist;
        private int scripttimeout;
        Process batProcess;


        public bool Init(string pluginFilePath, int timeout, string arguments = null, bool register = false)
        {

            try
            {
                output = string.Empty;
                batProcess = new Process();

                pluginPath = pluginFilePath;
                argumentlist = arguments;
                // The timeout arrives in seconds and is stored in milliseconds for WaitForExit, so
                // 30 becomes 30000.
                scripttimeout = (timeout * 1000);
                // Init succeeds only for a non-empty path; the file itself is first touched when
                // it is started.
                if ((pluginPath != null && pluginPath != string.Empty) && batProcess != null)
                {
                    return true;
                }


            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - BatchScript Init " + e.ToString(), register);
            }
            return false;
        }

        public void RunPlugin(bool register = false)
        {
            try
            {
                bool isTimeOut = false;

                batProcess.StartInfo.FileName = pluginPath;
                // Running in the script's own folder lets relative paths inside it resolve next to
                // the script.
                batProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(pluginPath);
                batProcess.StartInfo.CreateNoWindow = true;
                batProcess.StartInfo.UseShellExecute = false;
                batProcess.StartInfo.RedirectStandardError = true;
                batProcess.StartInfo.RedirectStandardOutput = true;
                if (!String.IsNullOrEmpty(argumentlist))
                {
                    batProcess.StartInfo.Arguments = argumentlist;
                }
                Global.log.PrintDebugText("BatchScript :: " + batProcess.StartInfo.Arguments + "   " + (scripttimeout), register);
                batProcess.Start();
                // Read both streams while the script runs, so that it never blocks on a full pipe
                Task<string> stdoutTask = batProcess.StandardOutput.ReadToEndAsync();
                Task<string> stderrTask = batProcess.StandardError.ReadToEndAsync();
                
                // On timeout the tree is killed and the flag is kept for choosing the message
                // below; any partial stdout is still used.
                if (!batProcess.WaitForExit(scripttimeout))
                {
                    Util.KillProcessTree(batProcess, true);
                    isTimeOut = true;
                }
                output = stdoutTask.Result;
                string error = stderrTask.Result;
                // Stderr wins: any error text discards stdout, even when the script also printed a
                // result.
                if (error.Length > 0)
                {
                    // While batch Execution got some error
                    Global.log.PrintText("BatchScript RunPlugin error for " + pluginPath + " is " + error, register);
                    Hashtable jsonobj = new Hashtable();
                    jsonobj.Add("msg", "Execution Error :: " + error);
                    output = JSONFormatter.Instance.ToJSON(jsonobj);

                }
                else if (output.Length == 0 && error.Length == 0)
                {
					// No Output or no Error while batch Execution
                    if (isTimeOut)
                    {
                        Global.log.PrintText("BatchScript RunPlugin timeout for " + pluginPath, register);
						output = "{\"msg\":\"Timeout while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                    else
                    {
                        Global.log.PrintText("BatchScript RunPlugin no output or error for " + pluginPath, register);
						output = "{\"msg\":\"No output or error while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                    
                }
				else{
					
					Global.log.PrintDebugText("BatchScript RunPlugin output is ::" + output,false);
				}
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - BatchScript RunPlugin " + e.ToString(), register);
            }
            finally
            {
                // Runs on every outcome, including a normal exit; after Close, this instance needs
                // a new Init before it can run again.
                Util.KillProcessTree(batProcess, true);
                batProcess.Close();
            }
        }

        public string Export()
        {
            // Returns "" instead of null.
            if(output == null) return string.Empty;
            return output;
        }
    }
}
