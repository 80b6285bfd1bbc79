using System;
using System.Collections;
using System.IO;
using DotNetAgent.Util;
using PelveVik.Utils.ScriptUtils;
using PelveVik.Interface;

namespace PelveVik.Utils
{
    class PluginUtil
    {
        /// <summary>
        /// Runs the plugin /script and returns the output
        /// </summary>
        /// <param name="pluginPath"></param>Absolute path of the plugin
        /// <param name="argHash"></param>Arguments for the plugin
        /// <param name="timeout"></param> timeout for the plugin
        /// <returns>Script Output</returns>
        public static String RunPlugin(String pluginPath, Hashtable argHash, int timeout, bool register = false)
        {
            try
            {
                if (File.Exists(pluginPath)) // if File exists
                {
                    String extension = Path.GetExtension(pluginPath);
                    // The extension keeps its original case, and matching below is case-sensitive,
                    // so ".PY" finds no handler and yields null.
                    return RunPlugin(pluginPath, extension, argHash, timeout, register);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - PluginUtil RunPlugin " + e.ToString(), register);
            }
            return null;
        }

        /// <summary>
        /// Runs the plugin and returns the ouput  
        /// </summary>
        /// <param name="pluginPath"></param>Absolute path of the plugin
        /// <param name="extension"></param> whether plugin is .js/ .py / .pyw / .vbs/.bat/.dll/.ps1
        /// <param name="argHash"></param> arguments for the data
        /// <param name="timeout"></param> timeout in seconds
        /// <returns>sscript output</returns>
        private static String RunPlugin(string pluginPath, String extension, Hashtable argHash, int timeout, bool register = false)
        {

            // This call is outside the try because GetScriptObject catches and logs its own
            // errors.
            IPlugins scriptObject = GetScriptObject(extension);
            try
            {
                // The argument string is built for this extension. When Init returns false, the
                // plugin is not run and null is returned.
                if (scriptObject != null && scriptObject.Init(pluginPath, timeout, Util.CreateArgStr(argHash, extension)))
                {
                    // RunPlugin must come before Export, which returns the output of that run.
                    scriptObject.RunPlugin(register);
                    return scriptObject.Export();
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - PluginUtil RunPlugin.... " + e.ToString(), register);
            }

            return null;
        }




        /// <summary>
        /// Returns the class object for each plugin file extension types
        /// </summary>
        /// <param name="extension"></param> extension of the plugin types
        /// <returns> PluginType object</returns>
        static IPlugins GetScriptObject(String extension)
        {
            try
            {
                if (extension == ".bat")
                    return new S24x7BatchScript();

                else if (extension == ".ps1")
                    return new S24x7PowerShell();

                else if (extension == ".dll")
                    return new S24x7dllUtil();

                else if (extension == ".vbs" || extension == ".js")
                    return new S24x7CScript();

                else if (extension == ".py" || extension == ".pyw")
                    return new S24x7PythonScript();
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - PluginUtil GetScriptObject " + e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Gets the Data adapted as per the format
        /// </summary>
        /// <param name="dataObj"></param> Object read from the script output
        /// <returns>data Hash object after formatting</returns>
        public static Hashtable GetPluginData(Hashtable dataObj)
        {
            Hashtable retVal = new Hashtable();
            try
            {
                if (dataObj != null)
                {
                    if (dataObj["data"] != null) // check whether data has data object
                    {
                        // An exact type check: a "data" value of any other type gives an empty
                        // result, and the top-level keys are not used.
                        if (dataObj["data"].GetType() == typeof(Hashtable))
                        {
                            Hashtable dataHash = (dataObj["data"] as Hashtable);
                            foreach (object key in dataHash.Keys)
                            {
                                // Only double is rounded, to 2 places, for example 12.3456 becomes
                                // 12.35. Ints, floats and decimals pass through unchanged.
                                if (dataHash[key] != null && dataHash[key].GetType() == typeof(double))
                                {
                                    retVal.Add(key, Math.Round(Convert.ToDouble(dataHash[key]), 2));// round of to 2 decimal 
                                }
                                else
                                    retVal.Add(key, dataHash[key]);
                            }
                        }
                    }
                    else // if no data object
                    {
                        // Each key is cast to string, so a non-string key throws
                        // InvalidCastException, which is caught and logged.
                        foreach (string key in dataObj.Keys)
                        {
                            if (!(key.Equals("plugin_version") || key.Equals("heartbeat_required") || key.Equals("display_name") || key.Equals("units") ||
                                key.Equals("version") || key.Equals("heartbeat") || key.Equals("displayname") || key.Equals("msg") || key.Equals("status")))
                            {
                                if (dataObj[key] != null && dataObj[key].GetType() == typeof(double))
                                {
                                    retVal.Add(key, Math.Round(Convert.ToDouble(dataObj[key]), 2)); // round of to 2 decimal 
                                }
                                else
                                    retVal.Add(key, dataObj[key]);
                            }
                        }
                    }
                }
                else
                {
                    Global.log.PrintText("PluginUtil GetPluginData - empty data Obj");

                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - PluginUtil GetPluginData " + e.ToString());
            }
            return retVal;
        }

    }
}
