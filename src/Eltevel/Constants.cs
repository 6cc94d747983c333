using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Eltevel
{
    static class Constants
    {
        /// <summary>
        /// An IPv4 network with its prefix length, such as 10.20.0.0/16.
        /// </summary>
        public static readonly Regex ipAndMaskPattern = new Regex(@"\b(?:\d{1,3}\.){3}\d{1,3}/\d{1,2}\b");

        public static readonly String LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Eltevel.log");
        public static readonly StringBuilder LogBuffer = new StringBuilder();

        /// <summary>
        /// Appends one line (time, type, text) to the log file in the application folder.
        /// </summary>
        public static void AppendToLog(LOG_TYPE type, String text)
        {
            lock (LogFile)
            {
                File.AppendAllText(LogFile, GetLine(type, text));
            }
        }

        /// <summary>
        /// Appends the same line as AppendToLog to LogBuffer in memory.
        /// </summary>
        public static void AppendToLogBuffer(LOG_TYPE type, String text)
        {
            lock (LogBuffer)
            {
                LogBuffer.Append(GetLine(type, text));
            }
        }

        private static String GetLine(LOG_TYPE type, String text)
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + type + " " + text + Environment.NewLine;
        }
    }
}
