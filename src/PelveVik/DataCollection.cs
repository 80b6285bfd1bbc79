/*
 * Runs plugin scripts found under the plugins folder on a schedule and writes each run's JSON
 * result to a file. A second background thread registers plugin folders and instances that are not
 * yet known. RunPlugins loads plugin info and details, builds the schedule and starts the
 * RegisterPlugin thread. It then loops: on each pass it reloads configuration when a registry flag
 * asks for it, queues scheduled jobs to the thread pool (RunPluginandWriteToFile, then
 * RunInstanceAndWriteToFile), waits for them and sleeps for the rest of the interval. The
 * registration side fans out from RegisterPlugin through RunPluginandWriteForReg to
 * RunPluginandWriteToRegFile. Both sides share state held in Global, and every queued work item
 * sets a ManualResetEvent so that its dispatcher can wait for it.
 */
using System;
using PelveVik.Utils;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections;
using JSONAdaptor;

namespace PelveVik
{
    /*
     * DataCollection related functions are written in this class and also the plugin registration related functions are written here itself.
     */
    class DataCollection
    {

        /// <summary>
        /// Background thread that runs RegisterPlugin; RunPlugins creates and starts it.
        /// </summary>
        Thread registerThread;
        /// <summary>
        /// Running total of known plus newly registered plugin instances for the current
        /// registration pass. RegisterPlugin resets it to Global.pluginFiles.Count, and
        /// RunPluginandWriteForReg work items increment it and compare it with Global.maxplugins.
        /// </summary>
        private int pluginCount;
        /// <summary>
        /// Main collection loop; it does not return unless an exception escapes to the outermost
        /// catch. The setup calls run in this order: plugin info and details are read before the
        /// schedule is built, and Global.pluginFiles and Global.pluginReg are filled before the
        /// registration thread starts, because that thread reads both.
        /// </summary>
        internal void RunPlugins()
        {

            // Start of the current collection pass, used later to subtract the time the pass took
            // from the sleep interval.
            DateTime executionTime;
            // Schedule clock that advances by pluginScheduler.timeSleep after every pass. A queue
            // whose name is N runs on passes where count is a multiple of N.
            int count = 0;
            Util.ReadPluginInfo();
            Util.ReadPluginDetails();
            Util.WaitForPluginKey();   
            Util.SchedulePlugin();
            // Builds the name-to-JsonCount map of runnable plugins; entries without a key or with
            // status 2 or 3 are left out.
            Global.pluginFiles = GetListOfPluginFiles();
            // Synchronized because registration work items add to it from thread-pool threads at
            // the same time.
            Global.pluginReg = ArrayList.Synchronized(new ArrayList());
            this.registerThread = new Thread(new ThreadStart(RegisterPlugin));
            // As a background thread it does not keep the process alive once foreground threads
            // end.
            registerThread.IsBackground = true;
            registerThread.Start();
            // Holds one event per job queued in this pass. The list is reused and cleared after
            // every wait.
            List<ManualResetEvent> manualevents = new List<ManualResetEvent>();

            try
            {
                while (true)
                {
                    // When the plugins folder is absent or holds only the default folders, the
                    // loop just sleeps for pollInterval seconds and checks again.
                    if (Directory.Exists(Global.pluginfileDir))
                    {
                        String[] listOfPluginDir = Directory.GetDirectories(Global.pluginfileDir);
                        //Skip default PluginDetails and PluginsReference folder
                        listOfPluginDir = Array.FindAll(listOfPluginDir, IsNotDefault);

                        if (listOfPluginDir.Length > 0)
                        {
                            // Check whether plugin.details file updated or not.
                            try
                            {
                                // The registry flag is shared with RegisterPlugin. Whichever loop
                                // sees TRUE first reloads details, rebuilds pluginFiles,
                                // reschedules and writes FALSE, so the other loop will not repeat
                                // the reload.
                                String pluginjsonupdate = RegistryUtil.ReadReg(Global.regKeyName, "IsPluginConfigUpdated");
                                if (pluginjsonupdate != null && pluginjsonupdate.Equals("TRUE"))
                                {
                                    Util.ReadPluginDetails();
                                    Global.pluginFiles = GetListOfPluginFiles();
                                    Util.ReschedulePlugin();
                                    RegistryUtil.WriteReg(Global.regKeyName, "IsPluginConfigUpdated", "FALSE");
                                }
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("PluginError - DataCollection RunScript Read from details file ......" + e.ToString());
                            }


                            // Check whether plugins.info file updated or not.
                            try
                            {
                                String pluginsInfoNewVersion = RegistryUtil.ReadReg(Global.regKeyName, "IsPluginInfoUpdate");
                                if (pluginsInfoNewVersion != null && pluginsInfoNewVersion.Equals("TRUE"))
                                {
                                    Util.ReadPluginInfo();
                                    RegistryUtil.WriteReg(Global.regKeyName, "IsPluginInfoUpdate", "FALSE");
                                }
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("PluginError - DataCollection RunScript Read from info file ......" + e.ToString());
                            }
                            // Collection runs only when disablePlugin is exactly "NO". A null
                            // value or any other value makes the pass sleep for pollInterval
                            // instead.
                            if (Global.disablePlugin != null && Global.disablePlugin.Equals("NO"))
                            {
                                executionTime = DateTime.Now;
                                try
                                {
                                    if (Global.pluginScheduler != null)
                                    {
                                        // Logs the schedule clock, interval and reset point so
                                        // that the queues run in this pass can be traced.
                                        Global.log.PrintText("Schedule :: Last reset before - " + count + "  Sleep Time - " + Global.pluginScheduler.timeSleep
                                                    + "  Reset Time - " + Global.pluginScheduler.resetTime);
                                        foreach (SchedulerQueue sque in Global.pluginScheduler.queue)
                                        {
                                            // The queue name must parse as an integer. Example:
                                            // with timeSleep 30, queue "60" runs when count is 0,
                                            // 60, 120 and so on, and is skipped at 30 and 90. A
                                            // name that does not parse throws, and the catch below
                                            // logs it and skips the remaining queues for this
                                            // pass.
                                            if (sque != null && count % int.Parse(sque.name) == 0)
                                            {
                                                Global.log.PrintHeader("Schedule :: queue " + sque.name);
                                                foreach (SchedulerJob sj in sque.queue)
                                                {
                                                    ManualResetEvent manualEvent = new ManualResetEvent(false);
                                                    // The job name is used as the folder name unless the
                                                    // plugin details give a separate pluginName, as
                                                    // instances of one plugin share a folder.
                                                    String pluginname = Util.GetPluginDetailsElement(sj.JobName, "pluginName");
                                                    if (String.IsNullOrEmpty(pluginname))
                                                    {
                                                        pluginname = sj.JobName;
                                                    }
                                                    Global.log.PrintText("RunPlugin :: Plugin Name " + pluginname);
                                                    // Path is a plain concatenation, so pluginfileDir is
                                                    // expected to end with a separator.
                                                    String pluginpath = Global.pluginfileDir + pluginname;
                                                    TaskObject obj = new TaskObject(pluginpath, sj.JobName, manualEvent);
                                                    // The event is added to the list only after the item
                                                    // has been queued, and the worker sets it on every
                                                    // path, so the wait below cannot hang on an event
                                                    // that nobody owns.
                                                    ThreadPool.QueueUserWorkItem(new WaitCallback(RunPluginandWriteToFile), obj);
                                                    // Pauses half a second between queued jobs so that
                                                    // plugin processes do not all start at once.
                                                    Thread.Sleep(500);
                                                    manualevents.Add(manualEvent);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Global.log.PrintText("PluginError - DataCollection RunScript RunPluginAndWriteTOFile ......" + e.ToString());
                                }
                                // Blocks until every job queued in this pass has finished,
                                // including those queued before an exception cut the loop short.
                                // This keeps passes from overlapping.
                                foreach (ManualResetEvent manual in manualevents)
                                {
                                    manual.WaitOne();
                                    manual.Close();
                                }
                                manualevents.Clear();
                                Global.log.CheckLogs();
                                double stime = 0;
                                // Sleep time is the interval minus the time this pass took.
                                // Example: timeSleep 60 and a pass of 12,000 ms give 60,000 −
                                // 12,000 = 48,000 ms. A timeSleep of 0 falls back to a 30,000 ms
                                // interval.
                                if (Global.pluginScheduler.timeSleep != 0)
                                {
                                    stime = Convert.ToDouble(Global.pluginScheduler.timeSleep) * 1000 - (DateTime.Now.Subtract(executionTime)).TotalMilliseconds;
                                }
                                else
                                {
                                    stime = 30000 - (DateTime.Now.Subtract(executionTime)).TotalMilliseconds;
                                }
                                Global.log.PrintText("DataCollection :: " + stime);
                                // A pass that took longer than the interval gives a zero or
                                // negative value, and the next pass starts at once without
                                // sleeping.
                                if (stime > 0)
                                {
                                    Global.log.PrintHeader("Waiting for next datatacollection...");
                                    Thread.Sleep(Convert.ToInt32(stime));
                                }
                                else
                                {
                                    Global.log.PrintText("Error :: timdiff is negative!!!");
                                }
                                // The reset is checked before the increment. Example: resetTime
                                // 300 and timeSleep 30: the pass run with count 300 is followed by
                                // count = 0 + 30 = 30.
                                if (count == Global.pluginScheduler.resetTime)
                                {
                                    count = 0;
                                }
                                count = count + Global.pluginScheduler.timeSleep;
                            }
                            else
                            {
                                Thread.Sleep(Convert.ToInt32(Global.pollInterval) * 1000);
                            }
                        }
                        else
                        {
                            Thread.Sleep(Convert.ToInt32(Global.pollInterval) * 1000);
                        }
                    }
                    else
                    {
                        Thread.Sleep(Convert.ToInt32(Global.pollInterval) * 1000);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - DataCollection RunScript ......" + e.ToString());
            }

        }
        /*
         * Register the Plugin that are available in Plugin dir and call the plugin to collect the Data.
         */

        internal void RegisterPlugin()
        {
            // One event per plugin folder queued in a pass; cleared after the wait.
            List<ManualResetEvent> manualevents = new List<ManualResetEvent>();
            try
            {
                while (true)
                {
                    if (Directory.Exists(Global.pluginfileDir))
                    {
                        String[] listOfPluginDir = Directory.GetDirectories(Global.pluginfileDir);
                        //Skip default PluginDetails folder
                        listOfPluginDir = Array.FindAll(listOfPluginDir, IsNotDefault);

                        if (listOfPluginDir.Length > 0)
                        {
                            // Check whether plugin config file updated or not.
                            String pluginjsonupdate = RegistryUtil.ReadReg(Global.regKeyName, "IsPluginConfigUpdated");
                            // Same flag as in RunPlugins, but these calls pass true for the
                            // register flag. Unlike the info-file check below, this block has no
                            // catch of its own, so an exception here reaches the outer catch,
                            // which logs it and leaves the loop.
                            if (pluginjsonupdate != null && pluginjsonupdate.Equals("TRUE"))
                            {
                                Util.ReadPluginDetails(true);
                                Global.pluginFiles = GetListOfPluginFiles(true);
                                Util.ReschedulePlugin();

                                RegistryUtil.WriteReg(Global.regKeyName, "IsPluginConfigUpdated", "FALSE");
                            }


                            // Check whether plugin.info file updated or not.
                            try
                            {
                                String pluginsInfoNewVersion = RegistryUtil.ReadReg(Global.regKeyName, "IsPluginInfoUpdate");
                                if (pluginsInfoNewVersion != null && pluginsInfoNewVersion.Equals("TRUE"))
                                {
                                    Util.ReadPluginInfo();
                                    RegistryUtil.WriteReg(Global.regKeyName, "IsPluginInfoUpdate", "FALSE");
                                }
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("PluginError - DataCollection RegisterPlugin Read from info file ......" + e.ToString());
                            }

                            //Check whether Plugin needs to be registered.
                            if (Util.CheckPluginForRegister())
                            {
                                try
                                {
                                    // Seeds the shared counter with the number of already runnable
                                    // plugins, so the maxplugins limit counts them as well as the
                                    // new ones.
                                    pluginCount = Global.pluginFiles.Count;
                                    String[] pluginDirs = Directory.GetDirectories(Global.pluginfileDir);
                                    foreach (String pluginDir in pluginDirs)
                                    {
                                        try
                                        {
                                            String dirName = Path.GetFileName(pluginDir);

                                            // Skips the two default folders by exact name here,
                                            // while IsNotDefault above matched them by path
                                            // suffix.
                                            if (!dirName.Equals("PluginDetails") && !dirName.Equals("PluginsReference"))
                                            {
                                                ManualResetEvent manualEvent = new ManualResetEvent(false);
                                                Global.log.PrintText("Going to Rgeister :: " + dirName + "---" + pluginDir, true);
                                                // This TaskObject carries only the folder path and
                                                // the event. The worker finds the plugin file and
                                                // its instances itself.
                                                TaskObject obj = new TaskObject(pluginDir, manualEvent);
                                                ThreadPool.QueueUserWorkItem(new WaitCallback(RunPluginandWriteForReg), obj);
                                                Global.log.PrintDebugText("Going to Rgeister after RunPluginandWriteToRegFile:: " + dirName + "---" + pluginDir, true);
                                                manualevents.Add(manualEvent);
                                            }

                                        }
                                        catch (Exception e)
                                        {
                                            Global.log.PrintText("PluginError - DataCollection RegisterPlugin run plugin......" + e.ToString(), true);
                                        }

                                    }

                                }
                                catch (Exception e)
                                {
                                    Global.log.PrintText("PluginError - DataCollection RegisterPlugin run plugin in Plugins Dir......" + e.ToString(), true);
                                }
                                // Waits for each folder work item. Each of those waits for its own
                                // instance work items first, so once this loop ends every
                                // registration of the pass has finished.
                                foreach (ManualResetEvent manual in manualevents)
                                {
                                    manual.WaitOne();
                                    manual.Close();
                                }
                                manualevents.Clear();

                                // Global.pluginReg holds only names added during this pass. It is
                                // written out and then cleared so the next pass starts empty.
                                if (Global.pluginReg.Count > 0)
                                {
                                    Util.WriteToPluginDetails(true);
                                    try
                                    {
                                        if (!Directory.Exists(Global.pluginRegDir))
                                        {
                                            Directory.CreateDirectory(Global.pluginRegDir);
                                        }
                                        String json = JSONFormatter.Instance.ToJSON(Global.pluginReg);
                                        Global.log.PrintDebugHeader(json, true);
                                        // UnicodeEncoding(false, false) writes UTF-16
                                        // little-endian with no byte-order mark.
                                        File.WriteAllText(Global.pluginRegPath, json, new System.Text.UnicodeEncoding(false, false));
                                        Global.pluginReg.Clear();
                                    }
                                    catch (Exception e)
                                    {
                                        Global.log.PrintText("PluginError - DataCollection RegisterPlugin PluginReg File creation......" + e.ToString(), true);
                                    }

                                }
                                // Runs on every pass that attempted registration, even when
                                // nothing new was registered.
                                Global.log.CheckRegLogs();
                                Global.log.PrintHeader("Waiting For Next Plugin", true);


                            }
                        }
                    }

                    // Integer division happens before the multiply. Example: pollInterval 300
                    // gives 300 / 60 = 5, then 5 × 10000 = 50,000 ms between registration passes.
                    Thread.Sleep(Convert.ToInt32(Global.pollInterval) / 60 * 10000);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - DataCollection RegisterPlugin ......" + e.ToString(), true);
            }
        }

        /// <summary>
        /// Only writes the stop headers to the two logs. It does not stop registerThread or wait
        /// for queued work.
        /// </summary>
        internal void FreeResources()
        {
            Global.log.PrintHeader("PLUGIN LOGGING STOPED ");
            Global.log.PrintHeader("PLUGIN REGISTER LOGGING STOPED ", true);
        }

        /*
         * Read all the plugins listed in the plugin details.
         * Skip the plugins without a plugin key and the deleted or unused ones.
         */
        private Dictionary<String, int> GetListOfPluginFiles(Boolean register = false)
        {
            Dictionary<string, int> rhashtable = new Dictionary<string, int>();
            try
            {
                lock (Util.detailsLock)
                {
                    foreach (String pluginNametemp in Global.pluginDetails.Keys)
                    {
                            // The register argument is passed to the pluginkey and status lookups
                            // only. JsonCount below is always read without it.
                            if (!(Util.GetPluginDetailsElement(pluginNametemp, "pluginkey", register).Equals("NULL")
                                || Util.GetPluginDetailsElement(pluginNametemp, "status", register).Equals("2")
                                || Util.GetPluginDetailsElement(pluginNametemp, "status", register).Equals("3")))
                            {
                                Global.log.PrintDebugText("GetListOfPluginFiles :: " + pluginNametemp, true);
                                rhashtable.Add(pluginNametemp, int.Parse(Util.GetPluginDetailsElement(pluginNametemp, "JsonCount")));
                            }
                    }
                }
                Global.log.PrintText("GetListOfPluginFiles :: " + JSONFormatter.Instance.ToJSON(rhashtable));
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - DataCollection GetListOfPluginFiles ......" + e.ToString(), true);
            }
            return rhashtable;
        }
        /*
         * Set the json count present in Plugin Files list to the Plugin details file
         */
        private void SetPluginJsonCount()
        {
            try
            {
                foreach (String pluginName in Global.pluginFiles.Keys)
                {
                    Util.SetPluginDetailsElement(pluginName, "JsonCount", Global.pluginFiles[pluginName].ToString());

                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - DataCollection SetPluginJsonCount ......" + e.ToString(), true);
            }
        }

        /// <summary>
        /// Thread-pool job for one scheduled entry. It finds the plugin's runnable file in its
        /// folder and runs either the named instance or the plugin itself, and only if the entry is
        /// in pluginFiles with status "0". manualEvent is set after both try blocks, so it is
        /// signalled even when the path is empty or an error is logged.
        /// </summary>
        private void RunPluginandWriteToFile(Object taskobj)
        {

            TaskObject t_obj = (TaskObject)taskobj;
            String pluginPath = t_obj.pluginPath;
            String jobName = t_obj.jobName;
            ManualResetEvent manualEvent = t_obj.manualEvent;

            try
            {
                if (!String.IsNullOrEmpty(pluginPath))
                {
                    String dirName = Path.GetFileName(pluginPath);

                    //Skip for the Default Details folder present inside Plugins folder
                    if (!dirName.Equals("PluginDetails") && !dirName.Equals("PluginsReference"))
                    {
                        Hashtable instanceTable = null;
                        try
                        {

                            if (Directory.Exists(pluginPath))
                            {
                                // Only files named after their folder count, for example
                                // Folder\Folder.ps1. Any extension matches at this step.
                                String[] pluginFile = Directory.GetFiles(pluginPath, dirName + ".*");
                                if (pluginFile.Length > 0)
                                {
                                    // The plugin's config file is read only when
                                    // Global.pluginConfig has no entry for this folder yet. The
                                    // registration path re-reads it every time.
                                    if (Global.pluginConfig == null || !Global.pluginConfig.ContainsKey(dirName))
                                    {
                                        Util.ReadConfFile(dirName, pluginPath + "\\" + dirName);
                                    }
                                    if (Global.pluginConfig.ContainsKey(dirName))
                                        instanceTable = Global.pluginConfig[dirName] as Hashtable;
                                    int i = 0;
                                    String file = String.Empty;


                                    // Takes the first file, in the order GetFiles returns them,
                                    // whose extension is one of the seven supported ones. The
                                    // comparison is case-sensitive, so ".PS1" is not accepted.
                                    for (; i < pluginFile.Length; i++)
                                    {
                                        if (Path.GetExtension(pluginFile[i]).Equals(".bat") || Path.GetExtension(pluginFile[i]).Equals(".ps1") || Path.GetExtension(pluginFile[i]).Equals(".dll") || Path.GetExtension(pluginFile[i]).Equals(".vbs") || Path.GetExtension(pluginFile[i]).Equals(".js") ||
                                                           Path.GetExtension(pluginFile[i]).Equals(".py") || Path.GetExtension(pluginFile[i]).Equals(".pyw"))
                                        {
                                            file = pluginFile[i];
                                            break;
                                        }
                                    }
                                    // A missing supported file is only logged. Execution continues
                                    // with an empty file path passed to the runner.
                                    if (String.IsNullOrEmpty(file))
                                    {
                                        Global.log.PrintText("!!!!!!! NO VALID FILE  !!!!! " + dirName);
                                    }
                                    // Adds PluginsLink\<folder> to the AppDomain private probing
                                    // path unless it is already there, either as the last entry or
                                    // followed by ';', so repeated runs do not append duplicates.
                                    if (AppDomain.CurrentDomain.RelativeSearchPath == null
                                        || (!AppDomain.CurrentDomain.RelativeSearchPath.EndsWith("PluginsLink\\" + dirName)
                                        && !AppDomain.CurrentDomain.RelativeSearchPath.Contains("PluginsLink\\" + dirName + ";")))
                                    {
                                        AppDomain.CurrentDomain.AppendPrivatePath("PluginsLink\\" + dirName);
                                    }


                                    // A config entry for the folder means the plugin has
                                    // instances. The job name is then the instance key, and its
                                    // settings table is passed to the run.
                                    if (instanceTable != null)
                                    {

                                        if (jobName != null)
                                        {
                                            if (Global.pluginFiles.ContainsKey(jobName) && Util.GetPluginDetailsElement(jobName, "status").Equals("0"))
                                            {
                                                RunInstanceAndWriteToFile(file, dirName, jobName, instanceTable[jobName] as Hashtable, null);
                                            }
                                        }
                                        else
                                            Global.log.PrintText(dirName + " :: null instance ");
                                    }
                                    else if (Global.pluginFiles.ContainsKey(dirName) && Util.GetPluginDetailsElement(dirName, "status").Equals("0"))
                                    {
                                        // The plugin has no instances, so the folder name is both
                                        // the plugin name and the instance name, and no settings
                                        // table is given.
                                        RunInstanceAndWriteToFile(file, dirName, dirName, null, null);
                                    }

                                }
                                else
                                {
                                    Global.log.PrintText("RunPluginandWriteToFile :: Different file name or folder is empty");
                                }
                            }
                            else
                            {
                                Global.log.PrintText("RunPluginandWriteToFile :: folder missing");
                            }


                        }
                        catch (Exception e)
                        {
                            Global.log.PrintText("PluginError - DataCollection RunPlugin Plugin Data Collection......" + e.ToString());
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - DataCollection RunPluginandWriteToRegFile ......" + e.ToString(), true);
            }
            manualEvent.Set();

        }

        /// <summary>
        /// Returns the latest last-write time among the plugin subfolders, ignoring PluginDetails.
        /// The result stays at the default DateTime value when there are no subfolders or when an
        /// exception is logged.
        /// </summary>
        private DateTime GetDirLastModifiedTime()
        {
            DateTime lastmodifiedTime = new DateTime();
            try
            {
                String[] listOfPluginDir = Directory.GetDirectories(Global.pluginfileDir);
                DateTime dirLastmodified;
                String pluginNametemp;
                foreach (String dir in listOfPluginDir)
                {
                    pluginNametemp = Path.GetFileName(dir);
                    if (!pluginNametemp.Equals("PluginDetails"))
                    {
                        dirLastmodified = Directory.GetLastWriteTime(dir);
                        if (DateTime.Compare(dirLastmodified, lastmodifiedTime) > 0)
                        {
                            lastmodifiedTime = dirLastmodified;
                        }
                    }
                }


            }
            catch
            (Exception e)
            {
                Global.log.PrintText("PluginError - GetDirLastModifiedTime ......" + e.ToString());
            }
            return lastmodifiedTime;

        }

        /// <summary>
        /// Used with Array.FindAll to drop the two default folders. Matching is on a
        /// backslash-prefixed suffix, so "...\PluginDetails" is removed but "...\MyPluginDetails"
        /// is kept.
        /// </summary>
        private bool IsNotDefault(String dir)
        {
            return !(dir.EndsWith("\\PluginsReference")
                || dir.EndsWith("\\PluginDetails"));
        }

        /*
         *This function runs the plugin data for registration process, writes the data into Registration file 
         */
        private void RunPluginandWriteToRegFile(Object taskobj)
        {
            TaskObject t_obj = (TaskObject)taskobj;
            String file = t_obj.pluginPath;
            String dirName = t_obj.dirName;
            String instance = t_obj.instance;
            Hashtable instanceData = t_obj.instanceData;
            ManualResetEvent manualEvent = t_obj.manualEvent;
            try
            {

                Global.log.PrintText("Register Plugin " + dirName + " - " + instance, true);
                Hashtable regtable = new Hashtable();
                // The name is added before the run, so it appears in the registration list even if
                // the run or the parse later throws.
                Global.pluginReg.Add(instance);
                Util.AddPluginDetails(dirName, instance);
                // The timeout comes from the plugin details and must parse as an integer. A
                // missing or non-numeric value throws before the plugin runs.
                String output = PluginUtil.RunPlugin(file, instanceData, int.Parse(Util.GetPluginDetailsElement(instance, "timeout", true)), true);
                //Check whether registration is empty or not, if empty , add Error to Plugin Details file
                Hashtable table = JSONFormatter.Instance.ToObject(output) as Hashtable;

                if (table != null)
                {


                    // plugin_version takes priority over version. The else branch is also reached
                    // when plugin_version is present but equals the stored value. A version is
                    // added to the result only when it differs from the stored one.
                    if (table["plugin_version"] != null && !Util.GetPluginDetailsElement(instance, "version", true).Equals(table["plugin_version"].ToString()))
                    {
                        Util.SetPluginDetailsElement(instance, "version", table["plugin_version"].ToString(), true);
                        regtable.Add("version", table["plugin_version"].ToString());
                    }
                    else if (table["version"] != null && !Util.GetPluginDetailsElement(instance, "version", true).Equals(table["version"].ToString()))
                    {
                        Util.SetPluginDetailsElement(instance, "version", table["version"].ToString(), true);
                        regtable.Add("version", table["version"].ToString());
                    }

                    // heartbeat takes priority over heartbeat_required. It is stored in the
                    // details only and not copied into the result.
                    if (table["heartbeat"] != null && !Util.GetPluginDetailsElement(instance, "heartbeat", true).Equals(table["heartbeat"].ToString()))
                    {
                        Util.SetPluginDetailsElement(instance, "heartbeat", table["heartbeat"].ToString(), true);
                    }
                    else if (table["heartbeat_required"] != null && !Util.GetPluginDetailsElement(instance, "heartbeat", true).Equals(table["heartbeat_required"].ToString()))
                    {
                        Util.SetPluginDetailsElement(instance, "heartbeat", table["heartbeat_required"].ToString(), true);
                    }

                    if (table["displayname"] != null && !Util.GetPluginDetailsElement(instance, "displayname", true).Equals(table["displayname"].ToString()))
                    {
                        Util.SetPluginDetailsElement(instance, "displayname", table["displayname"].ToString(), true);
                    }
                    else if (table["display_name"] != null && !Util.GetPluginDetailsElement(instance, "displayname", true).Equals(table["display_name"].ToString()))
                    {
                        Util.SetPluginDetailsElement(instance, "displayname", table["display_name"].ToString(), true);
                    }
                    else if (table["displayname"] == null && table["display_name"] == null)
                    {
                        Util.SetPluginDetailsElement(instance, "displayname", instance + "-" + Dns.GetHostName() + "." + IPGlobalProperties.GetIPGlobalProperties().DomainName, true);
                    }

                    // A msg from the plugin is passed on. Without one, any error_msg left from an
                    // earlier run is removed from the details.
                    if (table["msg"] != null)
                    {
                        regtable.Add("msg", table["msg"].ToString());
                    }
                    else
                    {
                        Util.RemovePluginDetailsElement(instance, "error_msg", true); //if there is no msg, then remove the error message from plugin details file.
                    }
                    Hashtable jsonResult = PluginUtil.GetPluginData(table);

                    // Valid data adds type, data and, if given, units. availability is not set
                    // here unless status supplies it below.
                    if (jsonResult != null && jsonResult.Keys.Count > 0)
                    {
                        regtable.Add("type", dirName);
                        regtable.Add("data", jsonResult);
                        if (table["units"] != null)
                            regtable.Add("units", table["units"]);
                    }
                    else
                    {
                        Global.log.PrintText("Script Output  " + output);
                        regtable.Add("availability", "0");
                        regtable.Add("type", dirName);

                        if (!regtable.ContainsKey("msg"))
                        {
                            regtable.Add("msg", "Data is empty or not in key value pair format");
                            Util.SetPluginDetailsElement(instance, "error_msg", "Data is empty or not in key value pair format", true);
                        }
                        else
                        {
                            Util.SetPluginDetailsElement(instance, "error_msg", table["msg"].ToString(), true);
                       
                        }
                    }
                    // An explicit status from the plugin overrides any availability set above.
                    if (table["status"] != null)
                    {
                        regtable["availability"] = table["status"].ToString();
                    }

                }
                else
                {
                    Global.log.PrintText("Script Output null ::  " + output, true);
                    regtable.Add("availability", "0");
                    regtable.Add("type", dirName);
                    if (!regtable.ContainsKey("msg"))
                    {
                        // In this literal, \\n is a backslash followed by n, not a line break. The
                        // raw output is appended after it.
                        String errorMessage = "Plugin output is empty or not in Json format \\n " + output;
                        regtable.Add("msg", errorMessage);
                        Util.SetPluginDetailsElement(instance, "error_msg", errorMessage, true);
                    }
                }

                String jresult = JSONFormatter.Instance.ToJSON(regtable);
                Global.log.PrintDebugText("DataCollection RegisterPlugin output for " + dirName + " - " + instance + " is " + jresult, true);
                // Writes this instance's result under its own name. The list of names is written
                // separately by RegisterPlugin once all instances finish.
                Util.WriteToFileReg(instance, jresult);


            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - DataCollection RunPluginandWriteToRegFile ......" + e.ToString(), true);
            }
            if (manualEvent != null)
                manualEvent.Set();
        }

        /// <summary>
        /// Runs one plugin or instance in data mode, builds the result table and writes it with
        /// Util.WriteToFile under instanceName. It uses the same version, heartbeat and msg rules
        /// as registration, with these differences: the result always carries a version,
        /// availability is "1" when data is present, and units are included only when the version
        /// has changed. reset is null from RunPluginandWriteToFile, which sets its own event.
        /// </summary>
        private void RunInstanceAndWriteToFile(String file, String dirName, String instanceName, Hashtable instancedata, ManualResetEvent reset)
        {
            try
            {
                Global.log.PrintText("RunPluginandWritetoFile :: " + dirName + " - " + instanceName);
                Hashtable datatable = new Hashtable();
                // The timeout is read from the details without the register flag and must parse as
                // an integer. Passing false runs the plugin in data mode.
                String output = PluginUtil.RunPlugin(file, instancedata, int.Parse(Util.GetPluginDetailsElement(instanceName, "timeout")), false);
                Hashtable table = JSONFormatter.Instance.ToObject(output) as Hashtable;
                Global.log.PrintDebugText(JSONFormatter.Instance.ToJSON(table));

                if (table != null)
                {
                    if (table["plugin_version"] != null && !Util.GetPluginDetailsElement(instanceName, "version").Equals(table["plugin_version"].ToString()))
                    {
                        Util.SetPluginDetailsElement(instanceName, "version", table["plugin_version"].ToString());
                        // units are added only inside the version-changed branches. A run whose
                        // version matches the stored one sends no units.
                        if (table["units"] != null)
                            datatable.Add("units", table["units"]);
                    }
                    else if (table["version"] != null && !Util.GetPluginDetailsElement(instanceName, "version").Equals(table["version"].ToString()))
                    {
                        Util.SetPluginDetailsElement(instanceName, "version", table["version"].ToString());
                        if (table["units"] != null)
                            datatable.Add("units", table["units"]);
                    }

                    // The version in the result falls back from plugin_version to version to the
                    // value stored in the details, so it is always present.
                    if (table["plugin_version"] != null)
                    {
                        datatable.Add("version", table["plugin_version"]);
                    }
                    else if (table["version"] != null)
                    {
                        datatable.Add("version", table["version"]);
                    }
                    else
                    {
                        datatable.Add("version", Util.GetPluginDetailsElement(instanceName, "version"));
                    }

                    if (table["heartbeat"] != null && !Util.GetPluginDetailsElement(instanceName, "heartbeat").Equals(table["heartbeat"].ToString()))
                    {
                        Util.SetPluginDetailsElement(instanceName, "heartbeat", table["heartbeat"].ToString());
                    }
                    else if (table["heartbeat_required"] != null && !Util.GetPluginDetailsElement(instanceName, "heartbeat").Equals(table["heartbeat_required"].ToString()))
                    {
                        Util.SetPluginDetailsElement(instanceName, "heartbeat", table["heartbeat_required"].ToString());
                    }
                    if (table["msg"] != null)
                    {
                        datatable.Add("msg", table["msg"].ToString());
                    }
                    else
                    {
                        Util.RemovePluginDetailsElement(instanceName, "error_msg"); //if there is no msg, then remove the error message from plugin details file.
                    }
                    Hashtable jsonResult = PluginUtil.GetPluginData(table);

                    // Unlike registration, a successful run sets availability "1". type is added
                    // only in the failure paths.
                    if (jsonResult != null && jsonResult.Keys.Count > 0)
                    {
                        datatable.Add("availability", "1");
                        datatable.Add("data", jsonResult);
                    }
                    else
                    {
                        Global.log.PrintText(JSONFormatter.Instance.ToJSON(table));
                        datatable.Add("availability", "0");
                        datatable.Add("type", dirName);
                        if (!datatable.ContainsKey("msg"))
                        {
                            datatable.Add("msg", "Data is empty or not in key value pair format");
                            Util.SetPluginDetailsElement(instanceName, "error_msg", "Data is empty or not in key value pair format", false);
                        }
                        else
                        {
                            Util.SetPluginDetailsElement(instanceName, "error_msg", table["msg"].ToString(), false);
                        }
                    }
                    // An explicit status from the plugin overrides the availability chosen above.
                    if (table["status"] != null)
                    {
                        datatable["availability"] = table["status"].ToString();
                    }

                }
                else
                {
                    datatable.Add("type", dirName);
                    datatable.Add("availability", "0");
                    if (!datatable.ContainsKey("msg"))
                    {
                        // Same as registration: \\n is a literal backslash and n, followed by the
                        // raw output.
                        String errorMessage = "Plugin output is empty or not in Json format \\n " + output;
                        datatable.Add("msg", errorMessage);
                        Util.SetPluginDetailsElement(instanceName, "error_msg", errorMessage, false);
                    }
                }
                String jretresult = JSONFormatter.Instance.ToJSON(datatable);
                Global.log.PrintDebugText("DataCollection RunPluginAndWritetoFile output for " + dirName + " - " + instanceName + " is " + jretresult);
                Util.WriteToFile(instanceName, jretresult);


            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - DataCollection RunPluginandWriteToRegFileRegDC ......" + e.ToString(), true);
            }

            if (reset != null)
                reset.Set();
        }
        /// <summary>
        /// Thread-pool job for one plugin folder during registration. It checks that a file named
        /// after the folder exists and has a supported extension; otherwise it records the error in
        /// details, pluginReg and the registration file. For plugins with instances it queues one
        /// RunPluginandWriteToRegFile per eligible instance and waits for them on this pool thread.
        /// A plugin without instances is registered directly on this thread. manualEvent is set
        /// after the catch, so RegisterPlugin's wait always ends.
        /// </summary>
        public void RunPluginandWriteForReg(Object taskobj)
        {
            TaskObject t_obj = (TaskObject)taskobj;
            String pluginPath = t_obj.pluginPath;
            ManualResetEvent manualEvent = t_obj.manualEvent;
            try
            {
                Global.log.PrintText("RunPluginandWriteToRegFile " + pluginPath, true);
                List<ManualResetEvent> manualevents = new List<ManualResetEvent>();
                if (Directory.Exists(pluginPath))
                {
                    String dirName = Path.GetFileName(pluginPath);
                    Global.log.PrintText("RunPluginandWriteToRegFile " + dirName, true);
                    String[] pluginFile = Directory.GetFiles(pluginPath, dirName + ".*");
                    if (pluginFile.Length > 0)
                    {

                        Hashtable instanceTable = null;
                        // The config is always re-read here, so instances added to it since the
                        // last pass are seen.
                        Util.ReadConfFile(dirName, pluginPath + "\\" + dirName);
                        if (Global.pluginConfig.ContainsKey(dirName))
                            instanceTable = Global.pluginConfig[dirName] as Hashtable;

                        int i = 0;

                        String file = String.Empty;


                        // Same selection as the data path: the first file, in GetFiles order, with
                        // one of the seven case-sensitive supported extensions.
                        for (; i < pluginFile.Length; i++)
                        {
                            if (Path.GetExtension(pluginFile[i]).Equals(".bat") || Path.GetExtension(pluginFile[i]).Equals(".ps1") || Path.GetExtension(pluginFile[i]).Equals(".dll") || Path.GetExtension(pluginFile[i]).Equals(".vbs") ||
                                Path.GetExtension(pluginFile[i]).Equals(".js") || Path.GetExtension(pluginFile[i]).Equals(".py") || Path.GetExtension(pluginFile[i]).Equals(".pyw"))
                            {
                                file = pluginFile[i];
                                break;
                            }
                        }
                        if (!String.IsNullOrEmpty(file))
                        {

                            if (AppDomain.CurrentDomain.RelativeSearchPath == null || (!AppDomain.CurrentDomain.RelativeSearchPath.EndsWith("PluginsLink\\" + dirName)
                            && !AppDomain.CurrentDomain.RelativeSearchPath.Contains("PluginsLink\\" + dirName + ";")))
                                AppDomain.CurrentDomain.AppendPrivatePath("PluginsLink\\" + dirName);
                            if (instanceTable != null)
                            {

                                foreach (String instance in instanceTable.Keys)
                                {
                                    Global.log.PrintText(dirName + " - " + instance + " Plugin Count :: " + pluginCount, true);
                                    // The limit is checked before each instance. Example:
                                    // maxplugins 10 and pluginFiles.Count 9 start the counter at
                                    // 9. The first new instance is queued and raises it to 10, and
                                    // the next new instance goes to the limit branch.
                                    if (pluginCount < Global.maxplugins)
                                    {
                                        // An instance is registered only if it is not already
                                        // runnable and its status is none of "5", "3" or "0".
                                        if (!Global.pluginFiles.ContainsKey(instance) && !Util.GetPluginDetailsElement(instance, "status", true).Equals("5") && !Util.GetPluginDetailsElement(instance, "status", true).Equals("3") && !Util.GetPluginDetailsElement(instance, "status", true).Equals("0"))
                                        {
                                            pluginCount++;
                                            ManualResetEvent manualEventReg = new ManualResetEvent(false);
                                            TaskObject t_obj_instance = new TaskObject(file, dirName, instance, instanceTable[instance] as Hashtable, manualEventReg);
                                            // Each instance gets its own event. The wait below
                                            // holds this pool thread until all of them finish.
                                            ThreadPool.QueueUserWorkItem(new WaitCallback(RunPluginandWriteToRegFile), t_obj_instance);

                                            manualevents.Add(manualEventReg);
                                        }
                                        else
                                        {
                                            Global.log.PrintText("RunPluginandWriteToRegFile :: Skip :: instance :: " + dirName + " :: " + instance, true);
                                        }

                                    }
                                    else
                                    {
                                        // Over the limit, the error is recorded for instances not
                                        // already runnable and not in status "5" or "3". Status
                                        // "0" is not excluded here, unlike the queue condition
                                        // above.
                                        if (!Global.pluginFiles.ContainsKey(instance) && !Util.GetPluginDetailsElement(instance, "status", true).Equals("5") && !Util.GetPluginDetailsElement(instance, "status", true).Equals("3"))
                                        {
                                            Util.AddPluginDetails(dirName, instance, "Reached maximum number of plugins - Instance");
                                            Global.log.PrintText("Reached maximum number of plugins ..... Plugin name:  " + dirName + "  " + instance, true);
                                            Util.WriteToPluginDetails(true);
                                            Global.pluginReg.Add(instance);
                                            // A fixed JSON message is written in place of a plugin
                                            // result, so the instance still appears in the
                                            // registration output.
                                            Util.WriteToFileReg(instance, "{\"msg\":\"Reached maximum number of plugins\"}");
                                        }
                                    }
                                }
                                foreach (ManualResetEvent manual in manualevents)
                                {
                                    manual.WaitOne();
                                    manual.Close();
                                }

                                manualevents.Clear();
                            }
                            else
                            {
                                Global.log.PrintDebugText(dirName + " Plugin Count :: " + pluginCount, true);
                                if (pluginCount < Global.maxplugins)
                                {
                                    // Single-plugin case: the folder name is also the instance
                                    // name, and a status of "0" does not block registration here.
                                    if (!Global.pluginFiles.ContainsKey(dirName) && !Util.GetPluginDetailsElement(dirName, "status", true).Equals("5") && !Util.GetPluginDetailsElement(dirName, "status", true).Equals("3"))
                                    {
                                        pluginCount++;
                                        TaskObject t_obj_instance = new TaskObject(file, dirName, dirName, null, null);
                                        // Called directly with a null event, so the registration
                                        // finishes before this work item signals its own event.
                                        RunPluginandWriteToRegFile(t_obj_instance);


                                    }
                                    else
                                    {
                                        Global.log.PrintText("RunPluginandWriteToRegFile :: Skip :: " + dirName, true);
                                    }
                                }
                                else
                                {
                                    if (!Global.pluginFiles.ContainsKey(dirName) && !Util.GetPluginDetailsElement(dirName, "status", true).Equals("5") && !Util.GetPluginDetailsElement(dirName, "status", true).Equals("3"))
                                    {

                                        Util.AddPluginDetails(dirName, dirName, "Reached maximum number of plugins");
                                        Global.log.PrintText("Reached maximum number of plugins ..... Plugin name:  " + dirName, true);
                                        Util.WriteToPluginDetails(true);
                                        Global.pluginReg.Add(dirName);
                                        Util.WriteToFileReg(dirName, "{\"msg\":\"Reached maximum number of plugins\"}");

                                    }
                                }
                            }
                        }
                        else
                        {
                            // Reached when files named after the folder exist but none has a
                            // supported extension. The folder is recorded as its own instance with
                            // this error.
                            Util.AddPluginDetails(dirName, dirName, "Plugin file type not supported ");
                            Global.log.PrintText("The Plugin format not supported ..... Plugin name: " + dirName, true);
                            Util.WriteToPluginDetails(true);
                            Global.pluginReg.Add(dirName);
                            Util.WriteToFileReg(dirName, "{\"msg\":\"Plugin file type not supported\"}");
                        }
                    }
                    else
                    {
                        // No file in the folder is named after it, so nothing can run. The error
                        // is recorded under the folder name.
                        Util.AddPluginDetails(dirName, dirName, "Plugin file and Directory name is different");
                        Global.log.PrintText("Plugin file and Directory name is different ..... Plugin name:  " + dirName, true);
                        Util.WriteToPluginDetails(true);
                        Global.pluginReg.Add(dirName);
                        Util.WriteToFileReg(dirName, "{\"msg\":\"Plugin file and Directory name is different\"}");
                    }

                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("PluginError - DataCollection RunPluginandWriteToRegFile ......" + e.ToString(), true);
            }
            manualEvent.Set();
        }
    }
}
