using System;
using System.IO;

public class Logger
{
    private static readonly object fileLock = new object();
    private readonly string logFilePath;
    private readonly int loggerLevel; // Store the loggerlevel
    /// <summary>
    /// Clearing happens only once the file is strictly larger than 10,000,000 bytes, so a file of
    /// exactly that size keeps growing.
    /// </summary>
    private const long MaxLogFileSizeBytes = 1*1000 * 1000 * 10; // 10 MB limit
    public string version;
    /// <summary>
    /// A flag of 1 rewrites the column header and the version line after clearing, and any other
    /// value leaves the file empty.
    /// </summary>
    private void CheckAndResetLogFile(int flag)
    {
        try
        {
            FileInfo fileInfo = new FileInfo(logFilePath);
            if (fileInfo.Exists && fileInfo.Length > MaxLogFileSizeBytes)
            {
                // Clear the file by writing empty contents
                File.WriteAllText(logFilePath, string.Empty);

                if (flag == 1)
                {
                    File.AppendAllText(logFilePath, "#TimeStamp|TestRun|Thread Name|Thread ID|Module Name|Src file name|Line number|Function|Severity|Message" + Environment.NewLine);
                    File.AppendAllText(logFilePath, version + Environment.NewLine);
                }
            }
        }
        catch (Exception ex)
        {
            // Handle any exceptions that occur when checking/resetting the log file
            Console.WriteLine("Error while checking/resetting log file: " + ex.Message);
        }
    }

    public Logger(string filePath)
    {
        logFilePath = filePath;
        // An unset variable falls back to "1", and a non-numeric value also gives 1, so by default
        // only errors and titles are written.
        if (int.TryParse(Environment.GetEnvironmentVariable("ND_DOTNET_LOG_LEVEL") ?? "1", out int level))
        {
            loggerLevel = level;
        }
        else
        {
            loggerLevel = 1;
        }

        // At construction the cleared file gets no header, because the flag is 0.
        CheckAndResetLogFile(0);
    }

    // Log info-level messages (loggerLevel >= 3 for INFO to be logged)
    public void LogInfo(string message, [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
    {
        if (loggerLevel >= 3)  // INFO is logged if loggerLevel is 3 or higher
        {
            Log("INFO", message, file, caller, lineNumber);
        }
    }

    public void LogWarning(string message, [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
    {
        if (loggerLevel >= 2)  // WARNING is logged if loggerLevel is 2 or higher
        {
            Log("WARNING", message, file, caller, lineNumber);
        }
    }

    public void LogError(string message, [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
    {
        if (loggerLevel >= 1)  // ERROR is logged if loggerLevel is 1 or higher
        {
            Log("ERROR", message, file, caller, lineNumber);
        }
    }

    public void Title(string message, [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
    {
        if (loggerLevel >= 1)  // Title is logged if loggerLevel is 1 or higher
        {
            Log("Title", message, file, caller, lineNumber);
        }
    }
    // General log method
    private void Log(string logLevel, string message, string file, string functionName, int lineNumber)
    {
        try
        {
            // Format the message with date, time, threadid, module name, source file name, line number, function.
            string logMessage;
            // Title lines are written as given, with no timestamp or caller columns, so they do
            // not follow the header's column layout.
            if(logLevel== "Title")
            {
                logMessage = message;
            }
            else
                logMessage = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff}|{ILRewriteProfilerHelper.ProfilerHelper.testrunno}|ProfilerHelper|{System.Threading.Thread.CurrentThread.ManagedThreadId}|AGENT_IL|{Path.GetFileName(file)}|{lineNumber}|{functionName}|{logLevel}|{message}";

            // The size check runs before every write, so a cleared file starts with the header and
            // the version line, then the new entry.
            // Every call opens and closes the file; the lock keeps the size check, a reset and the
            // write of one thread apart from those of another.
            lock (fileLock)
            {
                CheckAndResetLogFile(1);
                File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            // Handle any exceptions that occur when logging to the file
            Console.WriteLine("Error while logging: " + ex.Message);
        }
    }
}
