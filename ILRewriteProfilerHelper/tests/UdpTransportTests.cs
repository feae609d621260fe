/*
 * Checks the profiler helper's UDP sender against a loopback collector socket that reads its
 * datagrams and asserts byte offsets in them. The first test drives the sender directly: an
 * initialize message, batched method records, and a flush that a large captured body forces. Other
 * tests run the example app as a child process, read settings from an environment overriding a
 * config file, and parse a collector reply. Byte offsets are absolute within each datagram.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ILRewriteProfilerHelper;
using Xunit;

public class UdpTransportTests
{
    private static int Int(byte[] data, int offset) => BitConverter.ToInt32(data, offset);
    private static long Long(byte[] data, int offset) => BitConverter.ToInt64(data, offset);

    [Fact]
    public void RecordsOfAFlowReachTheCollectorInTheWrapLayout()
    {
        using var collector = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        collector.Client.ReceiveTimeout = 10000;
        // The collector binds port 0, so the sender is pointed at whatever ephemeral port the
        // system picked.
        var udp = new UDPclass("shop") { udpip = "127.0.0.1", udpport = ((IPEndPoint)collector.Client.LocalEndPoint).Port.ToString() };
        udp.startudpclient();

        // The sender batches records and sends a buffer once it passes 53248 bytes; the
        // initialize message goes first.
        var flow = new IntPtr(77);
        // The flow pointer 77 later shows up as a long at offset 25 of the batch header and as the
        // txid of each entry record.
        udp.transactionstartfunction(null, "/orders?id=7|GET", "Host=x", "", "", "corr", 0, 1000, "startFP", flow);
        for (int i = 0; i < 400; i++)
        {
            udp.methodentryexitfunction(flow, 5, 0, "/orders?id=7", -1, 1000 + i, 1, 0, null, null, "Shop.Orders.Get(System.Int32)", 5, -1, 0, 0, 0);
        }
        IPEndPoint from = null;
        byte[] initialize = collector.Receive(ref from);
        Assert.Equal((byte)'^', initialize[0]);
        // Offset 23 of each message holds a short type code, which is 8 here and 0 for the batch
        // below.
        Assert.Equal(8, BitConverter.ToInt16(initialize, 23));
        Assert.Contains("appName=shop;agentName=shop", Encoding.ASCII.GetString(initialize));
        byte[] batch = collector.Receive(ref from);

        string text = Encoding.ASCII.GetString(batch);
        Assert.Contains("/orders?id=7|GET", text);
        Assert.Equal(0, BitConverter.ToInt16(batch, 23));
        Assert.Equal(77, Long(batch, 25));
        // An entry record: '^', header and total length, direction, '|', mid, txid, tid, ts, the
        // four string lengths, two flags, then the strings.
        int entry = text.IndexOf("Shop.Orders.Get", StringComparison.Ordinal);
        // The strings start 66 bytes after the record's '^': mid at 14, txid at 18, ts at 34, the
        // first string length at 42, the second at 46.
        int fields = entry - 66;
        Assert.Equal((byte)'^', batch[fields]);
        Assert.Equal((byte)'|', batch[fields + 13]);
        Assert.Equal(5, Int(batch, fields + 14));
        Assert.Equal(77, Long(batch, fields + 18));
        Assert.Equal(1000, Long(batch, fields + 34));
        Assert.Equal("Shop.Orders.Get(System.Int32)".Length, Int(batch, fields + 42));
        // With the method name 29 characters long, the URL starts 29 bytes after it and runs for
        // 12 characters.
        Assert.Equal("/orders?id=7", text.Substring(entry + Int(batch, fields + 42), Int(batch, fields + 46)));

        // A captured body that does not fit behind the batched records sends them first.
        while (udp.len < 52000)
        {
            udp.methodentryexitfunction(flow, 5, 0, "/orders?id=8", -1, 2000, 1, 0, null, null, "Shop.Orders.Get(System.Int32)", 5, -1, 0, 0, 0);
        }
        udp.capturereqrespfunction(flow, new string('b', 4000), "resp", 200, "Shop.Orders.Get(System.Int32)", null, null, null, 0, 0);
        Assert.Contains("/orders?id=8", Encoding.ASCII.GetString(collector.Receive(ref from)));
    }

    // Runs the example in serverless mode against a collector on 127.0.0.1 and returns the
    // initialize message and the batch its heartbeat sends.
    private static System.Collections.Generic.List<byte[]> RunExample(string mode, UdpClient collector, int port)
    {
        // Maps the test output directory to the example's output directory by swapping tests/bin
        // for example/bin in the path.
        string example = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin")), "Example.dll");
        var info = new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{example}\" {port}") { RedirectStandardOutput = true };
        info.Environment["QUALATRA_APP_AGENT_SERVERLESS_MODE"] = mode;
        info.Environment["QUALATRA_APP_AGENT_PROXYIP"] = "127.0.0.1";
        info.Environment["QUALATRA_APP_AGENT_PROXYPORT"] = ((IPEndPoint)collector.Client.LocalEndPoint).Port.ToString();
        info.Environment["ILREWRITE_STUB_EVENTS"] = Path.GetTempFileName();
        using var process = System.Diagnostics.Process.Start(info);
        var datagrams = new System.Collections.Generic.List<byte[]>();
        // Timeout is 150 seconds, because the child must start up and send a heartbeat first.
        collector.Client.ReceiveTimeout = 150000;
        IPEndPoint from = null;
        datagrams.Add(collector.Receive(ref from));
        datagrams.Add(collector.Receive(ref from));
        // Stdout is drained before WaitForExit, so the child cannot block on a full pipe.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return datagrams;
    }

    [Fact]
    public async System.Threading.Tasks.Task ExampleInServerlessModeSendsTheRecordsOfItsRequests()
    {
        using var first = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var second = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // A second example runs concurrently with mode "tcp+udp", its own collector and its own
        // port, so the two runs do not collide.
        var both = System.Threading.Tasks.Task.Run(() => RunExample("tcp+udp", second, 5061));
        var datagrams = RunExample("1", first, 5060);

        Assert.Equal(8, BitConverter.ToInt16(datagrams[0], 23));
        // The int at offset 37 of the initialize message is 0 for mode "1" and 1 for "tcp+udp".
        Assert.Equal(0, Int(datagrams[0], 37));
        Assert.Equal(1, Int((await both)[0], 37));
        byte[] batch = datagrams.Last();
        string text = Encoding.ASCII.GetString(batch);
        // The int at offset 1 of the initialize message is used as the length of a wrap header.
        int whLen = Int(datagrams[0], 1);
        // The batch must end in a wrap header of whLen bytes plus one final byte, and that
        // header's type short must be 3.
        Assert.Equal(3, BitConverter.ToInt16(batch, batch.Length - 1 - whLen + 23));
        Assert.Contains("/orders|GET", text);
        Assert.Contains("/orders?id=7|GET", text);
        // The entry record of the second request names its method and the flow of its wrap header.
        int entry = text.IndexOf("Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync(Microsoft.AspNetCore.Hosting.HostingApplication+Context)/orders?id=7", StringComparison.Ordinal);
        int fields = entry - 66;
        Assert.Equal((byte)'^', batch[fields]);
        // The record's txid must equal the flow in the wrap header that sits directly before it.
        Assert.Equal(Long(batch, fields - whLen + 25), Long(batch, fields + 18));
        // The timestamp must be a large clock reading, unlike the small ts values passed in the
        // first test.
        Assert.True(Long(batch, fields + 34) > 1700000000000000L);
    }

    [Fact]
    public void SettingsComeFromTheEnvironmentBeforeTheFile()
    {
        string home = Path.Combine(Path.GetTempPath(), "ndhome-" + Guid.NewGuid());
        Directory.CreateDirectory(Path.Combine(home, "DotNetC", "config"));
        File.WriteAllLines(Path.Combine(home, "DotNetC", "config", "ndsettings.conf"), new[] { "PROXYIP=10.0.0.9", "tier=web" });
        // NDHOME is process-wide, so the finally block resets it and the proxy variable for the
        // other tests.
        Environment.SetEnvironmentVariable("NDHOME", home);
        try
        {
            var udp = new UDPclass("shop");
            Assert.Equal("10.0.0.9", udp.Getvariable("PROXYIP"));
            // The file writes "tier" in lowercase and the lookup uses "TIER", so the file keys are
            // matched without regard to case.
            Assert.Equal("web", udp.Getvariable("TIER"));
            Environment.SetEnvironmentVariable("QUALATRA_APP_AGENT_PROXYIP", "127.0.0.1");
            Assert.Equal("127.0.0.1", udp.Getvariable("PROXYIP"));
            Assert.Null(udp.Getvariable("PROXYPORT"));
            Environment.SetEnvironmentVariable("QUALATRA_APP_AGENT_PROXYIP", null);
            Environment.SetEnvironmentVariable("NDHOME", Path.Combine(home, "none"));
            udp.startudpclient();
            Assert.Equal("127.0.0.1:443", udp.ep.ToString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("QUALATRA_APP_AGENT_PROXYIP", null);
            Environment.SetEnvironmentVariable("NDHOME", null);
        }
    }

    [Fact]
    public void CollectorReplySetsTheKnownKeys()
    {
        var udp = new UDPclass("shop");
        string reply = "{\"AppId\": {\"id\": 12}, \"TierInfo\": {\"tierID\": 3, \"AppServerID\": 4, \"appID\": 12}, \"Unknown\": {\"x\": 1}}";

        // The reply holds an "Unknown" section, which must be skipped while the known keys are
        // still filled.
        udp.parseJSON(ref reply);

        Assert.Equal(12, udp.recvstructure1.appId.id);
        Assert.Equal(3, udp.recvstructure1.tierInfo.tierID);
        Assert.Equal(4, udp.recvstructure1.tierInfo.AppServerID);
        Assert.False(udp.ReturnenableNDsession());
    }
}
