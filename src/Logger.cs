/*
 * Provides static logging of timestamped lines to a file under the data directory, and optionally
 * to the console. The first message reads the level from settings, shifts old logs to .1, .2 and
 * .3, and opens a fresh file. Once the characters written pass about four million, the file is
 * rotated the same way again. SetLogFileName closes the writer so the next message repeats that
 * setup under the new name. Every public method passes through WriteMessage, whose exceptions are
 * caught and dropped.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;

namespace Restreamer
{
    public class Logger
    {
        /// <summary>
        /// Private, so only the static members are used.
        /// </summary>
        private Logger()
        { 
        }
        static bool initialised = false;
        static bool doConsoleOutput = false;
        /// <summary>
        /// Appended directly to GetDataDirectory() with no separator added between them.
        /// </summary>
        static string logFileName = "logs\\restream.log";
        static StreamWriter writer;
        static bool disableLogging = false;
        /// <summary>
        /// Counts characters written since the file was opened, not bytes.
        /// </summary>
        static int logLength = 0;
        /// <summary>
        /// Means 4,000,000 characters.
        /// </summary>
        const int maxLogLength = 1000*1000*4;

        /// <summary>
        /// Stores the new name at once. If a file is open, it closes the file and clears
        /// initialised, so the next message rereads the level and rotates under the new name.
        /// </summary>
        public static void SetLogFileName(string name)
        {
            logFileName = name;
            try
            {
                // The check is repeated inside the lock because another thread may change
                // initialised in between.
                if (initialised == true)
                {
                    lock (locker)
                    {
                        if (initialised == true)
                        {
                            try
                            {
                                writer.Close();
                            }
                            catch (Exception ex)
                            {
                            }
                            writer = null;
                            initialised = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

        }
        public static void EnableConsoleOutput()
        {
            Logger.doConsoleOutput = true;
        }
        /// <summary>
        /// Nothing shown turns logging back on. After this call, every message returns at once,
        /// including console output.
        /// </summary>
        public static void DisableLogging()
        {
            Logger.disableLogging = true;
        }

        /// <summary>
        /// A message is written when its level is at least loggingLevel.
        /// </summary>
        const int LEVEL_DEBUG = 0;
        const int LEVEL_INFO = 1;
        const int LEVEL_WARN = 2;
        const int LEVEL_ERROR = 3;

        /// <summary>
        /// Stays at DEBUG until the first message reads the setting.
        /// </summary>
        static int loggingLevel = LEVEL_DEBUG;
        static string locker = "lock";

        private static void WriteMessage(int msgLevel, string level, string message)
        {
            if (disableLogging == true)
                return;

            // The first message passes this check before the setting is read. For example, with
            // LogLevel "ERROR", a first Debug call passes (0 < 0 is false), sets loggingLevel to
            // 3, and is still written. Later Debug calls return here.
            if (msgLevel < loggingLevel)
                return;

            try
            {
                // One lock covers the first-message check, the writer and the counter, so threads
                // logging at once neither repeat the rotation nor interleave their lines.
                lock (locker)
                {
                    if (initialised == false)
                    {


                        string logLevel = SettingsHelper.GetInstance().GetSetting("/Settings/General/LogLevel", "DEBUG");
                        // An unlisted value, such as "TRACE", leaves the level unchanged.
                        switch (logLevel)
                        {
                            case "DEBUG":
                                loggingLevel = LEVEL_DEBUG;
                                break;
                            case "INFO":
                                loggingLevel = LEVEL_INFO;
                                break;
                            case "WARN":
                                loggingLevel = LEVEL_WARN;
                                break;
                            case "ERROR":
                                loggingLevel = LEVEL_ERROR;
                                break;
                            default:
                                break;
                        }



                        // Set before the file work, so a failure below is not retried. writer
                        // stays null and only console output can follow.
                        initialised = true;
                        try
                        {
                            // The return ends this whole call. Later calls find initialised set
                            // and writer null, so nothing goes to a file.
                            if (AppDomain.CurrentDomain.FriendlyName.ToLower().Contains("vhost") == true)
                            {
                                // Dont do logs in the VHost
                                return;
                            }

                            string fileName = SettingsHelper.GetInstance().GetDataDirectory() + logFileName;

                            // The oldest file is deleted first, and the moves go from oldest to
                            // newest, so each File.Move target is free. Each step has its own try,
                            // so a missing file on a first run does not stop the chain.
                            try
                            {
                                File.Delete(fileName + ".3");
                            }
                            catch (Exception ex)
                            {
                            }

                            try
                            {
                                File.Move(fileName + ".2", fileName + ".3");
                            }
                            catch (Exception ex)
                            {
                            }

                            try
                            {
                                File.Move(fileName + ".1", fileName + ".2");
                            }
                            catch (Exception ex)
                            {
                            }
                            try
                            {
                                File.Move(fileName, fileName + ".1");
                            }
                            catch (Exception ex)
                            {
                            }

                            // If this throws, for example because the folder is missing, writer
                            // stays null.
                            writer = File.CreateText(fileName);
                            writer.WriteLine("[...startup]");
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    if (writer != null)
                    {
                        DateTime now = DateTime.Now;
                        // Each line holds the local time to the millisecond, a tab, [LEVEL][thread
                        // id], a tab, and then the message.
                        string s = now.ToString("yyyy-MM-dd HH:mm:ss")+"."+now.Millisecond.ToString("000") + "\t[" + level + "][" + Thread.CurrentThread.ManagedThreadId + "]\t" + message;
                        // The +2 counts the line break as two characters.
                        logLength += (s.Length + 2);
                        // For example, at 3,999,990 counted, a 22-character line (24 with its
                        // break) takes the total past the limit. The file rotates first, and that
                        // line opens the new file after "[...rollover]", but it is not counted
                        // after the reset.
                        if(logLength > maxLogLength)
                        {
                            writer.Close();
                            // Cleared at once: if the new file cannot be made, logging to file stops
                            // here instead of rotating the old logs again at every message.
                            writer = null;

                            string fileName = SettingsHelper.GetInstance().GetDataDirectory() + logFileName;

                            try
                            {
                                File.Delete(fileName + ".3");
                            }
                            catch (Exception ex)
                            {
                            }

                            try
                            {
                                File.Move(fileName + ".2", fileName + ".3");
                            }
                            catch (Exception ex)
                            {
                            }

                            try
                            {
                                File.Move(fileName + ".1", fileName + ".2");
                            }
                            catch (Exception ex)
                            {
                            }
                            try
                            {
                                File.Move(fileName, fileName + ".1");
                            }
                            catch (Exception ex)
                            {
                            }

                            // If creating the file throws, the outer catch drops this message, and
                            // writer is already null.
                            writer = File.CreateText(fileName);
                            writer.WriteLine("[...rollover]");
                            logLength = 0;
                        }
                        writer.WriteLine(s);
                        // Flushed after every line, so the file is current even if the process
                        // stops abruptly.
                        writer.Flush();
                    }
                }

                // Written outside the lock. ERROR is shown in red and INFO in green, while DEBUG
                // and WARN use the current colour. The colour is then set to White, not to its
                // previous value.
                if(doConsoleOutput)
                {
                    if (msgLevel == LEVEL_ERROR)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("[" + Thread.CurrentThread.ManagedThreadId + "] " + message);
                        Console.ForegroundColor = ConsoleColor.White;
                    }
                    else if (msgLevel == LEVEL_INFO)
                    {
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("[" + Thread.CurrentThread.ManagedThreadId + "] " + message);
                        Console.ForegroundColor = ConsoleColor.White;
                    }
                    else
                    {
                        Console.WriteLine("[" + Thread.CurrentThread.ManagedThreadId + "] " + message);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Debug, Info, Warn and Error differ only in the level number and the tag passed to
        /// WriteMessage.
        /// </summary>
        public static void Debug(string message)
        {
            WriteMessage(LEVEL_DEBUG, "DEBUG", message);
        }
        public static void Info(string message)
        {
            WriteMessage(LEVEL_INFO, "INFO", message);
        }
        public static void Warn(string message)
        {
            WriteMessage(LEVEL_WARN, "WARN", message);
        }
        public static void Error(string message)
        {
            WriteMessage(LEVEL_ERROR, "ERROR", message);
        }
    }
}
