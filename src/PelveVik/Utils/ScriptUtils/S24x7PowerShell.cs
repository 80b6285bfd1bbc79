/*
 * Runs a PowerShell script file in a hidden child process with a time limit and keeps what it
 * printed for Export. Init stores the path, argument string and timeout, and creates a fresh
 * Process, so it must run before RunPlugin. RunPlugin reads stdout and stderr, then turns any
 * error text, timeout or empty result into a JSON message with a msg key. In every case the
 * process tree is killed and closed in finally, so each run needs a new Init.
 */
using System.Diagnostics;
using System;
using PelveVik.Interface;
using System.Management;
using System.Collections;
using System.IO;
using System.Threading.Tasks;

namespace PelveVik.Utils.ScriptUtils
{
    class S24x7PowerShell : IPlugins
    {
        /// <summary>
        /// Result text: Init resets it to empty and RunPlugin overwrites it.
        /// </summary>
        String output;
        String pluginPath;
        String argumentlist;
        int scripttimeout;
        Process scriptProcess;  

        /// <summary>
        /// Sets the class variables
        /// </summary>
        /// <param name="pluginFilePath"></param> plugin absolute path
        /// <param name="timeout"></param>timeout for plugin run
        /// <param name="arguments"></param> argument list
        /// <returns></returns> true or false
        //initializes the process variable
        public bool Init(String pluginFilePath, int timeout, String arguments = null, bool register = false)
        {
            try
            {
                output = string.Empty;
                scriptProcess = new Process();
                pluginPath = pluginFilePath;
                argumentlist = arguments;
                // WaitForExit takes milliseconds, so a timeout of 30 seconds becomes 30000.
                scripttimeout = timeout * 1000;

                // Succeeds only for a non-null, non-empty path; whether the file exists is not
                // checked here.
                if (pluginPath != null && pluginPath != string.Empty && scriptProcess != null)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - PowerShell Init " + e.ToString(), register);
            }
            return false;
        }

        /// <summary>
        /// Runs the plugin script 
        /// </summary>
        public void RunPlugin(bool register = false)
        {
            try
            {
                bool istimeout = false;
                scriptProcess.StartInfo.FileName = "Powershell.exe";
                scriptProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(pluginPath);

                // Doubling single quotes keeps the path inside a PowerShell single-quoted literal,
                // so C:\it's\a.ps1 becomes C:\it''s\a.ps1; the & operator then runs it, and the
                // arguments follow unquoted.
                string escapedPath = pluginPath.Replace("'", "''");
                if (!string.IsNullOrEmpty(argumentlist))
                {
                    scriptProcess.StartInfo.Arguments = "\"&'" + escapedPath + "'\" " + argumentlist;
                }
                else
                {
                    scriptProcess.StartInfo.Arguments = "\"&'" + escapedPath + "'\" ";
                }

                Global.log.PrintDebugText("Powershell :: " + scriptProcess.StartInfo.Arguments + "   " + scripttimeout, register);
                
                scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                scriptProcess.StartInfo.CreateNoWindow = true;
                // Redirecting the streams requires UseShellExecute to be false.
                scriptProcess.StartInfo.UseShellExecute = false;
                scriptProcess.StartInfo.RedirectStandardError = true;
                scriptProcess.StartInfo.RedirectStandardOutput = true;

                scriptProcess.Start();

                //Read the Script output and std error .
                Task<string> stdoutTask = scriptProcess.StandardOutput.ReadToEndAsync();
                // Both streams are read asynchronously before waiting, so a full pipe buffer
                // cannot stall the child while WaitForExit blocks.
                Task<string> stderrTask = scriptProcess.StandardError.ReadToEndAsync();
                try
                {
                    // Throws InvalidOperationException if the script has already exited, which is
                    // ignored.
                    scriptProcess.PriorityClass = ProcessPriorityClass.High;
                }
                catch (InvalidOperationException)
                {
                    // the script has already ended
                }

                if (!scriptProcess.WaitForExit(scripttimeout))
                {
                    // Killing the tree ends the redirected streams, so the Result reads below can
                    // finish.
                    Util.KillProcessTree(scriptProcess, true);
                    istimeout = true;
                }

                output = stdoutTask.Result;
                string stderr = stderrTask.Result;

                // Any stderr text wins even if stdout also had text; stdout is dropped and the
                // error goes under msg.
                if (stderr.Length > 0)
                {
                    Global.log.PrintText("Powershell RunPlugin error for " + pluginPath + " is " + stderr, register);
                    Hashtable errHash = new Hashtable();
                    errHash.Add("msg", "Execution Error :: " + stderr);
                    output = JSONAdaptor.JSONFormatter.Instance.ToJSON(errHash);
                }
                else if (output.Length == 0 && stderr.Length == 0)
                {
                    // The timeout flag only matters when both streams are empty; a timed-out
                    // script with partial output passes that output through.
                    if (istimeout)
                    {
                        Global.log.PrintText("Powershell RunPlugin timeout for " + pluginPath, register);
                        output = "{\"msg\":\"Timeout while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                    else
                    {
                        Global.log.PrintText("Powershell RunPlugin no output or error for " + pluginPath, register);
                        output = "{\"msg\":\"No output or error while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                }
                else
                {
                    Global.log.PrintDebugText("Powershell RunPlugin output is ::" + output, register);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - Powershell RunPlugin " + e.ToString(), register);
            }
            finally
            {
                // Runs on every path, including after exceptions, so no child outlives the run;
                // Close then releases the process handle.
                Util.KillProcessTree(scriptProcess, true);
                scriptProcess.Close();
            }
        }

        /// <summary>
        /// Output of the plugin
        /// </summary>
        /// <returns></returns>
        public String Export()
        {
            // Callers get an empty string rather than null.
            if (output == null)
                return string.Empty;

            return output;
        }


    }
}
