/*
 * Runs a .NET assembly plug-in and keeps its result as JSON text. Init stores the path, the
 * optional argument list and the timeout, and must come before RunPlugin. RunPlugin loads the
 * assembly and builds the first usable public type. It reads that type's version, display name,
 * heartbeat, units and collected data through reflection, then serializes them with JSONFormatter
 * into the output field. Export returns that text, or an empty string when nothing was produced.
 */
using System;
using System.Collections;
using System.IO;
using JSONAdaptor;
using System.Collections.Generic;

namespace PelveVik.Utils
{
    class S24x7dllUtil : PelveVik.Interface.IPlugins
    {

        /// <summary>
        /// JSON result of the last RunPlugin; Init resets it to an empty string.
        /// </summary>
        private string output;
        private string pluginPath;
        private string argumentlist;
        private int scripttimeout;

        public bool Init(string pluginFilePath, int timeout, string arguments = null, bool register = false)
        {
            try
            {
                output = string.Empty;
                pluginPath = pluginFilePath;
                argumentlist = arguments;
                // The timeout arrives in seconds and is kept in milliseconds, so 20 becomes 20000.
                scripttimeout = (timeout * 1000);
                // Success depends only on a non-empty path; the file itself is first touched in
                // RunPlugin.
                if (!string.IsNullOrEmpty(pluginPath))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - Dll Init " + e.ToString(), register);
            }
            return false;
        }

        public void RunPlugin(bool register = false)
        {
            string name = null;
            string version = null;
            string heartbeat = null;
            Dictionary<string,object> units = null;

            // LoadFile needs a full path and throws if the file is not a loadable assembly; that
            // exception is not caught in this method and reaches the caller.
            System.Reflection.Assembly assem = System.Reflection.Assembly.LoadFile(pluginPath);
            Global.log.PrintText("PluginUtil RunPlugin for " + Path.GetFileName(pluginPath), register);

            object classobject = null;
            // Each exported type is tried in turn until one yields a version. A failure inside one
            // type is logged by the catch at the end of the loop body, and the next type is then
            // tried.
            foreach (Type datatype in assem.GetExportedTypes())
            {

                try
                {

                    // Skip static classes
                    if (datatype.IsAbstract && datatype.IsSealed)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(argumentlist))
                    {
                        // The last character of the argument list is dropped and the rest is
                        // wrapped in braces to parse as a JSON object. A list such as
                        // "drive":"C","limit":"90", with a trailing comma becomes
                        // {"drive":"C","limit":"90"}. If it does not parse, oargTable is null and
                        // reading its key count throws into the type's catch.
                        Hashtable oargTable = (JSONFormatter.Instance.ToObject("{" + argumentlist.Remove(argumentlist.Length - 1) + "}")) as Hashtable;
                        ArrayList arglist = new ArrayList();
                        System.Reflection.ConstructorInfo[] constructors = datatype.GetConstructors();
                        // The first public constructor whose parameter count equals the key count
                        // is used. Values are taken by parameter name, so the order of the
                        // settings does not matter, and a name missing from the table supplies
                        // null.
                        foreach (System.Reflection.ConstructorInfo constructor in constructors)
                        {
                            System.Reflection.ParameterInfo[] paramArr = constructor.GetParameters();
                            if (paramArr.Length == (oargTable.Keys).Count)
                            {
                                foreach (System.Reflection.ParameterInfo parinfo in paramArr)
                                {
                                    arglist.Add(oargTable[parinfo.Name]);
                                }
                                break;
                            }
                        }
                        // When no constructor matched, arglist stays empty and the parameterless
                        // constructor is requested instead.
                        classobject = Activator.CreateInstance(datatype, arglist.ToArray());
                    }
                    else
                    {
                        classobject = Activator.CreateInstance(datatype);
                    }

                    try
                    {
                        // InvokeMember with InvokeMethod calls a property getter as a method, so a
                        // Version property is reached as get_Version. The lowercase getter is the
                        // fallback for a property spelled version.
                        version = datatype.InvokeMember("get_Version", System.Reflection.BindingFlags.InvokeMethod, null, classobject, null) as string;
                    }
                    catch (Exception) {
                        try
                        {
                            version = datatype.InvokeMember("get_version", System.Reflection.BindingFlags.InvokeMethod, null, classobject, null) as string;
                        }
                        catch (Exception) {
                            Global.log.PrintText("PluginError - No Version for plugins " + pluginPath+"\n   ", register);
                        }
                    }
                    // A type without a readable string version is skipped, leaving the next
                    // exported type to be tried.
                    if (version == null)
                    {
                        continue;
                    }

                    try
                    {
                        name = datatype.InvokeMember("get_DisplayName", System.Reflection.BindingFlags.InvokeMethod, null, classobject, null) as string;
                    }
                    catch (Exception) {
                        try
                        {
                            name = datatype.InvokeMember("get_displayName", System.Reflection.BindingFlags.InvokeMethod, null, classobject, null) as string;
                        }
                        catch (Exception) {
                            Global.log.PrintText("PluginError - No Display Name for plugins " + pluginPath, register);
                        }
                    }
                    try
                    {
                        heartbeat = datatype.InvokeMember("get_Heartbeat", System.Reflection.BindingFlags.InvokeMethod, null, classobject, null) as string;
                    }
                    catch (Exception) {
                        try
                        {
                            heartbeat = datatype.InvokeMember("get_heartbeat", System.Reflection.BindingFlags.InvokeMethod, null, classobject, null) as string;
                        }
                        catch (Exception) {
                            Global.log.PrintText("PluginError - No Defult heartbeat value for plugins " + pluginPath, register);
                        }  
                    }
                    try
                    {
                        // Units is invoked as a method, not a property, and must return
                        // Dictionary<string, object>; any other return type gives null and is left
                        // out of the result.
                        units = datatype.InvokeMember("Units", System.Reflection.BindingFlags.InvokeMethod, null, classobject, null) as Dictionary<string,object>;
                    }
                    catch (Exception) { Global.log.PrintText("PluginError - No Units for plugins " + pluginPath, register); }       

                    // Result keys are added in the order msg, version, data, units, heartbeat,
                    // displayname; the capacity of 3 is only a starting size.
                    Dictionary<string, object> finalresult = new Dictionary<string, object>(3);
                    Dictionary<String, Object> data = null;

                    try
                    {
                        // A failure inside DataCollect arrives wrapped by reflection, so msg
                        // prefers the inner exception's message and falls back to the outer one.
                        // Data then becomes an empty object so the result still carries a data
                        // key.
                        data = datatype.InvokeMember("DataCollect", System.Reflection.BindingFlags.InvokeMethod, null, classobject, null) as Dictionary<string, object>;
                    }
                    catch (Exception e)
                    {
                        Global.log.PrintText("PluginError - No Data for plugins " + pluginPath + "\n   " + e.ToString(), register);
                        String Exmsg = string.Empty;
                        if (e.InnerException != null)
                        {
                            Exmsg = e.InnerException.Message;
                        }
                        if (string.IsNullOrEmpty(Exmsg))
                        {
                            Exmsg = e.Message;
                        }
                        finalresult.Add("msg", Exmsg);
                        data = new Dictionary<string, object>();
                    }

                    if (version != null)
                    {
                        finalresult.Add("version", version);
                    }
                    // A DataCollect that returns null, or a dictionary of another type, also ends
                    // up with an empty data object.
                    if (data != null)
                    {
                        finalresult.Add("data", data);
                    }
                    else {
                        data = new Dictionary<string, object>();
                        finalresult.Add("data", data);
                    }
                    if (units != null)
                    {
                        finalresult.Add("units", units);
                    }
                    if (heartbeat != null)
                    {
                        finalresult.Add("heartbeat", heartbeat);
                    }
                    if (name != null)
                    {
                        finalresult.Add("displayname", name);
                    }



                    // Dictionaries are written as JSON objects, so the plug-in's data and units
                    // keep their keys, and doubles round-trip exactly.
                    output = JSONFormatter.Instance.ToJSON(finalresult);

                    // The first type that reaches this point ends the search; version is set here
                    // in every case, since null versions were skipped earlier.
                    if (version != null)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Global.log.PrintText("PluginError - dll RunPlugin type  " + e.ToString(), register);
                }
            }
        }

        public string Export() {
            // Never returns null, so callers can parse or write the result directly.
            if(output == null) return string.Empty;
            return output;
        }
    }
}
