/*
 * Runs a Python plugin script with python.exe as a hidden child process and keeps the result as
 * text for Export. RunPlugin first picks the interpreter folder: a Windows-style shebang on the
 * script's first line wins. Otherwise it uses the shared Global.pythonPath, looked up again
 * through Util.GetPythonPath when that is empty. The value "path" starts a bare python.exe, and
 * "temp" marks a failed lookup that still tries a bare python.exe before being cleared. Output
 * handling matches the other runners: concurrent stream reads, a process tree kill on timeout, and
 * stderr or empty output turned into JSON messages.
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
    class S24x7PythonScript:IPlugins
    {
        private string output;
        private string pluginPath;
        private string argumentlist;
        private int scripttimeout;
        Process pythonProcess;

        public bool Init(string pluginFilePath, int timeout, string arguments = null, bool register = false)
        {
           
            try
            {
                output           = string.Empty;
                pythonProcess    = new Process();

                pluginPath       = pluginFilePath;
                argumentlist     = arguments;
                // Seconds become milliseconds, so 45 becomes 45000.
                scripttimeout    = (timeout*1000);
                if ((pluginPath != null && pluginPath !=string.Empty) && pythonProcess != null)
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - PythonScript Init " + e.ToString(), register);
            }
            return false;
        }

        public void RunPlugin(bool register = false)
        {
            string pythonPath = string.Empty;
            try
            {
                bool isTimeOut = false;
                bool pathFromShebang = false;
                // Only the first line is checked for a shebang; an empty file makes the index
                // throw, and the catch below logs it.
                string shebang = File.ReadAllLines(pluginPath)[0];
                if (shebang.Length > 1)
                {
                    if (shebang[0].Equals('#') && shebang[1].Equals('!'))
                    {
                        // the folder of the interpreter, or the interpreter itself (#!C:\Python39\python.exe)
                        string interpreter = shebang.Substring(2).Trim();
                        // Unix-style interpreters such as "/usr/bin/env python" start with "/" and
                        // are ignored, so the shared path is used instead.
                        if (interpreter.Length > 0 && !interpreter.StartsWith("/"))
                        {
                            // Both forms end as a folder with a trailing backslash:
                            // "C:\Python39\python.exe" loses the file name, and "C:\Python39"
                            // gains the separator.
                            pythonPath = interpreter.EndsWith("python.exe", StringComparison.OrdinalIgnoreCase) ? interpreter.Remove(interpreter.Length - "python.exe".Length) : interpreter + ("\\");
                            pathFromShebang = true;
                        }
                    }
                }

                if (!pathFromShebang)
                {
                    if (!String.IsNullOrEmpty(Global.pythonPath))
                    {
                        // "path" leaves the folder empty, so a bare python.exe is started.
                        if(Global.pythonPath != "path")
                        {
                            pythonPath = Global.pythonPath+ ("\\");
                        }
                        else
                        {
                            pythonPath = string.Empty;
                        }
                    }
                    else
                    {
                        pythonPath = string.Empty;
                        // The lookup is retried on each run while the shared value is empty; an
                        // empty result is recorded as "temp" so this run still tries a bare
                        // python.exe.
                        Global.pythonPath = Util.GetPythonPath();
                        if(string.IsNullOrEmpty(Global.pythonPath))
                        {
                            Global.pythonPath = "temp";
                        }	
                        else if (Global.pythonPath != "path")
                        {
                            pythonPath = Global.pythonPath + ("\\");
                        }
                    }
                }

				// Starts the interpreter when a folder was found or the shared value is "path" or
				// "temp"; in the last two cases the folder is empty.
				if (!String.IsNullOrEmpty(pythonPath) || Global.pythonPath == "path" || Global.pythonPath == "temp")
				{
					pythonPath = pythonPath.TrimEnd();					
					pythonProcess.StartInfo.FileName = pythonPath + "python.exe";

					if (!String.IsNullOrEmpty(argumentlist))
					{
						// The script path is quoted and the arguments follow unquoted, giving for
						// example "C:\Plugins\cpu.py" -v.
						pythonProcess.StartInfo.Arguments = "\"" + pluginPath + "\"" + " " + argumentlist;
					}
					else
					{
						pythonProcess.StartInfo.Arguments = "\"" + pluginPath + "\"";
					}

					Global.log.PrintDebugText("PythonScript :: " + pythonProcess.StartInfo.Arguments + "   " + (scripttimeout), register);
					pythonProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					pythonProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(pluginPath);
					pythonProcess.StartInfo.CreateNoWindow = true;
					pythonProcess.StartInfo.UseShellExecute = false;
					pythonProcess.StartInfo.RedirectStandardError = true;
					pythonProcess.StartInfo.RedirectStandardOutput = true;
					pythonProcess.Start();
					// Read both streams while the script runs, so that it never blocks on a full pipe
					Task<string> stdoutTask = pythonProcess.StandardOutput.ReadToEndAsync();
					Task<string> stderrTask = pythonProcess.StandardError.ReadToEndAsync();
					
					// After a timeout the tree is killed; partial stdout is kept, and the flag
					// only picks the message when nothing was printed.
					if (!pythonProcess.WaitForExit(scripttimeout))
					{
						Util.KillProcessTree(pythonProcess, true);				
						isTimeOut = true;
					}
					output = stdoutTask.Result;
					string error = stderrTask.Result;

					// Any stderr text, warnings included, replaces stdout with an "Execution
					// Error" message.
					if (error.Length > 0)
					{
						// Error Occur while PythonScript Execution
						Global.log.PrintText("PythonScript RunPlugin error for " + pluginPath + " is " + error, register);
						Hashtable jsonobj = new Hashtable();
						jsonobj.Add("msg", "Execution Error :: " + error);
						output   = JSONFormatter.Instance.ToJSON(jsonobj);
					}
					else if(output.Length == 0 && error.Length == 0)
					{
						// No Output or no error while running the plugin
						if (isTimeOut)
						{
							Global.log.PrintText("PythonScript RunPlugin timeout for " + pluginPath, register);
							output = "{\"msg\":\"Timeout while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
						}
						else
						{
							Global.log.PrintText("PythonScript RunPlugin no output or error for " + pluginPath, register);
							output = "{\"msg\":\"No output or error while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
						}
						
					}
					else{
						
						Global.log.PrintDebugText("PythonScript RunPlugin output is ::" + output,false);
					}
				
					// Clearing "temp" makes the next run look the interpreter path up again.
					if(Global.pythonPath == "temp"){
						Global.pythonPath   = string.Empty;
					}
				}
				else
				{
					Global.log.PrintText("PythonScript RunPlugin no python installed for " + pluginPath, register);
					output = "{\"msg\":\"Python not installed in your system\"}";
					
				}
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - PythonScript RunPlugin :: " + e.Message, register);
                // A failure whose message contains "cannot find" is reported with the interpreter
                // folder that was tried; other failures leave output unchanged.
                if (e.Message.Contains("cannot find"))
                {
                    output = "{\"msg\":\"unable to find Python path :: " + pythonPath + "\"}";
                }
            }
            finally
            {
                // Runs on every outcome; after Close, this instance needs a new Init before it can
                // run again.
                Util.KillProcessTree(pythonProcess, true);
                pythonProcess.Close();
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
