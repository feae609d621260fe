using System;
using System.Threading;

// Waits in a method of its own until its standard input closes, so a dump of it shows that frame.
class DumpTarget
{
    static void Main()
    {
        WaitForDumpInOwnMethod();
    }

    static void WaitForDumpInOwnMethod()
    {
        Console.WriteLine("ready");
        Console.In.ReadLine();
    }
}
