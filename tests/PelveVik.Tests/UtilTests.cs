/*
 * Exercises the service's helpers directly: scheduling by interval, filtering and rounding plug-in
 * output, strict JSON reading and culture-independent writing, config file round trips, cipher
 * round trips, log rotation at one megabyte, and logging from two threads at once. Most tests
 * first call TestAgent.Start, so the shared Global state and files on disk are fresh for each.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using JSONAdaptor;
using PelveVik;
using PelveVik.Utils;
using Xunit;

public class UtilTests
{
    [Fact]
    public void ScheduleSleepsTheGcdAndResetsAtTheLcmOfApprovedIntervals()
    {
        TestAgent.Start();
        // Only plug-ins with status "0" are scheduled, so d, with status "2", is left out.
        Global.pluginDetails = (Hashtable)JSONFormatter.Instance.ToObject(
            "{\"a\":{\"status\":\"0\",\"dcinterval\":\"60\"},\"b\":{\"status\":\"0\",\"dcinterval\":\"90\"}," +
            "\"c\":{\"status\":\"0\",\"dcinterval\":\"0\"},\"d\":{\"status\":\"2\",\"dcinterval\":\"45\"}}");
        Util.SchedulePlugin();
        // The sleep is the GCD of 60 and 90, which is 30.
        Assert.Equal(30, Global.pluginScheduler.timeSleep);
        // The reset time is the LCM of 60 and 90, which is 180.
        Assert.Equal(180, Global.pluginScheduler.resetTime);
        Assert.Equal(new[] { "60", "90" }, Global.pluginScheduler.queue.Select(q => q.name).OrderBy(n => n));
        // A dcinterval of "0" lands in the "60" queue, the value Start stores as PluginDCInterval.
        Assert.Equal(new[] { "a", "c" }, Global.pluginScheduler.GetScheduleQueue("60").queue.Select(j => j.JobName).OrderBy(n => n));
        Assert.Equal("b", Global.pluginScheduler.GetScheduleQueue("90").queue.Single().JobName);
    }

    [Fact]
    public void PluginOutputBecomesDataRoundedToTwoPlaces()
    {
        TestAgent.Start();
        // When a "data" object is present, its members are returned and the top-level "load" is
        // ignored.
        Hashtable data = PluginUtil.GetPluginData((Hashtable)JSONFormatter.Instance.ToObject(
            "{\"version\":\"1\",\"data\":{\"cpu\":12.3456,\"name\":\"db\",\"up\":true},\"load\":3}"));
        Assert.Equal(new[] { "cpu", "name", "up" }, data.Keys.Cast<string>().OrderBy(k => k));
        // 12.3456 rounds to 12.35.
        Assert.Equal(12.35, data["cpu"]);
        // Without "data", the reserved top-level keys are dropped and only metric keys remain.
        Hashtable topLevel = PluginUtil.GetPluginData((Hashtable)JSONFormatter.Instance.ToObject(
            "{\"plugin_version\":\"2\",\"heartbeat_required\":\"true\",\"display_name\":\"x\",\"units\":{\"mem\":\"MB\"}," +
            "\"msg\":\"ok\",\"status\":1,\"mem\":512,\"load\":0.499}"));
        Assert.Equal(new[] { "load", "mem" }, topLevel.Keys.Cast<string>().OrderBy(k => k));
        // 0.499 rounds to 0.50.
        Assert.Equal(0.5, topLevel["load"]);
    }

    [Fact]
    public void JsonIsReadStrictlyAndWrittenEscapedInvariantly()
    {
        // Null input, plain text, trailing text after a value and a truncated array all give null
        // rather than throwing.
        Assert.Null(JSONFormatter.Instance.ToObject(null));
        Assert.Null(JSONFormatter.Instance.ToObject("CPU is 12%"));
        Assert.Null(JSONFormatter.Instance.ToObject("{\"a\":1} more"));
        Assert.Null(JSONFormatter.Instance.ToObject("{\"a\":[1,"));
        Hashtable parsed = (Hashtable)JSONFormatter.Instance.ToObject(" {\"s\":\"q\\\"\\\\\\n\\u00e9/\",\"n\":-1.5e2,\"l\":[null,false,{}]}\r\n");
        Assert.Equal("q\"\\\n\u00e9/", parsed["s"]);
        // -1.5e2 is read as the double -150.
        Assert.Equal(-150.0, parsed["n"]);
        Assert.Equal(new object[] { null, false, new Hashtable() }, ((ArrayList)parsed["l"]).ToArray());
        // Enums, Guids and DateTimes are written as their ToString text, so they come back as
        // strings.
        ArrayList written = (ArrayList)JSONFormatter.Instance.ToObject(JSONFormatter.Instance.ToJSON(new ArrayList { DayOfWeek.Monday, Guid.Empty, new DateTime(2026, 12, 11) }));
        Assert.Equal(new object[] { "Monday", Guid.Empty.ToString(), new DateTime(2026, 12, 11).ToString() }, written.ToArray());
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // de-DE uses a comma as its decimal separator, so this checks that 1.25 is still written
        // with a dot.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("{\"s\":\"q\\\"\\\\\\n\\u0001\"}", JSONFormatter.Instance.ToJSON(new Dictionary<string, object> { { "s", "q\"\\\n\u0001" } }));
            Assert.Equal("[1.25,7,true,null]", JSONFormatter.Instance.ToJSON(new ArrayList { 1.25, 7, true, null }));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ConfigParserReadsSectionsAndWritesThemBack()
    {
        TestAgent.Start();
        string cfg = TestAgent.Dir + "monitoring/plugin.cfg";
        // The input has a quoted value, a value containing '=', a section name padded with spaces,
        // a repeated key and a repeated section.
        File.WriteAllText(cfg, "[web1]\nhost=\"alpha\"\nurl=http://x/?a=b\n\n[ web2 ]\nhost=beta\nhost=gamma\n\n[web1]\nport=8080\n");
        Dictionary<string, object> config = ConfigParser.ConfigToHashTable(cfg);
        // The second [web1] merges into the first, and " web2 " is trimmed to web2.
        Assert.Equal(new[] { "web1", "web2" }, config.Keys);
        Dictionary<string, object> web1 = (Dictionary<string, object>)config["web1"];
        Assert.Equal("alpha", web1["host"]);
        // Only the first '=' splits key from value.
        Assert.Equal("http://x/?a=b", web1["url"]);
        ConfigParser.HashTableToconfig(config, cfg);
        // When written back, the later host=gamma wins, port joins web1, quotes are not restored
        // and each section ends with a blank line.
        Assert.Equal("[web1]\nhost=alpha\nurl=http://x/?a=b\nport=8080\n\n[web2]\nhost=gamma\n\n", File.ReadAllText(cfg));
    }

    [Fact]
    public void CiphersRoundTrip()
    {
        TestAgent.Start();
        string secret = "s3cret value";
        string sha = AES.Encrypt(secret, "plugin-key", "SHA256");
        Assert.NotEqual(secret, sha);
        Assert.Equal(secret, AES.Decrypt(sha, "plugin-key", "SHA256"));
        // Decrypting with the wrong key returns text other than the secret rather than throwing.
        Assert.NotEqual(secret, AES.Decrypt(sha, "other-key", "SHA256"));
        Assert.Equal(secret, AES.Decrypt(AES.Encrypt(secret, "plugin-key", "MD5"), "plugin-key", "MD5"));
        Assert.Equal(secret, AES.Decrypt(AES.Encrypt(secret, "plugin-key", "SHA1"), "plugin-key", "SHA1"));
        // The two-argument overloads use a default hash and still round-trip.
        Assert.Equal(secret, AES.Decrypt(AES.Encrypt(secret, "plugin-key"), "plugin-key"));
        // Empty input encrypts to an empty string.
        Assert.Equal(string.Empty, AES.Encrypt(string.Empty, "plugin-key", "SHA256"));
        Assert.Equal(secret, DES.DecryptECB(DES.EncryptECB(secret, "8bytekey"), "8bytekey"));
        Assert.Equal(secret, Base64.Base64Decode(Base64.Base64Encode(secret)));
    }

    [Fact]
    public void LogOfOneMegabyteMovesToPluginLog1()
    {
        TestAgent.Start();
        string details = TestAgent.Dir + "monitoring/logs/Details/";
        // With no large log present, CheckLogs does not rotate.
        Global.log.CheckLogs();
        Assert.False(File.Exists(details + "PluginLog1.log"));
        for (int round = 1; round <= 2; round++)
        {
            // Each round adds 1 MiB; in the second round, the earlier PluginLog1 moves on to
            // PluginLog2.
            File.AppendAllText(details + "PluginLog.log", new string('x', 1024 * 1024));
            Global.log.CheckLogs();
            Assert.True(new FileInfo(details + "PluginLog1.log").Length >= 1024 * 1024);
            // After rotation, the current log starts nearly empty.
            Assert.True(new FileInfo(details + "PluginLog.log").Length < 1024);
        }
        Assert.True(new FileInfo(details + "PluginLog2.log").Length >= 1024 * 1024);
    }

    [Fact]
    public void LinesLoggedFromSeveralThreadsAtOnceAreAllWritten()
    {
        TestAgent.Start();
        // Each batch line carries its own newline.
        ArrayList lines = new ArrayList(Enumerable.Range(0, 300).Select(i => "thread line " + i + "\n").ToArray());
        // The batch writer runs while the main thread logs 300 single lines, so both writers hit
        // the log file at the same time.
        Thread thread = new Thread(() => Global.log.PrintMultiThreadLog(lines));
        thread.Start();
        for (int i = 0; i < 300; i++)
        {
            Global.log.PrintText("service line " + i);
        }
        thread.Join();
        string log = File.ReadAllText(TestAgent.Dir + "monitoring/logs/Details/PluginLog.log");
        // No "PluginError" text means no write failed, and the count shows every batch line
        // reached the file.
        Assert.DoesNotContain("PluginError", log);
        Assert.Equal(300, Regex.Matches(log, "thread line").Count);
    }
}
