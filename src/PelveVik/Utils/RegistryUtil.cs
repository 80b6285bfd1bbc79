/*
 * Reads and writes string values under HKEY_LOCAL_MACHINE. GetRegKey picks one of two fixed subkey
 * paths depending on ProcessUtility.Is64BitProcess. ReadReg and WriteReg work on a single subkey,
 * while ReadRegwithDoubleCheck first finds the highest version-named child subkey and then reads
 * through ReadReg. Failures come back as null, or as no write, plus a log entry rather than an
 * exception.
 */
using System;
using Microsoft.Win32;
using DotNetAgent.Util;

namespace PelveVik.Utils
{
    static class RegistryUtil
    {
        internal const string regKeyName_64 = @"SOFTWARE\\Wow6432Node\\WelreRel\\Site24x7WindowsAgent";
        internal const string regKeyName_32 = @"SOFTWARE\\WelreRel\\Site24x7WindowsAgent";
        
        internal static string GetRegKey()
        {
            string regkey = null;
            if (ProcessUtility.Is64BitProcess)
            {
                regkey = regKeyName_64;
            }
            else
            {
                regkey = regKeyName_32;
            }

            return regkey;
        }
 
        /// <summary>
        /// Returns the value's ToString(), so a DWORD of 5 becomes "5". It returns null when the
        /// key or the value is missing, or when an error was logged.
        /// </summary>
        public static String ReadReg(String key, String valueName)
        {
            String value = null;

            RegistryKey localKey = Registry.LocalMachine;
            try
            {
                RegistryKey readKey = localKey.OpenSubKey(key);
                if (readKey != null)
                {
                    if (readKey.GetValue(valueName) != null)
                    {
                        value = readKey.GetValue(valueName).ToString();
                    }
                    else
                    {
                        value = null;
                    }

                    // The handles are closed only on this path; the missing-key branch returns
                    // before reaching it.
                    readKey.Close();
                    localKey.Close();
                }
                else
                {
                    Global.log.PrintText("Error ReadRegSZ :: Key not found ..... " + key);
                    return null;
                }

            }
            catch (Exception e)
            {
                if (Global.log != null)
                {
                    Global.log.PrintText("PluginError - ReadReg :: " + key + "...... " + valueName + "  " + e.ToString());
                }
            }
            return value;
        }


        /// <summary>
        /// Writes newVal as REG_SZ into a subkey opened for writing. A missing subkey is logged and
        /// not created, and a null or empty newVal writes nothing.
        /// </summary>
        public static void WriteReg(String key, String valueName, String newVal)
        {
            if (!String.IsNullOrEmpty(newVal))
            {

                RegistryKey localKey = Registry.LocalMachine;
                try
                {

                    RegistryKey writeKey = localKey.OpenSubKey(key, true);
                    if (writeKey != null)
                    {
                        writeKey.SetValue(valueName, newVal, RegistryValueKind.String);
                        writeKey.Close();
                        localKey.Close();
                    }
                    else
                    {
                        Global.log.PrintText("Error WriteRegSZ :: Key not found ..... " + key);
                    }
                }
                catch (Exception e)
                {
                    if (Global.log != null)
                    {
                        Global.log.PrintText("PluginError - WriteReg :: " + key + "...... " + e.ToString());
                    }
                }
            }
            else
            {
                Global.log.PrintText("WriteReg :: new value is null");
            }
        }

        /// <summary>
        /// Picks the greatest child subkey name that parses as a Version, compared field by field.
        /// From "1.2", "1.10" and "beta" it takes 1.10 and reads key\1.10\keyExtension\ through
        /// ReadReg. If no name parses, maxVersion stays 0.0 and the path uses "0.0".
        /// </summary>
        public static String ReadRegwithDoubleCheck(String key, String keyExtension, String valueName)
        {
            Version maxVersion = new Version(0, 0);
            String value = null;

            RegistryKey localKey = Registry.LocalMachine;
            try
            {
                RegistryKey readKey = localKey.OpenSubKey(key);
                if (readKey != null)
                {
                    foreach (string tempKey in readKey.GetSubKeyNames())
                    {
                        Version version;
                        // Names that Version.TryParse rejects, such as a bare "5" with no dot, are
                        // skipped.
                        if(Version.TryParse(tempKey, out version) && maxVersion < version)
                            maxVersion = version;
                    }
                    String finalKey = key + @"\" + maxVersion +@"\"+ keyExtension +@"\";
                    value = ReadReg(finalKey, valueName);

                    readKey.Close();
                    localKey.Close();
                }
                else
                {
                    // Unlike ReadReg, this method reports its errors only on the console, not
                    // through Global.log.
                    Console.WriteLine("Error ReadRegSZ :: Key not found ..... " + key);
                    return null;
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("PluginError - ReadReg :: " + key + "...... " + valueName + "  " + e.ToString());
            }
            return value;
        }
    }
}
