/*
 * Reads and writes INI-style files as a two-level dictionary mapping section names to dictionaries
 * of key and value strings. ConfigToHashTable streams the lines, starts a new inner dictionary at
 * each bracketed line and fills it from key=value lines; HashTableToconfig writes such a
 * dictionary back out. Errors are logged through Global.log rather than thrown, and parsed lines
 * are also echoed to the console.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PelveVik.Utils
{
    class ConfigParser
    {

        //Function to read the file and return a string
        public static string ReadConfigFile(string fileName )
        { 
            // Any read failure, including a missing file, is logged and yields an empty string.
            string data =string.Empty ;
            try
            {
                data = File.ReadAllText(fileName);
       
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ConfigParser - ReadConfigFile....." + ex.Message);
            }
            return data;
        }



        public static Dictionary<string, object> ConfigToHashTable(string fileName)
        {
            string strLine;
            string section = null;     //To Store the Section
            Dictionary<string, object> cfgHash = null; //Top level Hashtable
            try
            {
                //Declare the Stream reader
                using (StreamReader reader = new StreamReader(fileName))
                {
                    //Initialize a Hashtable() object
                    cfgHash = new Dictionary<string, object>();
                    Dictionary<string, object> sectHash = null;
                    int sectCnt = 0;
                    // Lines with neither a leading '[' nor an '=' anywhere are skipped.
                    while ((strLine = reader.ReadLine()) != null)
                    {
                        Console.WriteLine(strLine);
                        strLine = strLine.Trim();
                        if (strLine.StartsWith("["))
                        {
                            sectCnt = sectCnt + 1;
                            //Add the previous section into the Hashtable
                            if ((section != null) && (sectHash != null))
                            {
                                cfgHash[section] = sectHash;
                            }

                            //Start new section - we create the second level Hashtable, or go on with the one of a repeated section
                            section = strLine.Trim(new char[] { '[', ']', ' ' });
                            Console.WriteLine(section);
                            // A repeated header reuses the existing inner dictionary, so keys
                            // merge and later values overwrite earlier ones. Because brackets and
                            // spaces are trimmed, "[ net ]" and "[net]" name the same section.
                            sectHash = cfgHash.ContainsKey(section) ? cfgHash[section] as Dictionary<string, object> : new Dictionary<string, object>();

                        }
                        else if (strLine.Contains("="))
                        {

                            //Get the Key and Value and add them to the Final Hashtable 
                            string[] parameters = strLine.Split(new char[] { '=' }, 2);
                            // The line is split on the first '=' only, so "url=a=b" gives key
                            // "url" and value "a=b". Pairs that appear before any header are
                            // dropped because sectHash is still null.
                            if (sectHash != null)
                            {
                                // Neither side is trimmed, so "port = 80" stores key "port " and
                                // value " 80".
                                string key = parameters[0];
                                string value = parameters[1];
                                if (value.Contains("\""))
                                {
                                    // Only quote characters at the very ends are removed: "x"
                                    // becomes x, but a value with a space before its opening quote
                                    // keeps that quote.
                                    value = value.Trim(new char[] { '\"' });
                                    Console.WriteLine(value);
                                    sectHash[key] = value;
                                }
                                else
                                {
                                    sectHash[key] = value;
                                }
                            }
                        }
                    }

                    //Add the last section into the Hashtable
                    if ((section != null) && (sectHash != null))
                    {
                        cfgHash[section] = sectHash;
                    }

                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ConfigParser - ConfigToHashTable....." + ex.Message);
            }
            // Returns null when the file could not be opened, because cfgHash is created only
            // after the reader.
            return cfgHash;
        }


        /// <summary>
        /// The file is truncated first, then each section is appended as a header, its key=value
        /// lines and a blank line. Values are written through ToString without restoring quotes the
        /// parser stripped.
        /// </summary>
        public static void HashTableToconfig(Dictionary<string, object> cfgHash, string fileName)
        {
            try
            {
                File.WriteAllText(fileName , string.Empty);
                foreach (string sectKey in cfgHash.Keys)
                {
                    Console.WriteLine(sectKey);
                    File.AppendAllText(fileName, "[" + sectKey + "]" + Environment.NewLine);
                    Dictionary<string, object> sectHash = cfgHash[sectKey] as Dictionary<string, object>;
                    // A section whose value is not a Dictionary<string, object> arrives here as
                    // null; InnerHashToconfig logs the resulting error, and the loop continues
                    // with the next section.
                    InnerHashToconfig(sectHash, fileName);
                    File.AppendAllText(fileName, Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ConfigParser - HashTableToconfig....." + ex.Message);
            }

        }

        private static void InnerHashToconfig(Dictionary<string, object> innerHash, string fileName)
        {
            try
            {
                foreach (string key in innerHash.Keys)
                {
                    string line = key + "=" + innerHash[key];
                    File.AppendAllText(fileName, line + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ConfigParser - InnerHashToconfig....." + ex.Message);
            }
            
        
        }
     
        /// <summary>
        /// Appends the comment as its own line; a null comment writes nothing.
        /// </summary>
        private static void commenttoconfig(String comment, string fileName)
        {
            try
            {
                if (comment != null)
                {
                    File.AppendAllText(fileName, comment + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ConfigParser - commenttoconfig....." + ex.Message);
            }
        }
    }
}
