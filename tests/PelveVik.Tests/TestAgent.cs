/*
 * Builds a throwaway agent install under a unique temp folder and points the Mono registry and
 * PATH at test-owned places before any test touches the service. Start wipes and recreates the
 * monitoring layout, writes the config file and registry values, runs Global.Init and the Util
 * readers, then resets the plug-in globals so every test begins alike. Plugin, ReadJson and Args
 * build inputs and read outputs. RunService drives DataCollection.RunPlugins on background threads
 * until a condition holds or 60 seconds pass. Because the service keeps its state in statics, the
 * assembly runs tests one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using PelveVik;
using PelveVik.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The agent's side for the tests: a layout and registry of their own, read by Global.Init.
static class TestAgent
{
    /// <summary>
    /// The trailing slash lets paths be joined by plain concatenation; the "N" Guid format gives
    /// hyphen-free hex, so each run gets its own folder.
    /// </summary>
    internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "pelvevik-" + Guid.NewGuid().ToString("N")) + "/";
    /// <summary>
    /// Five levels up from the test binaries' folder.
    /// </summary>
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));

    /// <summary>
    /// Runs before any member of TestAgent is used, so the registry store and PATH are redirected
    /// before Start writes registry keys.
    /// </summary>
    static TestAgent()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Dir + "registry");
        // Putting the stubs first makes executables there shadow same-named ones later in PATH;
        // ":" is the Unix separator.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    // A new layout and registry, then the service's start up to its plug-in key
    internal static void Start()
    {
        // Deleting first drops files left behind by an earlier test.
        if (Directory.Exists(Dir + "monitoring"))
        {
            Directory.Delete(Dir + "monitoring", true);
        }
        Directory.CreateDirectory(Dir + "monitoring/logs/Details");
        Directory.CreateDirectory(Dir + "monitoring/Plugins");
        Directory.CreateDirectory(Dir + "monitoring/bin/Pluginbin");
        Directory.CreateDirectory(Dir + "Monitoring/bin/Pluginbin/x64");
        // Encoding.Unicode is UTF-16 little-endian.
        File.WriteAllText(Dir + "monitoring/bin/Pluginbin/info.config", "{\"scripttimeout\":20,\"DisablePlugin\":\"NO\"}", Encoding.Unicode);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryUtil.GetRegKey()))
        {
            key.SetValue("AgentInstallDir", Dir);
            key.SetValue("AgentLogLevel", "3");
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryUtil.GetRegKey() + "\\Monitoring"))
        {
            key.SetValue("PluginDCInterval", "60");
        }
        // Comes after the registry writes so Init sees AgentInstallDir and the log level set
        // above.
        new Global().Init();
        Util.ReadPluginInfo();
        Util.ReadPluginDetails();
        // These are set after Init and the readers, so tests start from these values.
        Global.seckey = "plugin-key";
        Global.pluginFiles = new Dictionary<string, int>();
        Global.pluginReg = new ArrayList();
        Global.pluginScheduler = null;
    }

    // Writes a plug-in file into its folder and returns its path as the service finds it
    internal static string Plugin(string folder, string fileName, string text)
    {
        string path = Dir + "monitoring/Plugins/" + folder + "/" + fileName;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        // WaitForExit ensures the script is executable before the caller runs it.
        Process.Start("chmod", "+x " + path).WaitForExit();
        return Global.pluginfileDir + folder + "/" + fileName;
    }

    // Reads a file that the service wrote in UTF-16
    internal static object ReadJson(string path)
    {
        return JSONAdaptor.JSONFormatter.Instance.ToObject(File.ReadAllText(Dir + path, Encoding.Unicode));
    }

    /// <summary>
    /// Turns alternating key, value arguments into a table; an odd count throws on the missing
    /// value, and a repeated key makes Hashtable.Add throw.
    /// </summary>
    internal static Hashtable Args(params string[] keysAndValues)
    {
        Hashtable args = new Hashtable();
        for (int i = 0; i < keysAndValues.Length; i += 2)
        {
            args.Add(keysAndValues[i], keysAndValues[i + 1]);
        }
        return args;
    }

    // Runs the service's loops until the condition holds and the round has ended, then ends them
    internal static void RunService(Func<bool> until)
    {
        DataCollection dataCollection = new DataCollection();
        Thread service = new Thread(dataCollection.RunPlugins);
        service.IsBackground = true;
        service.Start();
        Stopwatch watch = Stopwatch.StartNew();
        // Polls every 200 ms with a 60-second cap; on timeout it returns quietly and the caller's
        // assertions report the failure.
        while (!until() && watch.Elapsed.TotalSeconds < 60)
        {
            Thread.Sleep(200);
        }
        Thread.Sleep(1000);
        service.Abort();
        ((Thread)typeof(DataCollection).GetField("registerThread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dataCollection)).Abort();
    }
}
