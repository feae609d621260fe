using System;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace ILRewriteProfilerHelper
{
    // Define FileLogLevel enum; the global LogLevel is the one the UDP transport logs with
    public enum FileLogLevel
    {
        ERROR = 0,
        WARNING = 1,
        INFO = 2,
        COMMENTRY = 3
    }
    // Define a FileLogger class to handle logging
    public class FileLogger
    {
        // Appends from several threads take turns, since the file is opened for one writer.
        private static readonly object fileLock = new object();
        private string logFilePath;

        public FileLogger(string logFilePath)
        {
            this.logFilePath = logFilePath;
        }

        // Log method to write messages to the file
        public void Log(FileLogLevel logLevel, string message)
        {
            // DateTime.Now with no format string uses the current culture's layout, unlike the
            // fixed format in the other logger.
            string log = $"{DateTime.Now} | Thread: {Thread.CurrentThread.ManagedThreadId} | {GetCallerInfo()} | {logLevel} | {message}{Environment.NewLine}";
            try
            {
                // Append the log entry to the file
                lock (fileLock)
                {
                    File.AppendAllText(logFilePath, log);
                }
            }
            catch (Exception ex)
            {
                // Handle potential file write errors
                Console.WriteLine("Error writing to log file: " + ex.Message);
            }
        }
        private string GetCallerInfo()
        {
            var stackTrace = new StackTrace(true);
            // Frame 0 is this method and frame 1 is Log, so index 2 is Log's caller, as long as
            // neither method is inlined.
            var frame = stackTrace.GetFrame(2); // 2 frames up the stack is the caller of Log

            if (frame != null)
            {
                // Without debug symbols the file name is null and the line number is 0.
                string fileName = System.IO.Path.GetFileName(frame.GetFileName());
                int lineNumber = frame.GetFileLineNumber();
                string methodName = frame.GetMethod().Name;

                return $"{methodName}({fileName}:{lineNumber})";
            }

            return string.Empty;
        }
    }
}
