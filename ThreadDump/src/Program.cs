/*
 * Prints the stack of each live managed thread in the process whose ID is the first argument, read
 * through ClrMD from a snapshot of that process.
 */
using System;
using System.Linq;
using Microsoft.Diagnostics.Runtime;

class Program
{
    static void Main(string[] args)
    {
        // A missing or non-numeric ID exits with no output.
        if (args.Length < 1 || !int.TryParse(args[0], out var pid))
            return;

        Console.Out.Write(CaptureThreadDump(pid));
    }

    static string CaptureThreadDump(int pid)
    {
        var sb = new System.Text.StringBuilder();

        using (var dataTarget = DataTarget.CreateSnapshotAndAttach(pid))
        {
            // Single throws unless exactly one CLR is loaded in the target.
            using var clr = dataTarget.ClrVersions.Single().CreateRuntime();

            foreach (var thread in clr.Threads)
            {
                if (!thread.IsAlive)
                    continue;

                sb.AppendLine($"Thread OS=0x{thread.OSThreadId:x} ManagedId={thread.ManagedThreadId}");
                foreach (var frame in thread.EnumerateStackTrace())
                {
                    // Frames with no managed method fall back to the frame's own text.
                    sb.AppendLine($"    {frame.Method?.Signature ?? frame.ToString()}");
                }
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }
}
