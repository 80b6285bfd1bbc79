/*
 * Appends timestamped text lines to two files: a general plugin log and a register log, whose
 * paths are copied from Global when a Log is built. Each file has its own lock object, and every
 * append to a file happens under that file's lock, so threads sharing one Log do not mix partial
 * writes. The debug variants write only when Global.isdebug is set. CheckLogs and CheckRegLogs
 * test the file size on each call; once a file reaches 1 MiB they shift up to nine numbered
 * archives in Global.logFileDirectory and move the live file to slot 1, and the next append
 * recreates it.
 */
using System;
using System.IO;
using PelveVik.Utils;

namespace PelveVik
{
    class Log
    {
        string logFilePath;
        string reglogFilePath;

        /// <summary>
        /// The two locks let the files be written in parallel. C# lock is reentrant for the same
        /// thread, so the nested locking from PrintText into PrintRegText, and the rotate methods'
        /// own log calls made while the lock is held, do not deadlock.
        /// </summary>
        object regLock = new object();
        object logLock = new object();

        /// <summary>
        /// The paths are captured once here, so changing Global.logFilePath later does not redirect
        /// an existing Log.
        /// </summary>
        public Log()
        {
            logFilePath = Global.logFilePath;
            
            reglogFilePath = Global.reglogFilePath;
        }

        /// <summary>
        /// Surrounds the message with bare newline writes, which gives a block separated by blank
        /// lines. The lock is taken separately for each of the three writes, so another thread's
        /// line can land between them.
        /// </summary>
        public void PrintHeader(string message, bool register = false)
        {
			if (register)
			{
				lock (regLock)
				{
					File.AppendAllText(reglogFilePath, Environment.NewLine);

				}
				PrintText(message, register);
				lock (regLock)
				{
					File.AppendAllText(reglogFilePath, Environment.NewLine);

				}
			}
			else
			{
				lock (logLock)
				{
					File.AppendAllText(logFilePath, Environment.NewLine);

				}
				PrintText(message);
				lock (logLock)
				{
					File.AppendAllText(logFilePath, Environment.NewLine);

				}
			}
        }

        /// <summary>
        /// Each entry begins with a newline, then DateTime.Now in the current culture's default
        /// format, two spaces and the message, so an entry stays unterminated until the next write
        /// starts a new line.
        /// </summary>
        public void PrintText(string message, bool register = false)
        {
			if (register)
			{
				lock (regLock)
				{
					PrintRegText(message);
				}
			}
			else
			{
				lock (logLock)
				{
					File.AppendAllText(logFilePath, Environment.NewLine + DateTime.Now + "  " + message);
				}
			}
        }

        public void PrintDebugHeader(string message, bool register = false)
        {
            if (Global.isdebug)
            {
                PrintText(Environment.NewLine + message + Environment.NewLine, register);
            }
        }

        /// <summary>
        /// Unlike PrintDebugHeader, the register branch calls PrintRegText directly; both paths
        /// produce the same timestamped line format.
        /// </summary>
        public void PrintDebugText(string message, bool register = false)
        {
            if (Global.isdebug)
            {
                if (register)
                {
                    PrintRegText(message);
                }
                else
                {
                    PrintText(message);      
                }
                
            }
        }
        /// <summary>
        /// Writes each non-null item's ToString() exactly as given, with no timestamp or newline
        /// added. It holds logLock for the whole batch so the items from one call stay contiguous;
        /// a null list is ignored.
        /// </summary>
        public void PrintMultiThreadLog(System.Collections.ArrayList messages)
        {
            if (messages != null)
            {
                try
                {
                    lock (logLock)
                    {
                        foreach (System.Object txt in messages)
                        {
                            if (txt != null)
                            {
                                File.AppendAllText(logFilePath, txt.ToString());
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // When this runs, the batch may already be partly written.
                    Global.log.PrintText("PluginError - PrintMultiThreadLog.... :: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Rotation happens once the size reaches 1024 KiB: 1,048,576 bytes gives 1024 by integer
        /// division and rotates, while 1,048,575 gives 1023 and does not. The log file must already
        /// exist, because FileInfo.Length throws otherwise and nothing here catches it.
        /// </summary>
        public void CheckLogs()
        {
            long length;
            lock (logLock)
            {
                length = new System.IO.FileInfo(logFilePath).Length;
                //Kbs
                if ((length / 1024) >= (1024))
                {
                    // logLock is still held here, so no other thread can append while the files
                    // are renamed.
                    RotateLogs();
                }
            }
        }

        private void RotateLogs()
        {
            try
            {
                lock (logLock)
                {
                    // The marker lands at the end of the file that becomes PluginLog1.log.
                    File.AppendAllText(logFilePath, "RotateLogs.....");
                }
                // Works from the oldest slot down: at i = 9 the old PluginLog9 is deleted and
                // PluginLog8 moves into its place, and so on, until at i = 1 the live log becomes
                // PluginLog1.log. Going downward means each target name is free before a file is
                // moved onto it.
                for (int i = 9; i > 0; i--)
                {
                    string tempFile = Global.logFileDirectory + "PluginLog" + i + ".log";
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                        // Progress lines go to the live log until the i = 1 move; the line written
                        // after that move recreates the live file, so the new file starts with
                        // that entry.
                        Global.log.PrintText("RotateLogs :: Deleted " + tempFile);
                    }
                    if (i - 1 == 0)
                    {
                        File.Move(logFilePath, tempFile);
                        File.Delete(logFilePath);
                        Global.log.PrintText("RotateLogs :: Deleted " + logFilePath);
                    }
                    else
                    {
                        if (File.Exists(Global.logFileDirectory + "PluginLog" + (i - 1) + ".log"))
                        {
                            File.Move(Global.logFileDirectory + "PluginLog" + (i - 1) + ".log", tempFile);
                            Global.log.PrintText("RotateLogs :: " + Global.logFileDirectory + "PluginLog" + (i - 1) + ".log" + "moved to " + tempFile);
                        }
                    }

                }
            }

            catch (Exception e)
            {
                // A failure part-way leaves the slots as far as they got.
                Global.log.PrintText("PluginError - RotateLogs :: " + e.ToString());
            }
        }

        /// <summary>
        /// Register-log counterpart of PrintText's line format. It takes regLock itself, so it can
        /// be called with or without that lock held.
        /// </summary>
        public void PrintRegText(string message)
        {
            lock(regLock)
            {
                File.AppendAllText(reglogFilePath, Environment.NewLine + DateTime.Now + "  " + message );
            }      
        }

        /// <summary>
        /// Uses the same 1024 KiB threshold as CheckLogs, and likewise needs the register log file
        /// to exist.
        /// </summary>
        public void CheckRegLogs()
        {
            long length;
            lock (regLock)
            {
                length = new System.IO.FileInfo(reglogFilePath).Length;
                //Kbs
                if ((length / 1024) >= (1024))
                {
                    RotateRegLogs();
                }
            }
        }

        private void RotateRegLogs()
        {
            try
            {
                lock (regLock)
                {
                    File.AppendAllText(reglogFilePath, "RotateLogs.....");
                }
                for (int i = 9; i > 0; i--)
                {
                    // Same downward shift as RotateLogs, using the names PluginRegisterLog1.log to
                    // PluginRegisterLog9.log in the same directory; progress lines go to the
                    // register log.
                    string tempFile = Global.logFileDirectory + "PluginRegisterLog" + i + ".log";
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                        PrintRegText("  RotateLogs :: Deleted " + tempFile);
                    }
                    if (i - 1 == 0)
                    {
                        File.Move(reglogFilePath, tempFile);
                        File.Delete(reglogFilePath);
                        PrintRegText("  RotateLogs :: Deleted " + reglogFilePath);
                    }
                    else
                    {
                        if (File.Exists(Global.logFileDirectory + "PluginRegisterLog" + (i - 1) + ".log"))
                        {
                            File.Move(Global.logFileDirectory + "PluginRegisterLog" + (i - 1) + ".log", tempFile);
                            PrintRegText("  RotateLogs :: " + Global.logFileDirectory + "PluginRegisterLog" + (i - 1) + ".log" + "moved to " + tempFile);
                        }
                    }

                }
            }

            catch (Exception e)
            {
                PrintRegText("PluginError - RotateLogs :: " + e.ToString());
            }
        }
    }

   
}
