/*
 * Checks PluginUtil.RunPlugin for each kind of plug-in it can run, parsing its JSON text into a
 * Hashtable through Run. The tests cover how named arguments reach each script type and outputs of
 * 100000 characters. They also cover building a .NET plug-in from its settings, killing a plug-in
 * and its child processes after the timeout, and the messages for standard error and for silence.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using JSONAdaptor;
using PelveVik.Utils;
using Xunit;

public class RunnerTests
{
    /// <summary>
    /// The timeout is in seconds; the result is null when RunPlugin's text is not a JSON object.
    /// </summary>
    static Hashtable Run(string path, Hashtable args, int timeout = 20)
    {
        return JSONFormatter.Instance.ToObject(PluginUtil.RunPlugin(path, args, timeout)) as Hashtable;
    }

    [Fact]
    public void PythonPluginPrintsWithItsArguments()
    {
        TestAgent.Start();
        string path = TestAgent.Plugin("pycheck", "pycheck.py", "import json, sys\nprint(json.dumps({'args': sys.argv[1:]}))\n");
        // Python receives each setting as one --name=value argument, with the space kept inside
        // it.
        Assert.Equal(new ArrayList { "--server=db one" }, Run(path, TestAgent.Args("server", "db one"))["args"]);
        string large = TestAgent.Plugin("pylarge", "pylarge.py", "print('{\"text\":\"' + 'x' * 100000 + '\"}')\n");
        // A line of 100000 characters must be read whole within a 5-second timeout.
        Assert.Equal(100000, ((string)Run(large, null, 5)["text"]).Length);
    }

    [Fact]
    public void PowerShellPluginPrintsWithItsArguments()
    {
        TestAgent.Start();
        string path = TestAgent.Plugin("pscheck", "pscheck.ps1",
            "param([string]$server, [string]$port)\n@{server=$server; port=$port} | ConvertTo-Json -Compress\n");
        Hashtable output = Run(path, TestAgent.Args("server", "db one", "port", "5432"));
        Assert.Equal("db one", output["server"]);
        Assert.Equal("5432", output["port"]);
    }

    [Fact]
    public void VBScriptAndJScriptPluginsPrintWithTheirNamedArguments()
    {
        TestAgent.Start();
        string vbs = TestAgent.Plugin("vbcheck", "vbcheck.vbs", "WScript.Echo \"{\"\"arg\"\":\"\"\" & WScript.Arguments(0) & \"\"\"}\"\n");
        // VBScript and JScript receive /name:value arguments.
        Assert.Equal("/site:db one", Run(vbs, TestAgent.Args("site", "db one"))["arg"]);
        string js = TestAgent.Plugin("jscheck", "jscheck.js", "WScript.Echo('{\"arg\":\"' + WScript.Arguments(0) + '\"}');\n");
        Assert.Equal("/site:db one", Run(js, TestAgent.Args("site", "db one"))["arg"]);
        string large = TestAgent.Plugin("vblarge", "vblarge.vbs", "WScript.Echo \"{\"\"text\"\":\"\"\" & String(100000, \"x\") & \"\"\"}\"\n");
        Assert.Equal(100000, ((string)Run(large, null, 5)["text"]).Length);
    }

    [Fact]
    public void BatchPluginPrintsWithItsArguments()
    {
        TestAgent.Start();
        string path = TestAgent.Plugin("batcheck", "batcheck.bat", "#!/bin/sh\necho \"{\\\"arg\\\":\\\"$1\\\"}\"\n");
        // A batch plug-in receives name=value as its first argument, space included.
        Assert.Equal("site=db one", Run(path, TestAgent.Args("site", "db one"))["arg"]);
        string large = TestAgent.Plugin("batlarge", "batlarge.bat", "#!/bin/sh\nprintf '{\"text\":\"'\nhead -c 100000 /dev/zero | tr '\\0' x\necho '\"}'\n");
        Assert.Equal(100000, ((string)Run(large, null, 5)["text"]).Length);
    }

    [Fact]
    public void DllPluginIsBuiltFromItsSettingsAndRead()
    {
        TestAgent.Start();
        string path = TestAgent.Plugin("disk", "disk.dll", "");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DllPlugin.dll"), TestAgent.Dir + "monitoring/Plugins/disk/disk.dll", true);
        // The settings are passed limit first while the constructor takes drive first, so a pass
        // shows values are matched by parameter name, not by order.
        Hashtable output = Run(path, TestAgent.Args("limit", "90", "drive", "C"));
        Assert.Equal("3", output["version"]);
        Assert.Equal("Disk C", output["displayname"]);
        Assert.Equal("true", output["heartbeat"]);
        Assert.Equal("GB", ((Hashtable)output["units"])["free"]);
        Hashtable data = (Hashtable)output["data"];
        Assert.Equal("C", data["drive"]);
        Assert.Equal("90", data["limit"]);
        // The double 12.5 survives the write and the read unchanged.
        Assert.Equal(12.5, data["free"]);
    }

    [Fact]
    public void PluginPastItsTimeoutIsKilledWithItsChildren()
    {
        TestAgent.Start();
        string path = TestAgent.Plugin("sleeper", "sleeper.py",
            "import os, subprocess, time\nchild = subprocess.Popen(['sleep', '60'])\n" +
            "open('pids', 'w').write('%d %d' % (os.getpid(), child.pid))\ntime.sleep(60)\n");
        Stopwatch watch = Stopwatch.StartNew();
        // With a 3-second timeout, msg names the timeout, and the run must end long before the
        // script's 60-second sleep.
        Assert.Equal("Timeout while executing Plugin sleeper.py", Run(path, null, 3)["msg"]);
        Assert.InRange(watch.Elapsed.TotalSeconds, 3, 15);
        // Both recorded processes, the script and its sleep child, must be gone or left only as
        // zombies, shown by state Z in /proc/<pid>/stat.
        foreach (string pid in File.ReadAllText(TestAgent.Dir + "monitoring/Plugins/sleeper/pids").Split(' '))
        {
            string stat = "/proc/" + pid + "/stat";
            Assert.False(File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z "), "process " + pid + " still runs");
        }
    }

    [Fact]
    public void StderrIsAnExecutionErrorAndSilenceIsReported()
    {
        TestAgent.Start();
        string failing = TestAgent.Plugin("failing", "failing.bat", "#!/bin/sh\necho '{}'\necho 'disk not found' >&2\n");
        // Any text on standard error gives an execution error that carries that text, newline
        // included, even though valid JSON was printed.
        Assert.Equal("Execution Error :: disk not found\n", Run(failing, null)["msg"]);
        string silent = TestAgent.Plugin("silent", "silent.bat", "#!/bin/sh\n");
        // A plug-in that prints nothing at all gets its own message naming the file.
        Assert.Equal("No output or error while executing Plugin silent.bat", Run(silent, null)["msg"]);
    }
}
