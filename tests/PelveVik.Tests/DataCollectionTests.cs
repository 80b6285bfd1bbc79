/*
 * Exercises the monitoring service end to end against a scratch agent directory from TestAgent.
 * The tests cover registering plug-in folders into result files, the register list and the details
 * file, and expanding a cfg into one instance per section. They also cover writing collected data
 * for approved plug-ins, deciding when plug-ins must be registered again, and starting and
 * stopping the service process. Each test calls TestAgent.Start before building its plug-in
 * folders. It reads the service's JSON output through TestAgent.ReadJson, using paths relative to
 * TestAgent.Dir.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PelveVik;
using PelveVik.Utils;
using Xunit;

public class DataCollectionTests
{
    /// <summary>
    /// Paths relative to TestAgent.Dir: the register folder that holds the result files, and the
    /// details file that holds each plug-in's settings.
    /// </summary>
    const string Register = "monitoring/bin/PluginRegister/";
    const string Details = "monitoring/Plugins/PluginDetails/PluginDetails.txt";

    /// <summary>
    /// True only when every given path exists, so RunService can be handed one condition that
    /// covers several files.
    /// </summary>
    static bool Written(params string[] paths)
    {
        return paths.All(path => File.Exists(TestAgent.Dir + path));
    }

    [Fact]
    public void RegisteringAFolderWritesItsResultTheListAndItsDetails()
    {
        TestAgent.Start();
        // The script's file name matches its folder, which the next test shows is needed for
        // registration. It prints a version and one data value.
        TestAgent.Plugin("users", "users.bat", "#!/bin/sh\necho '{\"version\":\"2\",\"data\":{\"count\":3}}'\n");
        TestAgent.RunService(() => Written(Register + "users.txt", Register + "PluginRegister.txt", Details));
        Hashtable result = (Hashtable)TestAgent.ReadJson(Register + "users.txt");
        Assert.Equal("users", result["type"]);
        Assert.Equal("2", result["version"]);
        // Numbers come back from the JSON parser as doubles, hence 3.0.
        Assert.Equal(3.0, ((Hashtable)result["data"])["count"]);
        Assert.Equal(new ArrayList { "users" }, TestAgent.ReadJson(Register + "PluginRegister.txt"));
        Hashtable entry = (Hashtable)((Hashtable)TestAgent.ReadJson(Details))["users"];
        // A freshly registered plug-in gets status 2, pluginkey NULL and dcinterval 60 in its
        // details entry.
        Assert.Equal("2", entry["status"]);
        Assert.Equal("NULL", entry["pluginkey"]);
        Assert.Equal("60", entry["dcinterval"]);
    }

    [Fact]
    public void FoldersWithoutAPluginFileGetTheirMessage()
    {
        TestAgent.Start();
        // One folder holds a file with a different name and the other holds a file type that is
        // not run; each gets its own message in its result file.
        TestAgent.Plugin("misnamed", "other.py", "print('{}')\n");
        TestAgent.Plugin("notes", "notes.txt", "{}");
        TestAgent.RunService(() => Written(Register + "misnamed.txt", Register + "notes.txt"));
        Assert.Equal("Plugin file and Directory name is different", ((Hashtable)TestAgent.ReadJson(Register + "misnamed.txt"))["msg"]);
        Assert.Equal("Plugin file type not supported", ((Hashtable)TestAgent.ReadJson(Register + "notes.txt"))["msg"]);
    }

    [Fact]
    public void EachSectionOfTheCfgIsAnInstanceRunWithItsOwnValues()
    {
        TestAgent.Start();
        TestAgent.Plugin("web", "web.py", "import json, sys\nprint(json.dumps({'args': sys.argv[1:]}))\n");
        // The cfg has three sections. Site1's value is quoted, and the assertion on site1's
        // arguments shows the quotes do not reach the script.
        TestAgent.Plugin("web", "web.cfg", "[site1]\nurl=\"http://a\"\n\n[site2]\nurl=http://b\n\n[site3]\nurl=http://c\n");
        TestAgent.RunService(() => Written(Register + "site1.txt", Register + "site2.txt", Register + "site3.txt", Register + "PluginRegister.txt"));
        // Instances are named after the sections, not the folder, and their order is not fixed,
        // hence the sort.
        Assert.Equal(new[] { "site1", "site2", "site3" }, ((ArrayList)TestAgent.ReadJson(Register + "PluginRegister.txt")).Cast<string>().OrderBy(n => n));
        Assert.Equal(new[] { "site1", "site2", "site3" }, ((Hashtable)TestAgent.ReadJson(Details)).Keys.Cast<string>().OrderBy(n => n));
        Assert.Equal(new ArrayList { "--url=http://a" }, ((Hashtable)((Hashtable)TestAgent.ReadJson(Register + "site1.txt"))["data"])["args"]);
        Assert.Equal(new ArrayList { "--url=http://b" }, ((Hashtable)((Hashtable)TestAgent.ReadJson(Register + "site2.txt"))["data"])["args"]);
        // Read back after registration, the cfg holds an encrypted.url entry for site1 that
        // decrypts to the original value with Global.seckey and SHA256.
        Dictionary<string, object> cfg = ConfigParser.ConfigToHashTable(TestAgent.Dir + "monitoring/Plugins/web/web.cfg");
        string encrypted = (string)((Dictionary<string, object>)cfg["site1"])["encrypted.url"];
        Assert.Equal("http://a", AES.Decrypt(encrypted, Global.seckey, "SHA256"));
    }

    [Fact]
    public void ApprovedPluginsWriteTheirDataEachInterval()
    {
        TestAgent.Start();
        TestAgent.Plugin("users", "users.bat", "#!/bin/sh\necho '{\"version\":\"2\",\"data\":{\"count\":3}}'\n");
        TestAgent.Plugin("broken", "broken.bat", "#!/bin/sh\necho 'count is 3'\n");
        Directory.CreateDirectory(TestAgent.Dir + "monitoring/Plugins/PluginDetails");
        // The details entries pre-approve both plug-ins with status 0, keys K1 and K2 and
        // JsonCount 4. The file is written in UTF-16 through Encoding.Unicode.
        string entry = "{{\"pluginkey\":\"{0}\",\"status\":\"0\",\"dcinterval\":\"60\",\"JsonCount\":\"4\",\"timeout\":20,\"pluginName\":\"{1}\",\"version\":\"2\"}}";
        File.WriteAllText(TestAgent.Dir + Details, "{\"users\":" + string.Format(entry, "K1", "users") + ",\"broken\":" + string.Format(entry, "K2", "broken") + "}", Encoding.Unicode);
        string data = TestAgent.Dir + "monitoring/bin/PluginData";
        // Waits until both plug-ins have one data file each; the patterns below show names of the
        // form Plugin_<key>_..._<JsonCount>.txt.
        TestAgent.RunService(() => Directory.Exists(data) && Directory.GetFiles(data).Length == 2);
        string users = Directory.GetFiles(data, "Plugin_K1_*_4.txt").Single();
        // ReadJson takes a path relative to TestAgent.Dir, so the directory prefix is cut off.
        Hashtable collected = (Hashtable)TestAgent.ReadJson(users.Substring(TestAgent.Dir.Length));
        Assert.Equal("1", collected["availability"]);
        Assert.Equal(3.0, ((Hashtable)collected["data"])["count"]);
        string broken = Directory.GetFiles(data, "Plugin_K2_*_4.txt").Single();
        collected = (Hashtable)TestAgent.ReadJson(broken.Substring(TestAgent.Dir.Length));
        // Output that is not JSON still produces a data file, with availability 0 and a msg
        // explaining why.
        Assert.Equal("0", collected["availability"]);
        Assert.StartsWith("Plugin output is empty or not in Json format", (string)collected["msg"]);
    }

    [Fact]
    public void PluginsAreRegisteredAgainOnlyWhenSomethingChanged()
    {
        TestAgent.Start();
        // A fresh agent asks for a registration pass.
        Assert.True(Util.CheckPluginForRegister());
        TestAgent.Plugin("users", "users.bat", "#!/bin/sh\n");
        Util.AddPluginDetails("users", "users");
        Util.WriteToPluginDetails();
        // The loop only drains the pending checks, up to ten calls; the assertion after it
        // requires the settled answer to be false.
        for (int i = 0; i < 10 && Util.CheckPluginForRegister(); i++)
        {
        }
        Assert.False(Util.CheckPluginForRegister());
        Thread.Sleep(50);
        // Adding a new plug-in folder counts as a change, so registration is wanted again.
        TestAgent.Plugin("disk", "disk.bat", "#!/bin/sh\n");
        Assert.True(Util.CheckPluginForRegister());
        Util.AddPluginDetails("disk", "disk");
        for (int i = 0; i < 10 && Util.CheckPluginForRegister(); i++)
        {
        }
        // The isPluginReload registry flag forces one registration, and the check that reads it
        // resets the flag to FALSE.
        RegistryUtil.WriteReg(Global.monAgentKeyPath, "isPluginReload", "TRUE");
        Assert.True(Util.CheckPluginForRegister());
        Assert.Equal("FALSE", RegistryUtil.ReadReg(Global.monAgentKeyPath, "isPluginReload"));
        Assert.False(Util.CheckPluginForRegister());
    }

    [Fact]
    public void ServiceRegistersUnderMonoServiceAndEndsWhenStopped()
    {
        string dir = TestAgent.Dir + "service/";
        string agent = TestAgent.Stubs + "/agent";
        // The agent stub prepares a service directory, then starts the service on it; the
        // service's process id is read back from PelveVik.lock.
        Process.Start(agent, "setup " + dir).WaitForExit();
        Directory.CreateDirectory(dir + "monitoring/Plugins/users");
        File.WriteAllText(dir + "monitoring/Plugins/users/users.bat", "#!/bin/sh\necho '{\"count\":3}'\n");
        Process.Start("chmod", "+x " + dir + "monitoring/Plugins/users/users.bat").WaitForExit();
        Process service = Process.Start(agent, "start " + dir);
        Stopwatch watch = Stopwatch.StartNew();
        while (!File.Exists(dir + Register + "PluginRegister.txt") && watch.Elapsed.TotalSeconds < 60)
        {
            Thread.Sleep(200);
        }
        // kill without a signal option sends SIGTERM, the ordinary stop request that the service
        // must honour within 20 seconds.
        Process.Start("kill", File.ReadAllText(dir + "PelveVik.lock").Trim()).WaitForExit();
        bool stopped = service.WaitForExit(20000);
        if (!stopped)
        {
            // The process is killed anyway so that a failing test does not leave it running.
            service.Kill();
        }
        Assert.True(stopped, "the service still runs after its stop");
        Assert.True(File.Exists(dir + Register + "users.txt"));
        // Both log files contain their stop lines, showing that the shutdown path ran.
        Assert.Contains("PLUGIN LOGGING STOPED", File.ReadAllText(dir + "monitoring/logs/Details/PluginLog.log"));
        Assert.Contains("PLUGIN REGISTER LOGGING STOPED", File.ReadAllText(dir + "monitoring/logs/Details/PluginRegisterLog.log"));
    }
}
