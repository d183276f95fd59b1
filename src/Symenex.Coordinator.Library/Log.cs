/*
 * Appends text lines to a log file in the user's temp folder, serialising writes through one lock
 * and deleting the file once it passes about a megabyte. The two formatting overloads build a line
 * from a category, the current time, a hash of the user name and the message or exception, then
 * pass it to the plain overload, which does all the file work. Every method carries
 * Conditional("DEBUG"), so calls compile away unless DEBUG is defined where they are made.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Symenex.Coordinator.Library
{
    public static class Log
    {
        const string LOG_FILE_NAME = "MCSL_02052014.txt";
        /// <summary>
        /// Size limit in bytes; a file larger than this is deleted before the next write, so the
        /// log starts over rather than being trimmed.
        /// </summary>
        const int FILE_SIZE = 1000000; // One meg

        const string LOG_LINE_TEMPLATE_EXCEPTION = @"#{0}  {1}   {2}   {3}";
        const string LOG_LINE_TEMPLATE = @"#{0}  {1}   {2}   {3}";

        private static object _lockingObject;

        static Log()
        {
            _lockingObject = new object();
        }

        /// <summary>
        /// log
        /// </summary>
        /// <param name="stringToLog"></param>
        [Conditional("DEBUG")]
        public static void LogString(string stringToLog)
        {
            lock (_lockingObject)
            {
                FileInfo logFileInfo = new FileInfo(Path.Combine(Path.GetTempPath(), LOG_FILE_NAME));

                // If the archive has exceeded 1,000,000 Delete it. 
                if (logFileInfo.Exists && logFileInfo.Length > FILE_SIZE)
                {
                    // Delete the archive file
                    logFileInfo.Delete();

                    // Give it a moment before recreating the file.
                    System.Threading.Thread.Sleep(500);
                }
                // Recreate the file
                if (!logFileInfo.Exists)
                {
                    using (FileStream fileStream = logFileInfo.Create())
                    {
                        fileStream.Flush();
                    }
                }
                // Append the text to the archive
                using (StreamWriter streamWriter = logFileInfo.AppendText())
                {
                    streamWriter.WriteLine(stringToLog);
                    streamWriter.Flush();
                }
            }
        }

        [Conditional("DEBUG")]
        public static void LogString(Exception ex, string stringAppCategory)
        {
            // For category "UI" this yields "#UI  <time>   <hash>   <exception text>", the
            // exception text coming from its ToString.
            LogString(string.Format(LOG_LINE_TEMPLATE_EXCEPTION, stringAppCategory, DateTime.Now, Environment.UserName.GetHashCode(), ex));
        }

        [Conditional("DEBUG")]
        public static void LogString(string stringToLog, string stringAppCategory)
        {
            LogString(string.Format(LOG_LINE_TEMPLATE, stringAppCategory, DateTime.Now, Environment.UserName.GetHashCode(), stringToLog));
        }
    }
}
