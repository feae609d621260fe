/*
 * Runs the ThreadDump tool as a separate dotnet process and checks its stdout. One test dumps a
 * target that is blocked in its own method. The other checks that a missing or non-numeric pid
 * prints nothing and exits with code 0.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class ThreadDumpTests
{
    private static string Tool => Path.Combine(Path.GetDirectoryName(typeof(ThreadDumpTests).Assembly.Location), "ThreadDump.dll");

    private static Process Start(string dll, string args)
    {
        // Redirecting stdin and stdout requires UseShellExecute to be false.
        var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
        {
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            UseShellExecute = false
        };
        return Process.Start(info);
    }

    [Fact]
    public void DumpsTheThreadsOfARunningProcessWithItsOwnFrames()
    {
        string target = Path.Combine(Path.GetDirectoryName(Tool), "DumpTarget.dll");
        using Process process = Start(target, "");
        try
        {
            // Waiting for "ready" ensures the target is already blocked inside
            // WaitForDumpInOwnMethod before the dump is taken.
            Assert.Equal("ready", process.StandardOutput.ReadLine());
            using Process tool = Start(Tool, process.Id.ToString());
            string dump = tool.StandardOutput.ReadToEnd();
            tool.WaitForExit();

            Assert.Matches(@"Thread OS=0x[0-9a-f]+ ManagedId=1", dump);
            Assert.Contains("DumpTarget.WaitForDumpInOwnMethod", dump);
        }
        finally
        {
            // Closing stdin ends the target's ReadLine, so it returns and exits.
            process.StandardInput.Close();
            process.WaitForExit(10000);
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("notapid")]
    public void PrintsNothingWithoutANumericPid(string args)
    {
        using Process tool = Start(Tool, args);
        string output = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();

        Assert.Equal("", output);
        Assert.Equal(0, tool.ExitCode);
    }
}
