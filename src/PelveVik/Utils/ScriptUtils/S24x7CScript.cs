/*
 * Runs a Windows Script Host plugin through cscript as a hidden child process and keeps the result
 * as text for Export. Init stores the script path, arguments and timeout and creates the Process.
 * RunPlugin builds the cscript command line, reads stdout and stderr concurrently, waits up to the
 * timeout and kills the process tree when the script runs over. Stderr text becomes an error
 * message, and an empty result becomes a timeout or no-output message.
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
    class S24x7CScript:IPlugins
    {
        private string output;
        private string pluginPath;
        private string argumentlist;
        private int scripttimeout;
        Process scriptProcess;

        public bool Init(string pluginFilePath, int timeout, string arguments = null, bool register = false)
        {

            try
            {
                output = string.Empty;
                scriptProcess = new Process();

                pluginPath = pluginFilePath;
                argumentlist = arguments;
                // The timeout arrives in seconds and is stored in milliseconds, so 60 becomes
                // 60000 for WaitForExit.
                scripttimeout = (timeout * 1000);
                if ((pluginPath != null && pluginPath != string.Empty) && scriptProcess != null)
                {
                    return true;
                }


            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - CScript Init " + e.ToString(), register);
            }
            return false;
        }

        public void RunPlugin(bool register = false)
        {
            try
            {
                bool isTimeOut = false;

                // The script is not started directly; cscript is the program, and the script path
                // goes into the arguments.
                scriptProcess.StartInfo.FileName = "cscript";
                scriptProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(pluginPath);

                if (!String.IsNullOrEmpty(argumentlist))
                {
                    // //Nologo keeps the host banner out of the captured output. The path is
                    // quoted so spaces survive and the arguments follow unquoted:
                    // C:\Plugins\disk.vbs with "-a 1" gives //Nologo "C:\Plugins\disk.vbs" -a 1.
                    scriptProcess.StartInfo.Arguments ="//Nologo" + " " + "\"" + pluginPath + "\" " + argumentlist ;
                }
                else
                {
                    scriptProcess.StartInfo.Arguments = "//Nologo" + " " + "\"" + pluginPath + "\"";
                }
                Global.log.PrintDebugText("CScript :: " + scriptProcess.StartInfo.Arguments + "   " + (scripttimeout), register);
                scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                scriptProcess.StartInfo.CreateNoWindow = true;
                scriptProcess.StartInfo.UseShellExecute = false;
                scriptProcess.StartInfo.RedirectStandardError = true;
                scriptProcess.StartInfo.RedirectStandardOutput = true;
                scriptProcess.Start();
                // Read both streams while the script runs, so that it never blocks on a full pipe
                Task<string> stdoutTask = scriptProcess.StandardOutput.ReadToEndAsync();
                Task<string> stderrTask = scriptProcess.StandardError.ReadToEndAsync();

                // After a timeout the tree is killed. Partial stdout is kept, and the flag only
                // picks the message when nothing was printed.
                if (!scriptProcess.WaitForExit(scripttimeout))
                {
                    Util.KillProcessTree(scriptProcess, true);
                    isTimeOut = true;

                }
                output = stdoutTask.Result;
                string error = stderrTask.Result;
                // Any stderr text replaces stdout with an "Execution Error" message serialized by
                // JSONFormatter.
                if (error.Length > 0)
                {
                    // While running the script got some error
                    Global.log.PrintText("CScript RunPlugin error for " + pluginPath + " is " + error, register);
                    Hashtable jsonobj = new Hashtable();
                    jsonobj.Add("msg", "Execution Error :: " + error);
                    output = JSONFormatter.Instance.ToJSON(jsonobj);
                }
                else if(output.Length == 0 && error.Length == 0)
                {
					// No Output or no error while running the plugin
                    if (isTimeOut)
                    {
                        Global.log.PrintText("CScript RunPlugin timeout for " + pluginPath, register);
						output = "{\"msg\":\"Timeout while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                    else
                    {
                        Global.log.PrintText("CScript RunPlugin no output or error for " + pluginPath, register);
						output = "{\"msg\":\"No output or error while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                    
                }
				else{
					
					Global.log.PrintDebugText("CScript RunPlugin output is ::" + output,false);
				}
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - CScript RunPlugin " + e.ToString(), register);
            }
            finally
            {
                // Runs on every outcome; after Close, this instance needs a new Init before it can
                // run again.
                Util.KillProcessTree(scriptProcess, true);
                scriptProcess.Close();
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
