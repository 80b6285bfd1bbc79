/*
 * Keeps a table of per-plugin details (Global.pluginDetails, plugin name to a Hashtable of string
 * settings) in memory and mirrors it to a UTF-16 JSON file. Around that table it reads agent
 * limits, writes plugin output and registration files, decides when plugins must be registered
 * again, and schedules plugins whose status is "0". It also reads plugin config files, encrypting
 * plain values and writing them back, builds command-line arguments per script type, and kills
 * process trees through WMI. detailsLock guards the details file and the add path, while
 * Global.pluginDetails itself is locked for in-memory changes. ReadConfFile uses Global.seckey,
 * which WaitForPluginKey fills.
 */
namespace PelveVik.Utils
{
	using System;
	using System.Text;
	using System.Runtime.InteropServices;
	using System.IO;
	using System.Diagnostics;
	using System.Collections;
	using System.Collections.Generic;
	using System.Management;

	internal static class Util
	{

		/// <summary>
		/// Held around reads and writes of the details file and by AddPluginDetails. Monitor locks
		/// are re-entrant, so AddPluginDetails can call WriteToPluginDetails, which takes it again
		/// on the same thread.
		/// </summary>
		public static object detailsLock = new object();
		/// <summary>
		/// Guards reads and rewrites of plugin config files in ReadConfFile.
		/// </summary>
		static object configLock = new object();

		/// <summary>
		/// Replaces Global.pluginDetails with the parsed file, or with an empty table when the file
		/// is absent. If the JSON parses to something other than an object, the `as` cast leaves
		/// the table null. Errors are only logged.
		/// </summary>
		internal static void ReadPluginDetails(bool register = false)
		{
			try
			{
				string json;
				lock (detailsLock)
				{
					if (File.Exists(Global.pluginDetailsPath))
					{
						json = File.ReadAllText(Global.pluginDetailsPath, Encoding.Unicode);
						Global.log.PrintText("PluginDetails   " + json, register);
						Global.pluginDetails = JSONAdaptor.JSONFormatter.Instance.ToObject(json) as Hashtable;
					}
					else
					{
						Global.pluginDetails = new Hashtable();
					}
				}
			}
			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util ReadPluginDetails " + e.ToString(), register);
			}
		}

		/// <summary>
		/// Returns String.Empty when the plugin or key is missing, or when any lookup throws.
		/// Callers can therefore call .Equals on the result without a null check.
		/// </summary>
		internal static string GetPluginDetailsElement(string name, string key, bool register = false)
		{

			try
			{
				Hashtable tempHash = Global.pluginDetails[name] as Hashtable;
				if (tempHash != null && tempHash.ContainsKey(key))
				{
					string value = tempHash[key].ToString();
					Global.log.PrintDebugText("GetPlugiDetailsElement Monitor Name:" + name + "   " + key + ":" + value, register);
					return value;
				}

			}
			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util GetPlugiDetailsElement " + e.ToString(), register);

			}

			return String.Empty;

		}

		/// <summary>
		/// Unlike GetPluginDetailsElement, there is no ContainsKey check. A missing key makes
		/// ToString throw on null; that is caught, logged to the register log, and String.Empty is
		/// returned.
		/// </summary>
		internal static string GetPluginDetailsElementReg(string name, string key)
		{

			try
			{
				Hashtable tempHash = Global.pluginDetails[name] as Hashtable;
				if (tempHash != null)
				{
					string value = tempHash[key].ToString();
					return value;

				}

			}
			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util GetPlugiDetailsElement " + e.ToString(), true);

			}

			return String.Empty;

		}

		/// <summary>
		/// Only updates plugins that already have an entry; an unknown name is silently ignored.
		/// Line breaks and tabs are stripped from the value, then the whole table is written to
		/// disk.
		/// </summary>
		internal static void SetPluginDetailsElement(String name, String key, string value, bool register = false)
		{
			try
			{
				value = RemoveNewLine(value);
				Hashtable tempHash = Global.pluginDetails[name] as Hashtable;
				if (tempHash != null)
				{
					if (tempHash.ContainsKey(key))
					{
						tempHash[key] = value;

					}
					else
					{
						tempHash.Add(key, value);
					}
					// The inner table was already changed in place above. This lock only covers
					// reassigning it into the shared table.
					lock (Global.pluginDetails)
					{
						Global.pluginDetails[name] = tempHash;
					}
					Global.log.PrintDebugText("SetPlugiDetailsElement Monitor Name:" + name + "    " + key + ":" + value, register);
					WriteToPluginDetails(register);
				}

			}

			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util SetPlugiDetailsElement " + e.ToString(), register);
			}


		}

		/// <summary>
		/// Serializes while holding the table's own lock, then writes under detailsLock. A null or
		/// empty table writes nothing, so the file keeps its previous contents. The target
		/// directory is created on demand.
		/// </summary>
		internal static void WriteToPluginDetails(bool register = false)
		{
			try
			{
				string json = String.Empty;
				if (Global.pluginDetails != null && Global.pluginDetails.Count > 0)
				{
					lock (Global.pluginDetails)
					{
						json = JSONAdaptor.JSONFormatter.Instance.ToJSON(Global.pluginDetails);
					}
					Global.log.PrintDebugText("PluginDetails   " + json, register);
					if (!Directory.Exists(Path.GetDirectoryName(Global.pluginDetailsPath)))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(Global.pluginDetailsPath));
					}
					lock (detailsLock)
					{
						File.WriteAllText(Global.pluginDetailsPath, json, Encoding.Unicode);
					}
				}

			}
			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util WriteToPluginDetails " + e.ToString(), register);

			}
		}

		/// <summary>
		/// The name comes from GetFileName, which also advances the per-plugin counter, even when
		/// jsonStr is empty and nothing is written.
		/// </summary>
		internal static void WriteToFile(string monitorName, string jsonStr)
		{
			try
			{

				string fileName = GetFileName(monitorName);
				if (!String.IsNullOrEmpty(jsonStr))
				{

					if (!Directory.Exists(Global.pluginDataDir))
					{
						Directory.CreateDirectory(Global.pluginDataDir);
					}
					// UnicodeEncoding(false, false) is little-endian UTF-16 without a byte-order
					// mark, unlike the details file, which Encoding.Unicode writes with one.
					File.WriteAllText(@fileName, jsonStr, new UnicodeEncoding(false, false));
					Global.log.PrintText("Util writeToFile Successfully written to " + fileName, false);
					Global.log.PrintDebugText("Util writeToFile " + jsonStr, false);


				}
				else
				{
					Global.log.PrintText("Util writeToFile Json is empty", false);
				}
			}
			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util writeToFile......" + e.ToString(), false);
			}
		}

		/// <summary>
		/// One file per monitor name: any existing file is deleted and rewritten rather than
		/// versioned like GetFileName's output.
		/// </summary>
		internal static void WriteToFileReg(string monitorName, string jsonStr)
		{
			try
			{

				string fileName = GetFileNameReg(monitorName);
				if (!String.IsNullOrEmpty(jsonStr))
				{
					if (!Directory.Exists(Global.pluginRegDir))
					{
						Directory.CreateDirectory(Global.pluginRegDir);
					}

					if (File.Exists(fileName))
					{
						File.Delete(fileName);

					}
					File.WriteAllText(@fileName, jsonStr, new UnicodeEncoding(false, false));
					Global.log.PrintText("Util writeToFileReg Successfully written to " + fileName, true);
					Global.log.PrintDebugText("Util writeToFileReg " + jsonStr, true);


				}
				else
				{
					Global.log.PrintText("Util writeToFileReg Json is empty", true);
				}
			}
			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util writeToFileReg......" + e.ToString(), true);
			}
		}

		/// <summary>
		/// Adds default settings for a new plugin and persists them. An existing entry is left
		/// untouched.
		/// </summary>
		internal static void AddPluginDetails(string dirName, string pluginName)
		{
			try
			{
				// one at a time, and written at once, so that a missing file starts a new table only once
				lock (detailsLock)
				{
					if (!Global.pluginDetails.ContainsKey(pluginName))
					{
						Hashtable configHash;
						// A missing or zero-length details file discards whatever is in memory, so
						// the new plugin starts a fresh table.
						if (!File.Exists(Global.pluginDetailsPath))
						{
							Global.pluginDetails = new Hashtable();
						}
						else
						{
							FileInfo fileInfo = new FileInfo(Global.pluginDetailsPath);
							if (fileInfo.Length <= 0)
							{
								Global.pluginDetails = new Hashtable();
							}


						}

						configHash = new Hashtable();
						configHash.Add("pluginkey", "NULL");
						configHash.Add("status", "2");
						configHash.Add("JsonCount", "0");
						configHash.Add("version", "1");
						configHash.Add("displayname", "");
						configHash.Add("heartbeat", "True");
						configHash.Add("pluginName", dirName);
						// timeout is stored as the numeric Global.scripttimeout, whereas every
						// other default is a string.
						configHash.Add("timeout", Global.scripttimeout);
						configHash.Add("dcinterval", Global.pollInterval.ToString());


						lock (Global.pluginDetails)
						{
							Global.pluginDetails.Add(pluginName, configHash);
						}
						// Called while detailsLock is still held; re-entry is allowed on the same
						// thread.
						WriteToPluginDetails(true);

					}
				}

			}
			catch (Exception e)
			{

				Global.log.PrintText("PluginError - Util AddPluginDetails....." + e.ToString(), false);

			}


		}

		/// <summary>
		/// Same as the two-argument overload, but also records error_msg. Only a missing file
		/// resets the table; a zero-length file does not.
		/// </summary>
		internal static void AddPluginDetails(string dirName, string pluginName, string error)
		{
			try
			{
				// one at a time, and written at once, so that a missing file starts a new table only once
				lock (detailsLock)
				{
					if (!Global.pluginDetails.ContainsKey(pluginName))
					{
						if (!File.Exists(Global.pluginDetailsPath))
						{
							Global.pluginDetails = new Hashtable();
						}

						Hashtable configHash = new Hashtable();
						configHash.Add("pluginkey", "NULL");
						configHash.Add("status", "2");
						configHash.Add("JsonCount", "0");
						configHash.Add("version", "1");
						configHash.Add("displayname", "");
						configHash.Add("heartbeat", "True");
						configHash.Add("error_msg", error);
						configHash.Add("pluginName", dirName);
						configHash.Add("timeout", Global.scripttimeout);
						configHash.Add("dcinterval", Global.pollInterval.ToString());

						lock (Global.pluginDetails)
						{
							Global.pluginDetails.Add(pluginName, configHash);
						}
						WriteToPluginDetails(true);

					}
				}
			}
			catch (Exception e)
			{

				Global.log.PrintText("PluginError - Util AddPluginDetails....." + e.ToString(), false);

			}


		}

		/// <summary>
		/// With killCurrentProcess false, only descendants are killed and the process itself is
		/// left running. A process that has already exited is skipped.
		/// </summary>
		internal static void KillProcessTree(Process process, bool killCurrentProcess = true)
		{
			try
			{
				if (!process.HasExited)
				{

					if (killCurrentProcess)
					{
						KillProcessAndChildren(process.Id);
					}
					else
					{
						KillProcessChildren(process.Id);

					}
				}

			}
			catch (Exception ex)
			{
				Global.log.PrintText("PluginError - Util KillProcessTree....." + ex.Message, false);
			}
		}

		/// <summary>
		/// Loads agent limits from the plugin info file, falling back to defaults per key. When the
		/// file is missing, the four numeric limits get fixed defaults and disablePlugin is not
		/// touched.
		/// </summary>
		internal static void ReadPluginInfo()
		{
			try
			{
				if (File.Exists(Global.pluginInfoPath))
				{
					string json = File.ReadAllText(Global.pluginInfoPath, Encoding.Unicode);
					Global.log.PrintText("PluginInfo   " + json, false);
					Hashtable tempHash = JSONAdaptor.JSONFormatter.Instance.ToObject(json) as Hashtable;
					if (tempHash["maxplugins"] != null)
					{
						Global.maxplugins = 5000;

					}
					else
					{
						Global.maxplugins = 5000;
					}
					// Convert.ToInt32 throws on a non-numeric value. The catch then skips every
					// setting after this one.
					if (tempHash["maxthreads"] != null)
					{
						Global.maxthreads = Convert.ToInt32(tempHash["maxthreads"]);
					}
					else
					{
						Global.maxthreads = 5;
					}

					if (tempHash["dlltimeout"] != null)
					{
						Global.dlltimeout = Convert.ToInt32(tempHash["dlltimeout"]);
					}
					else
					{
						Global.dlltimeout = 30;
					}


					if (tempHash["scripttimeout"] != null)
					{
						Global.scripttimeout = Convert.ToInt32(tempHash["scripttimeout"]);

					}
					else
					{
						Global.scripttimeout = 30;
					}
					if (tempHash["DisablePlugin"] != null)
					{
						Global.disablePlugin = tempHash["DisablePlugin"].ToString();

					}
					else
					{
						Global.disablePlugin = "NO";
					}



				}
				else
				{
					Global.maxplugins = 50;
					Global.maxthreads = 5;
					Global.dlltimeout = 30;
					Global.scripttimeout = 30;
				}

			}
			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util ReadPluginInfo " + e.ToString(), false);
			}
		}


		/// <summary>
		/// Removes one setting from a plugin's entry and rewrites the file. A missing plugin or key
		/// does nothing.
		/// </summary>
		internal static void RemovePluginDetailsElement(String name, String key, bool register = false)
		{
			try
			{
				Hashtable tempHash = Global.pluginDetails[name] as Hashtable;
				if (tempHash != null && tempHash.ContainsKey(key))
				{
					tempHash.Remove(key);
					Global.pluginDetails[name] = tempHash;
					Global.log.PrintText("RemovePlugiDetailsElement Monitor Name:" + name + "    " + key, register);
					WriteToPluginDetails(register);

				}

			}

			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util SetPlugiDetailsElement " + e.ToString(), register);
			}


		}

		/// <summary>
		/// Builds "Plugin_&lt;pluginkey&gt;_&lt;UTC ms since 1970&gt;_&lt;counter&gt;.txt" in the
		/// data directory. For example, counter 7 yields "..._7.txt" and the counter becomes 8.
		/// </summary>
		static string GetFileName(string monitorName)
		{
			string fileName = String.Empty;
			try
			{
				fileName = Global.pluginDataDir + "Plugin_" + GetPluginDetailsElement(monitorName, "pluginkey") + "_" + (long)(DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalMilliseconds + "_" + Global.pluginFiles[monitorName] + ".txt";

				// The counter uses the value from before this step and cycles 0 to 2500. At 2500
				// it resets to 0 instead of incrementing, so the next name ends in "_0".
				if (Global.pluginFiles[monitorName] == 2500)
				{
					Global.pluginFiles[monitorName] = 0;
				}
				else
				{
					Global.pluginFiles[monitorName]++;
				}
				Global.log.PrintDebugText("Util GetFileName FileName is " + fileName, false);
			}
			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util GetFileName " + e.ToString(), false);
			}

			return fileName;

		}

		/// <summary>
		/// Registration output path: the monitor name plus ".txt" in the registration directory.
		/// </summary>
		static string GetFileNameReg(string monitorName)
		{
			string fileName = String.Empty;
			try
			{

				fileName = Global.pluginRegDir + monitorName + ".txt";
				Global.log.PrintDebugText("Util GetFileNameReg FileName is " + fileName, true);
			}
			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util GetFileNameReg " + e.ToString(), false);
			}

			return fileName;

		}

		/// <summary>
		/// Depth-first: each child found by WMI ParentProcessID is killed, with its own children,
		/// before the parent.
		/// </summary>
		static void KillProcessAndChildren(int pid)
		{
			try
			{
				string queryStr = "Select * From Win32_Process Where ParentProcessID=" + pid;
				using (ManagementObjectSearcher processSearcher = new ManagementObjectSearcher(queryStr))
				using (ManagementObjectCollection processCollection = processSearcher.Get())
				{
					foreach (ManagementObject mo in processCollection)
					{
						var processID = Convert.ToInt32(mo["ProcessID"]);
						Global.log.PrintText("KillProcessAndChildren :: " + mo["Name"], false);
						// Child IDs of 10 or less are logged and not recursed into or killed.
						if (processID > 10)
						{
							KillProcessAndChildren(processID);
						}
						else
						{
							Global.log.PrintText("KillProcessAndChildren :: skipping process " + processID, false);
						}

					}
				}

				// Separate try, so a parent that has already gone still lets the outer call finish
				// normally.
				try
				{
					Process proc = Process.GetProcessById(pid);
					Global.log.PrintDebugText("KillProcessAndChildren " + proc.ProcessName, false);
					proc.Kill();
				}
				catch (Exception e)
				{
					Global.log.PrintText("PluginError - KillProcessAndChildren.... " + e.Message, false);

				}
			}
			catch (Exception ex)
			{
				Global.log.PrintText("PluginError - Util KillProcessAndChildren.... " + ex.ToString(), false);
			}
		}

		/// <summary>
		/// Kills each direct child with its descendants, but never the given process.
		/// </summary>
		static void KillProcessChildren(int pid)
		{

			try
			{
				string queryStr = "Select * From Win32_Process Where ParentProcessID=" + pid;
				using (ManagementObjectSearcher processSearcher = new ManagementObjectSearcher(queryStr))
				using (ManagementObjectCollection processCollection = processSearcher.Get())
				{
					foreach (ManagementObject mo in processCollection)
					{
						KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
					}
				}
			}

			catch (Exception ex)
			{
				Global.log.PrintText("PluginError - KillProcessChildren.... " + ex.ToString(), false);
			}
		}

		/// <summary>
		/// Drops plugins whose recorded directory no longer exists under the plugin folder. It then
		/// rewrites the file and sets SendPluginInventory to TRUE in the registry.
		/// </summary>
		internal static void UpdatePluginDetails()
		{

			try
			{
				Global.log.PrintText("In UpdatePluginDetails...", true);
				ArrayList ar = new ArrayList();

				ICollection c = Global.pluginDetails.Keys;

				// Keys are gathered first and removed afterwards, because removing from a
				// Hashtable while enumerating its Keys throws InvalidOperationException.
				foreach (string k in c)
				{
					var dirName = GetPluginDetailsElement(k, "pluginName");
					if (!Directory.Exists(Global.pluginfileDir + dirName))
					{
						ar.Add(k);
					}
				}
				if (ar.Count > 0)
				{
					foreach (string k in ar)
					{

						lock (Global.pluginDetails)
						{
							Global.pluginDetails.Remove(k);
						}
					}

					WriteToPluginDetails(true);
					RegistryUtil.WriteReg(Global.monAgentKeyPath, "SendPluginInventory", "TRUE");
				}

			}
			catch (Exception e)
			{
				Global.log.PrintText("PluginError - UpdatePluginDetails.... " + e.ToString(), false);

			}
		}

		/// <summary>
		/// Returns true on the first reason to register again, checked in order: the registry
		/// reload flag, a missing details file, a newer plugin folder time, per-plugin-directory
		/// checks, and finally more plugin folders than entries. Each true result moves
		/// Global.pluginDirLastChange forward, so the same change is not reported twice.
		/// </summary>
		internal static bool CheckPluginForRegister()
		{

			int pluginCount = 0;

			string value = RegistryUtil.ReadReg(Global.monAgentKeyPath, "isPluginReload");
			if (!String.IsNullOrEmpty(value) && value.Equals("TRUE"))
			{
				// The flag is reset to FALSE, so one reload request triggers at most once.
				RegistryUtil.WriteReg(Global.monAgentKeyPath, "isPluginReload", "FALSE");
				Global.pluginDirLastChange = DateTime.Now;
				Global.log.PrintText("CheckPluginForRegister :: PluginReload", true);
				return true;
			}

			if (!File.Exists(Global.pluginDetailsPath))
			{
				Global.pluginDirLastChange = DateTime.Now;
				Global.log.PrintText("CheckPluginForRegister :: Detail File Missing", true);
				return true;
			}

			if (Global.pluginDirLastChange < Directory.GetLastWriteTime(Global.pluginfileDir))
			{
				Global.pluginDirLastChange = Directory.GetLastWriteTime(Global.pluginfileDir);
				// Pruning entries for deleted directories happens only on this branch.
				UpdatePluginDetails();
				Global.log.PrintText("CheckPluginForRegister :: Plugin Directory time change ", true);
				return true;
			}

			string[] dirs = Directory.GetDirectories(Global.pluginfileDir);
			foreach (string dir in dirs)
			{
				try
				{
					var dirName = Path.GetFileName(dir);
					if (!dirName.Equals("PluginDetails") && !dirName.Equals("PluginsReference"))
					{
						pluginCount++;
						// && binds tighter than ||: a directory qualifies if it has a .json or
						// .cfg file. It also qualifies if it is unknown to pluginFiles and its
						// status is neither "5" nor "3". A missing entry gives "" from
						// GetPluginDetailsElementReg, which passes both status tests.
						if (File.Exists(dir + "\\" + dirName + ".json") || File.Exists(dir + "\\" + dirName + ".cfg") || !Global.pluginFiles.ContainsKey(dirName) && !GetPluginDetailsElementReg(dirName, "status").Equals("5") && !GetPluginDetailsElementReg(dirName, "status").Equals("3"))
						{
							// MinValue means no baseline has been taken since start, so the first
							// qualifying directory always triggers.
							if (Global.pluginDirLastChange == DateTime.MinValue)
							{
								Global.pluginDirLastChange = DateTime.Now;
								Global.log.PrintText("CheckPluginForRegister :: Instance :: First Plugin", true);
								return true;

							}

							if (Global.pluginDirLastChange < Directory.GetLastWriteTime(dir))
							{
								Global.pluginDirLastChange = Directory.GetLastWriteTime(dir);
								// The baseline becomes the newest of the directory time and its
								// plugin files, so files written together with the directory do
								// not trigger again on the next call.
								var fileArray = Directory.GetFiles(dir, dirName + ".*");
								if (fileArray.Length > 0)
								{
									foreach (string file in fileArray)
									{
										if (Global.pluginDirLastChange < File.GetLastWriteTime(file))
										{
											Global.pluginDirLastChange = File.GetLastWriteTime(file);
										}

									}
								}
								Global.log.PrintText("CheckPluginForRegister :: Instance :: Time Change", true);


								return true;
							}

							var pluginFiles = Directory.GetFiles(dir, dirName + ".*");
							if (pluginFiles.Length > 0)
							{
								foreach (string file in pluginFiles)
								{
									if (Global.pluginDirLastChange < File.GetLastWriteTime(file))
									{
										Global.pluginDirLastChange = File.GetLastWriteTime(file);
										Global.log.PrintText("CheckPluginForRegister :: Instance :: Instance file time change", true);
										return true;

									}
								}
							}
						}
					}
					else if (dirName.Equals("PluginDetails"))
					{
						if (Global.pluginDirLastChange == DateTime.MinValue)
						{
							Global.pluginDirLastChange = DateTime.Now;
							Global.log.PrintText("CheckPluginForRegister :: Instance :: PluginDetails Restart", true);
							return true;

						}

						if (Global.pluginDirLastChange < Directory.GetLastWriteTime(dir))
						{
							Global.pluginDirLastChange = Directory.GetLastWriteTime(dir);

							Global.log.PrintText("CheckPluginForRegister :: Instance :: PluginDetails time change", true);


							return true;
						}
					}
				}

				catch (Exception e)
				{
					// Failures are logged per directory and the scan moves on to the next one.
					Global.log.PrintText("PluginError - Util CheckPluginForRegister......" + e.ToString(), true);
				}

			}
			// pluginCount counts every folder except PluginDetails and PluginsReference, whether
			// or not it qualified above.
			if (Global.pluginDetails != null && Global.pluginDetails.Count < pluginCount)
			{
				Global.log.PrintText("CheckPluginForRegister :: Plugin Folder Count is high", true);
				return true;
			}



			return false;

		}

		/// <summary>
		/// Converts nested Hashtables to nested dictionaries recursively. The match is on the exact
		/// type Hashtable, and other values are copied as they are. A non-string key throws, is
		/// logged, and the dictionary built so far is returned.
		/// </summary>
		internal static Dictionary<String, object> HashToDictionary(Hashtable dataHash)
		{
			Dictionary<String, object> resultHash = new Dictionary<String, object>();
			try
			{
				foreach (string key in dataHash.Keys)
				{
					if (dataHash[key] != null && dataHash[key].GetType() == typeof(Hashtable))
					{
						resultHash.Add(key, HashToDictionary(dataHash[key] as Hashtable));
					}
					else
					{
						resultHash.Add(key, dataHash[key]);
					}
				}
			}
			catch (Exception e)
			{
				Global.log.PrintText("HashToDictionary - failed......" + e.ToString(), true);
			}

			return resultHash;
		}

		/// <summary>
		/// A .cfg file takes precedence over .json at the same base path. Nothing happens when
		/// neither exists.
		/// </summary>
		internal static void ReadConfFile(string pluginName, string configPath)
		{
			Dictionary<string, object> temp = null;
			Dictionary<string, object> tempDict = null;
			Hashtable conf = null;
			Hashtable dataHash = null;
			bool isEncryptedData = false;
			bool isJson = false;
			string data = string.Empty;
			Dictionary<String, object> tempHash = null;
			try
			{
				if (File.Exists(configPath + ".cfg"))
				{
					configPath = configPath + ".cfg";
					isJson = false;
				}
				else
				{
					configPath = configPath + ".json";
					isJson = true;
				}
				if (File.Exists(configPath))
				{
					if (isJson)
					{
						lock (configLock)
						{
							data = File.ReadAllText(configPath);
						}
						Global.log.PrintDebugText("ReadConfFile  " + configPath, true);
						if (!string.IsNullOrEmpty(data))
						{
							if (Global.pluginConfig.ContainsKey(pluginName))
							{
								Hashtable oldConfDataHash = Global.pluginConfig[pluginName] as Hashtable;
								if (oldConfDataHash != null)
								{
									string oldConfData = JSONAdaptor.JSONFormatter.Instance.ToJSON(oldConfDataHash);
									// Unchanged JSON text, compared to the cached config
									// serialized back, ends the call without touching cache or
									// file.
									if (oldConfData == data)
									{
										return;
									}
								}
							}
							var jsonConf = JSONAdaptor.JSONFormatter.Instance.ToObject(data) as Hashtable;
							if (jsonConf != null)
							{
								tempHash = HashToDictionary(jsonConf);
							}
						}
					}
					else
					{
						lock (configLock)
						{
							tempHash = ConfigParser.ConfigToHashTable(configPath);
						}
					}
					if (tempHash != null)
					{
						dataHash = new Hashtable();
						tempDict = new Dictionary<string, object>();
						// Only values that are tables are carried over. Top-level entries that are
						// not tables are left out of both the cache and the rewritten file.
						foreach (string k in tempHash.Keys)
						{
							if (tempHash[k] != null && (tempHash[k].GetType() == typeof(Hashtable) || tempHash[k].GetType() == typeof(Dictionary<string, object>)))
							{
								temp = new Dictionary<string, object>();
								conf = new Hashtable();
								// Values arrive as dictionaries, because JSON input went through
								// HashToDictionary. temp collects what is written back, and conf
								// collects plain values for the cache.
								var dicConfigHash = tempHash[k] as Dictionary<string, object>;
								foreach (string key in dicConfigHash.Keys)
								{
									/****************** Encrypting the key which is not encrypted *********************/
									if (!key.StartsWith("encrypted_") && !key.StartsWith("encrypted."))
									{
										// A plain key is stored as "encrypted.<key>" with its
										// SHA-256-keyed ciphertext, but the cache keeps the clear
										// value. For example, {"db":{"user":"u"}} is written back
										// as {"db":{"encrypted.user":"..."}}, and the cache holds
										// db.user = "u".
										isEncryptedData = true;
										var encValue = AES.Encrypt(dicConfigHash[key] as string, Global.seckey, Constants.cryptographicHash.sha256);
										if (!string.IsNullOrEmpty(encValue))
										{
											temp.Add("encrypted." + key, encValue);
										}
										else
										{
											temp.Add(key, Convert.ToString(dicConfigHash[key]));
										}
										conf.Add(key, Convert.ToString(dicConfigHash[key]));
									}
									/****************** Encrypting the key which is not encrypted *********************/
									/****************** Decrypting the encrypted_ key if it is decrytable *************/
									else if (key.StartsWith("encrypted_"))
									{
										// An "encrypted_" key is decrypted with the MD5 variant
										// and re-encrypted under "encrypted.<name>". If decryption
										// fails, the original entry stays in the file as a string
										// and nothing is cached for it.
										isEncryptedData = true;
										temp.Add(key, dicConfigHash[key]);
										var decValue = AES.Decrypt(dicConfigHash[key] as string, Global.seckey, Constants.cryptographicHash.md5);
										if (!string.IsNullOrEmpty(decValue))
										{
											var tempKey = key.Replace("encrypted_", "");
											var encValue = AES.Encrypt(decValue, Global.seckey, Constants.cryptographicHash.sha256);
											if (!string.IsNullOrEmpty(encValue))
											{
												if (temp.ContainsKey(key))
												{
													temp.Remove(key);
												}
												temp.Add("encrypted." + tempKey, encValue);
											}
											else
											{
												temp.Add(tempKey, decValue);
											}
											conf.Add(tempKey, decValue);
										}
										else
										{
											temp[key] = Convert.ToString(dicConfigHash[key]);
										}
									}
									/****************** Decrypting the encrypted_ key if it is decrytable *************/
									else
									{
										temp.Add(key, dicConfigHash[key]);
										// Already in the "encrypted." form: the file entry is kept
										// as it is, and the cache gets the decrypted value under
										// the name without the prefix.
										conf.Add(key.Replace("encrypted.", ""), AES.Decrypt(dicConfigHash[key] as string, Global.seckey, Constants.cryptographicHash.sha256));
									}

								}
								dataHash.Add(k, conf);
								tempDict.Add(k, temp);
							}
						}
						// A file holding only "encrypted." keys does not replace an existing cache
						// entry. It only fills the cache when the plugin has none yet.
						if (isEncryptedData || !Global.pluginConfig.ContainsKey(pluginName))
						{
							Global.pluginConfig[pluginName] = dataHash;
						}
						// The file is rewritten only when some key was converted. After one
						// rewrite every key has the "encrypted." form, so later reads leave the
						// file alone.
						if (isEncryptedData)
						{
							lock (configLock)
							{
								if (isJson)
								{
									File.WriteAllText(configPath, JSONAdaptor.JSONFormatter.Instance.ToJSON(tempDict));
								}
								else
								{
									ConfigParser.HashTableToconfig(tempDict, configPath);

								}
							}
						}
					}
					else
					{
						Global.log.PrintText("ReadConfFile :: empty tempHash", false);
					}
				}

			}
			catch (Exception e)
			{
				Global.log.PrintText("PluginError - Util ReadConfFile......" + e.ToString(), true);

			}

		}

		/// <summary>
		/// Each pair becomes " " + prefix + key + separator + wrapped value + suffix, in Hashtable
		/// enumeration order. For {"host":"a"}, .ps1 gives " -host 'a'" and .bat gives "
		/// \"host=a\"". .dll gives " \"host\":\"a\",", and .py gives " --host=\"a\"". An
		/// unrecognised extension gives " hosta".
		/// </summary>
		internal static string CreateArgStr(Hashtable argHash, string extension)
		{
			string tempArgStr = String.Empty;
			string argPrefix = String.Empty;
			string quotesSuffix = String.Empty;
			string argSeparator = String.Empty;
			string valueWrapper = String.Empty;
			string tempKey = String.Empty;
			try
			{
				if (argHash != null && !String.IsNullOrEmpty(extension))
				{
					if (extension == ".bat")
					{
						argPrefix = "\"";
						argSeparator = "=";
						valueWrapper = "";
						quotesSuffix = "\"";
					}
					else if (extension == ".ps1")
					{
						argPrefix = "-";
						argSeparator = " ";
						valueWrapper = "'";

					}
					else if (extension == ".dll")
					{
						argPrefix = "";
						argSeparator = ":";
						valueWrapper = "\"";
						tempKey = "\"";
						quotesSuffix = ",";
					}
					else if (extension == ".vbs" || extension == ".js")
					{
						argPrefix = "/";
						argSeparator = ":";
						valueWrapper = "\"";
					}
					else if (extension == ".py" || extension == ".pyw")
					{
						argPrefix = "--";
						argSeparator = "=";
						valueWrapper = "\"";
					}

					foreach (string key in argHash.Keys)
					{

						tempArgStr = tempArgStr + " " + argPrefix + tempKey + key + tempKey + argSeparator + valueWrapper + argHash[key] + valueWrapper + quotesSuffix;


					}

				}

			}

			catch (Exception ex)
			{
				Global.log.PrintText("PluginError - Util CreateArgStr......" + ex.ToString(), true);

			}
			return tempArgStr;


		}

		/// <summary>
		/// Reads the key file and deletes it, so each key file is consumed once. When the file is
		/// absent, PluginStatus is set to TRUE in the registry and String.Empty is returned.
		/// </summary>
		internal static string GetPluginKey()
		{
			string seckey = String.Empty;
			try
			{
				string seckeyFile = Global.agentInstallDir + "monitoring\\conf\\script-output\\conf.txt";
				if (File.Exists(seckeyFile))
				{
					seckey = File.ReadAllText(seckeyFile);
					File.Delete(seckeyFile);
				}
				else
				{
					RegistryUtil.WriteReg(Global.monAgentKeyPath, "PluginStatus", "TRUE");
				}

			}
			catch (Exception ex)
			{
				Global.log.PrintText("PluginError - Util GetPluginKey......" + ex.ToString(), false);
			}

			return seckey;


		}

		/// <summary>
		/// Blocks the calling thread until a key arrives. The 30-second sleep follows every
		/// attempt, including the successful one.
		/// </summary>
		public static void WaitForPluginKey()
		{
			while (String.IsNullOrEmpty(Global.seckey))
			{
				Global.log.PrintText("Waiting for Plugin Init", false);
				Global.seckey = Util.GetPluginKey();
				System.Threading.Thread.Sleep(30000);
			}

		}

		/// <summary>
		/// Creates the scheduler on first use, then adds a job for every plugin whose status is
		/// "0". A dcinterval of 0 falls back to Global.pollInterval.
		/// </summary>
		public static void SchedulePlugin()
		{
			try
			{
				Global.log.PrintText("SchedulePlugin :: Start", false);
				if (Global.pluginScheduler == null)
				{
					Global.pluginScheduler = new Scheduler();
				}

				foreach (string monitorName in Global.pluginDetails.Keys)
				{
					if (Util.GetPluginDetailsElement(monitorName, "status").Equals("0"))
					{
						// int.Parse throws on an empty or non-numeric dcinterval. Since the catch
						// is outside the loop, the remaining plugins are then not scheduled.
						int pollinterval = int.Parse(Util.GetPluginDetailsElement(monitorName, "dcinterval"));
						if (pollinterval == 0)
						{
							pollinterval = Convert.ToInt32(Global.pollInterval);
						}
						Global.pluginScheduler.CreateAndAddJob(monitorName, pollinterval);
					}
				}
				Global.log.PrintText("SchedulePlugin :: Sleep time - " + Global.pluginScheduler.timeSleep + " Reset Time - " + Global.pluginScheduler.resetTime, false);
				Global.log.PrintText("SchedulePlugin :: End", false);
			}
			catch (Exception ex)
			{
				Global.log.PrintText("PluginError - Util GetPluginKey......" + ex.ToString(), false);
			}
		}

		/// <summary>
		/// Clears existing jobs before rebuilding them, so plugins are not scheduled twice.
		/// </summary>
		public static void ReschedulePlugin()
		{
			Global.log.PrintText("ReschedulePlugin :: Start", false);
			if (Global.pluginScheduler != null)
			{
				Global.pluginScheduler.ClearSchedule();

			}
			Util.SchedulePlugin();
			Global.log.PrintText("ReschedulePlugin :: End", false);
		}

		/// <summary>
		/// Returns the literal "path" when "python.exe --version" writes output and nothing to
		/// stderr. Otherwise it returns InstallPath from the registry, or String.Empty.
		/// </summary>
		internal static string GetPythonPath()
		{
			Global.log.PrintText("GetPythonPath", false);
			string pythonPath = string.Empty;
			try
			{
				Process process = new Process();
				try
				{
					process.StartInfo.FileName = "python.exe";
					process.StartInfo.Arguments = " --version";
					process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					process.StartInfo.WorkingDirectory = Path.GetDirectoryName(Global.binPluginDir);
					process.StartInfo.CreateNoWindow = true;
					process.StartInfo.UseShellExecute = false;
					process.StartInfo.RedirectStandardError = true;
					process.StartInfo.RedirectStandardOutput = true;

					process.Start();
					// A run longer than scripttimeout seconds has its process tree killed before
					// the output is read.
					if (!process.WaitForExit(Global.scripttimeout * 1000))
					{
						KillProcessTree(process);
					}
					string version = process.StandardOutput.ReadToEnd();
					string error = process.StandardError.ReadToEnd();
					if (error.Length == 0 && version.Length > 0)
					{
						pythonPath = "path";
						Global.log.PrintText("GetPythonPath python version " + version, false);
					}
					else
					{
						Global.log.PrintText("GetPythonPath Error On checking python path error  is " + error, false);
					}


				}
				catch (Exception e)
				{

					Global.log.PrintText("PluginError - Util GetPythonPath " + e.Message, false);
				}
				finally
				{
					// Runs on every path, so the probe process and any children are gone before
					// the handle is closed.
					KillProcessTree(process);
					process.Close();
				}

				if (pythonPath != "path")
				{
					Global.log.PrintText("GetPythonPath From Registry", false);
					pythonPath = RegistryUtil.ReadRegwithDoubleCheck("SOFTWARE\\Python\\PythonCore", "InstallPath", "");
					if (!String.IsNullOrEmpty(pythonPath))
					{
						Global.log.PrintText("Init :: python path is " + pythonPath, false);

					}
				}


			}
			catch (Exception ex)
			{
				Global.log.PrintText("PluginError - Util GetPythonPath......" + ex.ToString(), false);
			}
			return pythonPath;



		}

		/// <summary>
		/// Removes both the two-character escapes \n, \r, \t and the real control characters; for
		/// example "a\\nb\tc" becomes "abc". A null value is returned unchanged.
		/// </summary>
		internal static string RemoveNewLine(string value)
		{
			try
			{
				if (value != null)
				{
					value = value.Replace("\\n", string.Empty);
					value = value.Replace("\\r", string.Empty);
					value = value.Replace("\\t", string.Empty);
					value = value.Replace("\n", string.Empty);
					value = value.Replace("\r", string.Empty);
					value = value.Replace("\t", string.Empty);
				}

			}
			catch (Exception ex)
			{
				Global.log.PrintText("PluginError - Util RemoveNewLine......" + ex.ToString(), false);
			}
			return value;
		}

	}
}
