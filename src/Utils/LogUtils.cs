/*
 * Appends timestamped, level-tagged lines to a log file. Debug, Info, Warn and the Error overloads
 * all pass a fixed prefix to Log. The file name comes from LogFileName, which falls back to the
 * entry or executing assembly's path with a .log extension when no name is set. A static lock
 * serializes writes from threads in this process, and each write opens, appends and closes the
 * file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Daldevel.Utils
{
    public class LogUtils
    {
        const string LOG_FILE_EXTENSION = ".log";

        const string PREFIX_DEBUG = "DEBUG";
        const string PREFIX_ERROR = "ERROR";
        const string PREFIX_INFO = "INFO";
        const string PREFIX_WARNING = "WARNING";

        static readonly object lockRoot = new object();
        static string logFileName;

        public static string LogFileName
        {
            get
            {
                // The default is recomputed whenever the field is empty, so setting null or empty
                // restores it on the next read.
                if (String.IsNullOrEmpty(logFileName))
                {
                    logFileName = GetDefaultLogFileName();
                }

                return logFileName;
            }
            set
            {
                logFileName = value;
            }
        }

        public static void Debug(string message)
        {
            Log(PREFIX_DEBUG, message);
        }

        public static void Error(Exception exception)
        {
            Log(PREFIX_ERROR, exception.ToString());
        }

        public static void Error(string message)
        {
            Log(PREFIX_ERROR, message);
        }

        public static void Error(string message, Exception exception)
        {
            // The exception text follows the message on a new line. A null exception leaves just
            // the message and the line break.
            Log(PREFIX_ERROR, message + "\r\n" + exception);
        }

        public static void Info(string message)
        {
            Log(PREFIX_INFO, message);
        }

        public static void Warn(string message)
        {
            Log(PREFIX_WARNING, message);
        }

        static string GetDefaultLogFileName()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();

            if (entryAssembly == null)
            {
                entryAssembly = Assembly.GetExecutingAssembly();
            }

            string assemblyLocation = entryAssembly.Location;

            // Location is empty for an assembly loaded from bytes, so the executable's path is
            // used instead.
            if (String.IsNullOrEmpty(assemblyLocation))
            {
                assemblyLocation = Application.ExecutablePath;
            }

            // For example, tool.exe in some folder becomes tool.log in the same folder.
            return Path.ChangeExtension(assemblyLocation, LOG_FILE_EXTENSION);
        }

        static void Log(string prefix, string message)
        {
            // Only UnauthorizedAccessException is swallowed. Other IO errors, such as a missing
            // directory, reach the caller.
            try
            {
                lock (lockRoot)
                {
                    // Each line reads [date time - LEVEL] message in the current culture's short
                    // formats. In en-US, for example, the time has no seconds.
                    File.AppendAllText(LogFileName, String.Format("[{0} {1} - {2}] {3}\r\n", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), prefix, message));
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
