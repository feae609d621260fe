/*
 * Batches telemetry records into a shared byte buffer, sends the batches as UDP datagrams to a
 * collector endpoint, and reads settings that come back on the same socket. startudpclient must
 * run first. It resolves the endpoint from the environment or ndsettings.conf, builds the buffer
 * pool and the socket, and starts a sender task, a heartbeat task and a receive thread. Each
 * record method writes a wrap header and a little-endian record into globalbyte1 under
 * bytearray_lockObject. Once len reaches 53248, that buffer is swapped for a pooled one and queued
 * in PrintList under global_lockObject; the sender sends it and the send callback returns it to
 * the pool. Incoming datagrams are matched with regular expressions and stored in recvstructure1.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace ILRewriteProfilerHelper
{
    // Class to convert UDP header to byte array
    public class UDPclass
    {
        /// <summary>
        /// Process name from the constructor; preparewrapheader puts it into the tag string twice,
        /// as appName and as agentName.
        /// </summary>
        public string applicationName;
        /// <summary>
        /// Cached Marshal.SizeOf result for the wrap header struct, where 0 means not computed yet,
        /// so the first header build fills it. The other length fields below follow the same
        /// zero-means-unset rule for their own structs.
        /// </summary>
        public int WrapHeaderVarlen = 0;
        public string serverName;
        public string tagsString;
        public string tiername;
        public int MsgHdrlen = 0;
        public int MethodEntryVarlen = 0;
        public int MethodExitVarlen = 0;
        public int transactionStartVarlen = 0;
        public int transactionEndlen = 0;
        public int Reqrespheadervarlen = 0;
        /// <summary>
        /// Read on every wrap header. The value comes from s_protocol, which is computed once per
        /// process, so changing the environment variable later has no effect.
        /// </summary>
        private static int Protocol {
            get => s_protocol.Value;
        }
        /// <summary>
        /// Filled buffers waiting to be sent. Producers add to it and Pulse;
        /// CheckAndPrintByteArrayList drains it. Every access shown here holds global_lockObject.
        /// </summary>
        private List<DataItem> PrintList = new List<DataItem>();


        public UDPclass(string processname)
        {
            applicationName = processname;
        }

        public Thread receiveThread;
        public bool isReceiving;
        public UdpClient UdpClient;
        /// <summary>
        /// The one datagram socket: CheckAndPrintByteArrayList sends on it and ReceiveData reads
        /// from it, so replies must reach the local port it is bound to in startudpclient.
        /// </summary>
        public Socket s = null;
        /// <summary>
        /// Destination of every send, built from udpip and udpport in startudpclient.
        /// </summary>
        public IPEndPoint ep = null;
        public ByteArrayPool bytearray55kb;
        /// <summary>
        /// Each ReceiveFrom overwrites it with the sender's address; it starts as any-address, port
        /// 0.
        /// </summary>
        public EndPoint remoteEndpoint;
        /// <summary>
        /// If udpip and udpport are set before startudpclient, the PROXYIP and PROXYPORT lookups
        /// are skipped; otherwise startudpclient fills them, with defaults when the settings are
        /// missing.
        /// </summary>
        public string udpip = null;
        public string udpport = null;
        public ProfilerHelper profilerHelper = null;
        /// <summary>
        /// The batch being written now, with len as its write offset. The record methods touch both
        /// under bytearray_lockObject and replace both together at hand-off. Its size matches the
        /// pool's array size, so after it is sent, Release accepts it into the pool.
        /// </summary>
        public byte[] globalbyte1 = new byte[55296]; // 54000 + 1296
        /// <summary>
        /// Guards globalbyte1 and len while a record is built. Where both locks are taken, this one
        /// comes first and global_lockObject is nested inside it.
        /// </summary>
        private readonly object bytearray_lockObject = new object();
        /// <summary>
        /// Guards PrintList and is also the monitor that the sender waits on and producers pulse.
        /// </summary>
        private readonly object global_lockObject = new object();
        /// <summary>
        /// Write offset into globalbyte1 and also the byte count of the batch. The hand-off
        /// threshold of 53248 (52 * 1024) leaves 2048 bytes of the 55296-byte buffer for the record
        /// that crosses it.
        /// </summary>
        public int len = 0;
        /// <summary>
        /// Settings parsed from received datagrams by parseJSON. Each section is replaced whole,
        /// and only when all of its fields are found and parse.
        /// </summary>
        public recvstructure recvstructure1 = new recvstructure();
        /// <summary>
        /// The environment variable QUALATRA_APP_AGENT_&lt;key&gt; wins over the file. Even an empty
        /// value counts, because only null falls through to the file.
        /// </summary>
        public string Getvariable(string key)
        {
            // The config path is worked out before the override check, so a set
            // QUALATRA_APP_AGENT_ variable still costs the File.Exists probes but no file read.
            try
            {
                string ndhome = Environment.GetEnvironmentVariable("NDHOME");

                // Fall back to a default ND dir if NDHOME is not set
                if (string.IsNullOrWhiteSpace(ndhome))
                {
                    ndhome = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                        ? @"C:\opt\priteria\netdiagnostics"
                        : "/opt/priteria/netdiagnostics";
                }

                // Determine the appropriate config file path
                string configFilePath = Path.Combine(ndhome, "dotnet", "config", "ndsettings.conf");

                // Check if the file for dotnet exists; fallback to DotNetC if not
                if (!File.Exists(configFilePath))
                {
                    // DotNetC is used only when the dotnet file is missing and the DotNetC file
                    // exists. If neither exists, the dotnet path stays, and GetValueForKeyword
                    // logs the IOException and returns null.
                    string fallbackPath = Path.Combine(ndhome, "DotNetC", "config", "ndsettings.conf");
                    if (File.Exists(fallbackPath))
                    {
                        configFilePath = fallbackPath;
                    }
                }

                // Check for environment variable override
                string envVarName = "QUALATRA_APP_AGENT_" + key;
                string overriddenValue = Environment.GetEnvironmentVariable(envVarName);
                if (overriddenValue != null)
                {
                    return overriddenValue;
                }

                // Retrieve the value from the configuration file
                return GetValueForKeyword(configFilePath, key);
            }
            catch (Exception ex)
            {
                // Exceptions that GetValueForKeyword does not handle, such as access denied on the
                // file, land here and also yield null, so callers see every failure as "not
                // configured".
                ProfilerHelper.Log(LogLevel.ERROR, "An error occurred in Getvariable: " + ex.Message);
                return null;
            }
        }


        // Method to get the value for a given keyword from ndsettings.conf file
        public string GetValueForKeyword(string filePath, string keyword)
        {
            // Only IOException is handled here, which covers a missing file or directory. Other
            // exceptions travel up to Getvariable's handler.
            try
            {
                // Read all lines from the file
                string[] lines = File.ReadAllLines(filePath);

                // Lines are scanned in order, and the first one that starts with the keyword
                // followed directly by '=' wins, ignoring case. Leading spaces or a space before
                // '=' prevent a match. Split with a count of 2 keeps any later '=' in the value,
                // and Trim removes the spaces around it. Example: for keyword TIER, the line
                // "tier= a=b " yields "a=b", while "TIERNAME=x" does not match.
                foreach (string line in lines)
                {
                    // Check if the line starts with the specified keyword followed by =
                    if (line.StartsWith(keyword + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Split the line to extract the value after the keyword
                        string[] parts = line.Split(new[] { '=' }, 2);

                        // Check if the line contains both keyword and value
                        if (parts.Length == 2)
                        {
                            // Return the value associated with the keyword
                            return parts[1].Trim();
                        }
                    }
                }

                // If keyword not found, return null
                return null;
            }
            catch (IOException e)
            {
                // Log any IO exceptions
                ProfilerHelper.Log(LogLevel.ERROR, "Error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// True when the last NDCookie section that was accepted had a nonzero enableNDSession.
        /// Until such a section arrives, it reads whatever recvstructure1 starts with.
        /// </summary>
        public bool ReturnenableNDsession()
        {
            if (recvstructure1.nDCookie.enableNDSession != 0)
            {
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Runs forever on the pool thread that startudpclient gives it. It contains no await, so
        /// the whole loop runs synchronously inside that Task.Run delegate. Sends are started while
        /// global_lockObject is held, so a producer handing off a batch blocks until every queued
        /// send has started and the list is cleared.
        /// </summary>
        public async Task CheckAndPrintByteArrayList()
        {
            while (true)
            {
                try
                {
                    lock (global_lockObject)
                    {
                        // Monitor.Wait releases the lock until a producer calls Pulse. It waits
                        // only while nothing is queued, so items added before this loop got the
                        // lock (their Pulse found no waiter) go out at once.
                        if (PrintList.Count == 0)
                            Monitor.Wait(global_lockObject); // Wait for notification

                        foreach (var item in PrintList)
                        {
                            // Each DataItem is sent as one datagram of item.IntValue bytes. With
                            // the 53248-byte threshold, that is at most one buffer of 55296 bytes.
                            // SendChunk returns the byte array to the pool once the send is
                            // complete.
                            SendChunk(s, ep, item.ByteArray, 0, item.IntValue);
                            ProfilerHelper.Log(LogLevel.DEBUG, "Message sent to UDP server: " + item.IntValue);
                        }
                        // Clear the list after sending all data
                        PrintList.Clear();
                    }
                }
                catch (Exception ex)
                {
                    // An exception from starting a send is logged and the loop goes on to wait or
                    // send again.
                    ProfilerHelper.Log(LogLevel.ERROR, "EXCEPTION: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Starts an asynchronous send of chunkSize bytes of data from offset to ep and returns at
        /// once. The array then belongs to the callback, which ends the send and, in finally,
        /// returns the array to the pool whether the send worked or not. Release also zeroes it, so
        /// the caller must not touch the array after this call.
        /// </summary>
        private void SendChunk(Socket s, EndPoint ep, byte[] data, int offset, int chunkSize)
        {
            s.BeginSendTo(data, offset, chunkSize, SocketFlags.None, ep,
                ar =>
                {
                    try
                    {
                        s.EndSendTo(ar);
                    }
                    catch (Exception ex)
                    {
                        ProfilerHelper.Log(LogLevel.ERROR, "Error: " + ex.Message);
                    }
                    finally
                    {
                        // Return the byte array to the pool
                        bytearray55kb.Release(data);
                    }
                }, null);
        }
        /// <summary>
        /// Hands off the current batch once it has reached 53248 bytes, by the same steps the
        /// record methods use inline: queue and pulse, then a fresh pooled buffer with len back at
        /// 0. Below the threshold it does nothing. It takes only global_lockObject, not
        /// bytearray_lockObject.
        /// </summary>
        public void StoreByteArrays()
        {
            if (len >= 53248)
            {
                lock (global_lockObject)
                {
                    DataItem globalData = new DataItem(len, ref globalbyte1);
                    PrintList.Add(globalData);

                    Monitor.Pulse(global_lockObject); // Notify the thread
                }

                globalbyte1 = bytearray55kb.Acquire();
                len = 0;
            }
        }

        public void GetByteslong(long value, Int32 offset)
        {
            // Writes the value least significant byte first into the 8 bytes at offset. Example:
            // 0x0102 at offset 10 puts 0x02 at 10, 0x01 at 11 and zeros at 12 through 17. An
            // offset above 55288 runs off the 55296-byte buffer and throws
            // IndexOutOfRangeException.
            for (int i = 0; i < 8; i++)
            {
                globalbyte1[offset + i] = (byte)(value >> (i * 8));
            }
        }

        public void GetBytesint(int value, Int32 offset)
        {
            // Same little-endian order in 4 bytes: -1 becomes FF FF FF FF, and 300 (0x12C) becomes
            // 2C 01 00 00.
            globalbyte1[offset + 0] = (byte)(value & 0xFF);
            globalbyte1[offset + 1] = (byte)((value >> 8) & 0xFF);
            globalbyte1[offset + 2] = (byte)((value >> 16) & 0xFF);
            globalbyte1[offset + 3] = (byte)((value >> 24) & 0xFF);

        }

        public void GetBytesshort(short value, Int32 offset)
        {
            // Two bytes, low byte first, so the header version 2 goes out as 02 00.
            globalbyte1[offset + 0] = (byte)(value & 0xFF);
            globalbyte1[offset + 1] = (byte)((value >> 8) & 0xFF);
        }
        private static string GetMachineName()
        {
            // On failure the result is an empty string, not null, so callers store "" as
            // serverName and do not look it up again.
            string machineName = string.Empty;
            try
            {
                machineName = System.Net.Dns.GetHostName();
            }
            catch (Exception ex)
            {
                ProfilerHelper.Log(LogLevel.ERROR, $"Error retrieving machine name: {ex.Message}");
            }
            return machineName;
        }

        // Method to prepare wrap header
        public int preparewrapheader()
        {
            // The server name resolves lazily, first from the SERVER setting and then from the
            // host name. Once it is non-null, it is kept for the life of the object.
            if (serverName == null)
            {
                serverName = Getvariable("SERVER");
                if (serverName == null)
                {
                    serverName = GetMachineName();
                }
            }
            if (tiername == null)
            {
                // TIER may stay null. The tag string then holds "tierName=;", and because tiername
                // is still null, the setting is looked up again on every call, which means another
                // config file read.
                tiername = Getvariable("TIER");
            }

            if (tagsString == null)
            {
                // Built once and cached, so later changes to serverName or tiername do not reach
                // it. Example: tier web, server host1 and app svc give
                // "tierName=web;ndAppServerHost=host1;appName=svc;agentName=svc".
                tagsString = $"tierName={tiername};ndAppServerHost={serverName};appName={applicationName};agentName={applicationName}";
            }

            // Check if WrapHeaderVarlen is already calculated
            if (WrapHeaderVarlen == 0)
            {
                WrapHeaderVarlen = Marshal.SizeOf(typeof(WrapHeaderVar));
            }

            int tagslen = tagsString?.Length ?? 0;
            string apiReqId = "apiReqId";
            string awsReqId = "awsReqId";
            string azurefunction = "azurefunction";

            // The three literals add 8 + 8 + 13 = 29, and 1 more is added, so WhLen =
            // SizeOf(WrapHeaderVar) + tag length + 30; a 60-char tag string gives
            // SizeOf(WrapHeaderVar) + 90. populatewrapheader writes this number as the header's
            // length field, so callers pass the result on unchanged.
            int WhLen = WrapHeaderVarlen + tagslen + apiReqId.Length + awsReqId.Length + azurefunction.Length + 1;

            return WhLen;
        }

        // Method to populate wrap header
        public void populatewrapheader(IntPtr tlsData, int WhLen, short msgType)
        {
            // The same literals as in preparewrapheader. Keep the two methods in step, because the
            // WhLen passed in counts these lengths.
            string apiReqId = "apiReqId";
            string awsReqId = "awsReqId";
            string azurefunction = "azurefunction";

            // Repeats the lazy resolution, so this method still fills the tags when
            // preparewrapheader was not called first.
            if (serverName == null)
            {
                serverName = Getvariable("SERVER");
                if (serverName == null)
                {
                    serverName = GetMachineName();
                }
            }
            if (tiername == null)
            {
                tiername = Getvariable("TIER");
            }

            if (tagsString == null)
            {
                tagsString = $"tierName={tiername};ndAppServerHost={serverName};appName={applicationName};agentName={applicationName}";
            }

            // Check if WrapHeaderVarlen is already calculated
            if (WrapHeaderVarlen == 0)
            {
                WrapHeaderVarlen = Marshal.SizeOf(typeof(WrapHeaderVar));
            }

            // These operands are literals and never null, so the lengths are 8, 8 and 13, and all
            // three strings below are always written.
            int apiReqIdlen = apiReqId?.Length ?? 0;
            int awsReqIdlen = awsReqId?.Length ?? 0;
            int tagslen = tagsString?.Length ?? 0;
            int azurefunctionlen = azurefunction?.Length ?? 0;

            // Populate the wrap header

            globalbyte1[len] = (byte)'^';
            len += 1;

            short Version = 2;
            // The fixed part written from here is five ints (WhLen and four lengths), version and
            // msgType as shorts, parent txid as a long, then status -1 and Protocol as ints. With
            // the leading '^' that is 41 bytes, so with the 29 literal bytes and a 60-char tag
            // string, the header takes 130 bytes of the buffer.
            GetBytesint(WhLen, len); // WhLen
            len += 4;

            GetBytesint(apiReqIdlen, len); // apiReqId length
            len += 4;

            GetBytesint(awsReqIdlen, len); // awsReqId length
            len += 4;

            GetBytesint(azurefunctionlen, len); // azurefunction length
            len += 4;

            GetBytesint(tagslen, len); // wrapperTxTags length
            len += 4;

            GetBytesshort(Version, len); // version
            len += 2;

            GetBytesshort(msgType, len); // msg_type
            len += 2;

            // parent_txid is the caller's transaction pointer value written as a number; the
            // heartbeat and init messages pass 0.
            GetByteslong(tlsData, len); // parent_txid
            len += 8;

            GetBytesint(-1, len); // status_code
            len += 4;

            // 1 or 0, as chosen by s_protocol from the serverless mode setting.
            GetBytesint(Protocol, len); // Protocol Code
            len += 4;


            if (apiReqIdlen > 0)
            {

                GetBytesstring(apiReqId, apiReqIdlen, len);
                len += apiReqIdlen;
            }

            if (awsReqIdlen > 0)
            {

                GetBytesstring(awsReqId, awsReqIdlen, len);
                len += awsReqIdlen;
            }

            if (azurefunctionlen > 0)
            {

                GetBytesstring(azurefunction, azurefunctionlen, len);
                len += azurefunctionlen;
            }


            // Tags come last, after the three literal strings, in the same order as their length
            // fields above.
            if (tagslen > 0)
            {

                GetBytesstring(tagsString, tagslen, len);
                len += tagslen;
            }
        }

        /// <summary>
        /// Appends one method entry record (eventType 0) or exit record (eventType 1), each
        /// preceded by its own wrap header; any other eventType is only logged. Both branches take
        /// the same steps: compute lengths, write under bytearray_lockObject, swap the buffer at
        /// 53248 bytes, then queue the full buffer after that lock is released. tid comes from
        /// Thread.CurrentThread, not from the threadId argument.
        /// </summary>
        public void methodentryexitfunction(
    [In] IntPtr tlsData,
    [In] ulong finfo,int eventType,
    string urlStr,
    int statuscode,
    long methodWallTime,
    ulong threadId, 
    int isCallOutDone, 
    string RequestNotificationPhase,
    string DBQueryParam,
    string methodName, 
    int mid,
    int StatusCode, 
    long dur,
    int hashCode, 
    int isAsynCall)
        {
            // len2 stays 0 unless this call filled the batch. If it did, len2 holds the batch size
            // and refByteArray holds the full buffer, both carried out of the first lock to be
            // queued.
            int len2 = 0;
            byte[] refByteArray = null;
            int isCallOutFlag = 0;

            if (eventType == 0)
            {
                try
                {
                    // Enter method body
                    ProfilerHelper.Log(LogLevel.DEBUG, "methodentryfunction tlsdata " + tlsData + " for methodname " + methodName + " methodWallTime " + methodWallTime);
                    // The whole record, wrap header included, is built inside this lock, so
                    // records from different threads never interleave inside globalbyte1.
                    lock (bytearray_lockObject)
                    {
                        String OldUrlStr = null;
                        int MethodNamelen = methodName?.Length ?? 0;
                        int Urllen = urlStr?.Length ?? 0;
                        int OldUrllen = 0;
                        int DBQueryParamLen = DBQueryParam?.Length ?? 0;

                        // Check if MsgHdrlen is already calculated
                        if (MsgHdrlen == 0)
                        {
                            MsgHdrlen = Marshal.SizeOf(typeof(MsgHdr));
                        }

                        int Msglen = MsgHdrlen;

                        // Check if MethodEntryVarlen is already calculated
                        if (MethodEntryVarlen == 0)
                        {
                            MethodEntryVarlen = Marshal.SizeOf(typeof(MethodEntryVar_t));
                        }

                        // Length field of the entry record: entry struct size plus message header
                        // size plus the string lengths plus 3. Example: a 12-char method name, a
                        // 30-char URL and no query give MethodEntryVarlen + MsgHdrlen + 45.
                        // OldUrllen is always 0 here.
                        int MethodEntryLen = MethodEntryVarlen + Msglen + MethodNamelen + Urllen + OldUrllen + DBQueryParamLen + 3;

                        int WhLen = preparewrapheader();

                        // Message type 0 in the wrap header. The entry, exit, transaction and
                        // capture records all pass 0; the heartbeat passes 3 and the init message
                        // 8.
                        populatewrapheader(tlsData, WhLen, 0);

                        int direction = 0;
                        // After the '^', three ints (Msglen, total length and direction, here 0)
                        // precede the '|' that opens the record body.
                        globalbyte1[len] = (byte)'^';
                        len += 1;

                        GetBytesint(Msglen, len); // Msglen
                        len += 4;

                        GetBytesint(MethodEntryLen, len); // total len
                        len += 4;

                        GetBytesint(direction, len); // direction
                        len += 4;

                        globalbyte1[len] = (byte)'|';
                        len += 1;

                        GetBytesint(mid, len);  // mid
                        len += 4;

                        GetByteslong(tlsData, len);  // txid
                        len += 8;

                        GetByteslong(Thread.CurrentThread.ManagedThreadId, len);  // tid
                        len += 8;

                        GetByteslong(methodWallTime, len);  // ts
                        len += 8;

                        GetBytesint(MethodNamelen, len);  // pnlen
                        len += 4;

                        GetBytesint(Urllen, len);  // uslen
                        len += 4;

                        // OldUrllen and isCallOutFlag are always 0 here and OldUrlStr is null, so
                        // the old-URL block below never writes. The fixed bytes are 66: 14 for
                        // '^', three ints and '|', then mid, txid, tid, ts and six ints.
                        GetBytesint(OldUrllen, len); // ouslen
                        len += 4;

                        GetBytesint(DBQueryParamLen, len); // dblen
                        len += 4;

                        GetBytesint(isCallOutFlag, len); // iscallout
                        len += 4;

                        GetBytesint(isAsynCall, len); // isasyncall
                        len += 4;

                        // Strings follow in the order of their length fields (method name, URL, DB
                        // query), and a '\n' ends the record.
                        if (MethodNamelen > 0)
                        {
                            GetBytesstring(methodName, MethodNamelen, len);
                            len += MethodNamelen;
                        }

                        if (Urllen > 0)
                        {
                            GetBytesstring(urlStr, Urllen, len);
                            len += Urllen;
                        }

                        if (OldUrllen > 0)
                        {
                            GetBytesstring(OldUrlStr, OldUrllen, len);
                            len += OldUrllen;
                        }

                        if (DBQueryParamLen > 0)
                        {
                            GetBytesstring(DBQueryParam, DBQueryParamLen, len);
                            len += DBQueryParamLen;
                        }

                        globalbyte1[len] = (byte)'\n';
                        len += 1;
                        // The check comes after the record is complete, so a batch always ends on
                        // a record boundary. Example: at len 53000, a 300-byte record ends at
                        // 53300, crosses 53248 and triggers the swap; the next record starts at 0
                        // in a fresh buffer.
                        if (len >= 53248)
                        {
                            // Store the byte array and step3: return new bytearray
                            refByteArray = globalbyte1;
                            len2 = len;
                            globalbyte1 = bytearray55kb.Acquire();
                            len = 0;
                        }

                    }
                    // Queueing happens after bytearray_lockObject is released, so other threads
                    // can already write into the new buffer while this one waits for
                    // global_lockObject.
                    if (len2 > 0)
                    {
                        lock (global_lockObject)
                        {
                            DataItem diObject = new DataItem(len2, ref refByteArray);
                            PrintList.Add(diObject);

                            Monitor.Pulse(global_lockObject); // Notify the thread
                        }

                    }
                }
                catch (Exception ex)
                {
                    // For exceptions with this HResult, the half-written buffer goes back to the
                    // pool, which zeroes it, and a fresh one starts at len 0, so every record
                    // batched in it is dropped. Other exceptions leave the buffer and len as they
                    // were.
                    if (ex.HResult == unchecked((int)0x80131508))
                    {
                        lock (bytearray_lockObject)
                        {
                            bytearray55kb.Release(globalbyte1);
                            globalbyte1 = bytearray55kb.Acquire();
                            len = 0;
                        }
                    }
                    ProfilerHelper.Log(LogLevel.ERROR, "An error occurred in methodexitfunction: " + ex.Message);
                    StackTrace st1 = new StackTrace(ex, true);
                    // Frame 0 of the exception's trace is where it was thrown. GetFileLineNumber
                    // gives 0 when no debug symbols are available.
                    StackFrame frame = st1.GetFrame(0);
                    int line = frame.GetFileLineNumber();
                    ProfilerHelper.Log(LogLevel.ERROR, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + line);
                    // Environment.StackTrace captures the path into this catch block, which shows
                    // who called the record method, unlike the thrown exception's own frame.
                    string stackTrace = Environment.StackTrace;
                    ProfilerHelper.Log(LogLevel.ERROR, "StackTrace:\n" + stackTrace);
                }
            }
            else if (eventType == 1)// it will be for exit event
            {
                try
                {
                    // Enter method body
                    ProfilerHelper.Log(LogLevel.DEBUG, "methodexitfunction tlsdata " + tlsData + " for methodname " + methodName + "%%%%%%%%%%methodWallTime: " + methodWallTime);
                    // Same locking, flush and hand-off steps as the entry branch.
                    lock (bytearray_lockObject)
                    {
                        int direction1 = 1;
                        long ts = methodWallTime;
                        long port = 0;
                        int MethodNamelen = methodName?.Length ?? 0;
                        int Urllen = urlStr?.Length ?? 0;
                        int RequestNotificationlen = RequestNotificationPhase?.Length ?? 0;


                        // Check if MsgHdrlen is already calculated
                        if (MsgHdrlen == 0)
                        {
                            MsgHdrlen = Marshal.SizeOf(typeof(MsgHdr));
                        }

                        int Msglen = MsgHdrlen;

                        // Check if MethodExitVarlen is already calculated
                        if (MethodExitVarlen == 0)
                        {
                            MethodExitVarlen = Marshal.SizeOf<MethodExitVar_t>();
                        }
                        int WhLen = preparewrapheader();
                        // Exit length: exit struct size plus header size plus the name, URL and
                        // notification phase lengths plus 3. Example: a 12-char name, no URL and a
                        // 14-char phase give MethodExitVarlen + MsgHdrlen + 29.
                        int MethodExitLen = MethodExitVarlen + Msglen + MethodNamelen + Urllen + RequestNotificationlen + 3;

                        populatewrapheader(tlsData, WhLen, 0);

                        int direction = 1;
                        globalbyte1[len] = (byte)'^';
                        len += 1;

                        GetBytesint(Msglen, len); // Msglen
                        len += 4;

                        GetBytesint(MethodExitLen, len); // total len
                        len += 4;

                        GetBytesint(direction, len); // direction
                        len += 4;

                        globalbyte1[len] = (byte)'|';
                        len += 1;

                        // The status comes from the StatusCode argument, not from statuscode.
                        GetBytesint(StatusCode, len);  // statuscode
                        len += 4;

                        GetBytesint(mid, len);  // mid
                        len += 4;

                        // eventType is always 1 on this branch. direction1 is also 1 and goes out
                        // in the slot that the label calls isparentasyn.
                        GetBytesint(eventType, len);  // eventType
                        len += 4;

                        GetBytesint(direction1, len);  // isparentasyn call
                        len += 4;

                        GetByteslong(Thread.CurrentThread.ManagedThreadId, len);  // tid
                        len += 8;

                        GetByteslong(ts, len);  // ts
                        len += 8;

                        GetByteslong(tlsData, len);  // txid
                        len += 8;

                        // port and carlen are always written as 0. The fixed bytes are 98: 14 for
                        // '^', three ints and '|', 16 for four ints, 32 for tid, ts, txid and
                        // parent_tx, 12 for three lengths, 16 for carlen and dur, and 8 for the
                        // two flags.
                        GetByteslong(port, len);  // parent_tx
                        len += 8;

                        GetBytesint(MethodNamelen, len); // pnlen
                        len += 4;

                        GetBytesint(Urllen, len);  // uslen
                        len += 4;

                        GetBytesint(RequestNotificationlen, len); // rnlen
                        len += 4;

                        GetByteslong(0, len);  // carlen
                        len += 8;

                        // dur is the caller's duration, written as 8 little-endian bytes.
                        GetByteslong(dur, len);
                        len += 8;

                        GetBytesint(isCallOutFlag, len); // iscallout
                        len += 4;

                        GetBytesint(isAsynCall, len); // isasyncall
                        len += 4;

                        if (MethodNamelen > 0)
                        {

                            GetBytesstring(methodName, MethodNamelen, len);
                            len += MethodNamelen;
                        }

                        if (Urllen > 0)
                        {

                            GetBytesstring(urlStr, Urllen, len);
                            len += Urllen;
                        }

                        if (RequestNotificationlen > 0)
                        {

                            GetBytesstring(RequestNotificationPhase, RequestNotificationlen, len);
                            len += RequestNotificationlen;
                        }

                        globalbyte1[len] = (byte)'\n';
                        len += 1;
                        if (len >= 53248)
                        {
                            //step2 : Store the byte array
                            refByteArray = globalbyte1;
                            len2 = len;

                            // step3: return new bytearray
                            globalbyte1 = bytearray55kb.Acquire();
                            len = 0;
                        }

                    }
                    if (len2 > 0)
                    {
                        lock (global_lockObject)
                        {
                            DataItem diObject = new DataItem(len2, ref refByteArray);
                            PrintList.Add(diObject);

                            Monitor.Pulse(global_lockObject); // Notify the thread
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Same recovery as the entry branch: with this HResult the batch is dropped
                    // and the buffer restarts at 0.
                    if (ex.HResult == unchecked((int)0x80131508))
                    {
                        lock (bytearray_lockObject)
                        {
                            bytearray55kb.Release(globalbyte1);
                            globalbyte1 = bytearray55kb.Acquire();
                            len = 0;
                        }
                    }
                    ProfilerHelper.Log(LogLevel.ERROR, "An error occurred in methodexitfunction: " + ex.Message);
                    StackTrace st1 = new StackTrace(ex, true);
                    StackFrame frame = st1.GetFrame(0);
                    int line = frame.GetFileLineNumber();
                    ProfilerHelper.Log(LogLevel.ERROR, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + line);
                    string stackTrace = Environment.StackTrace;
                    ProfilerHelper.Log(LogLevel.ERROR, "StackTrace:\n" + stackTrace);
                }
            }
            else
                ProfilerHelper.Log(LogLevel.ERROR, "Wrong eventType for method: " + methodName);
        }

        // Method for inside the transaction START
        public void transactionstartfunction(string fpStr,
        string urlStr,
        string btStr,
        string NDCookie,
        string NVCookie,
        string corrId,
        long qtime,
        long startTime,
        string methodName,
        IntPtr tlsData)
        {
            // Writes a transaction start record (direction 2) carrying six strings. Unlike the
            // method records, a full batch is queued while bytearray_lockObject is still held,
            // with global_lockObject nested inside it.
            try
            {
                // Enter method body
                ProfilerHelper.Log(LogLevel.ERROR, "transactionstartfunction tlsdata " + tlsData + " for methodname " + methodName + " KORVINNNNN " + corrId + "fpStr: " + fpStr);
                int len2 = 0;
                byte[] refByteArray = null;

                lock (bytearray_lockObject)
                {
                    // ts and MethodCallStartTime always go out as 0; only startTime carries the
                    // caller's time.
                    long ts = 0;
                    long MethodCallStartTime = 0;

                    int Fplen = fpStr?.Length ?? 0;
                    int Urllen = urlStr?.Length ?? 0;
                    int Btlen = btStr?.Length ?? 0;
                    int NDlen = NDCookie?.Length ?? 0;
                    int NVlen = NVCookie?.Length ?? 0;
                    int Corllen = corrId?.Length ?? 0;

                    // Check if MsgHdrlen is already calculated
                    if (MsgHdrlen == 0)
                    {
                        MsgHdrlen = Marshal.SizeOf(typeof(MsgHdr));
                    }

                    int Msglen = MsgHdrlen;

                    // Check if transactionStartVarlen is already calculated
                    if (transactionStartVarlen == 0)
                    {
                        transactionStartVarlen = Marshal.SizeOf<transactionStartVar_t>();
                    }

                    int WhLen = preparewrapheader();

                    // Example: fp 20, URL 30, bt 10, no cookies and a 36-char correlation id give
                    // transactionStartVarlen + MsgHdrlen + 99.
                    int transactionStartLen = transactionStartVarlen + Msglen + Fplen + NDlen + NVlen + Corllen + Btlen + Urllen + 3;

                    populatewrapheader(tlsData, WhLen, 0);
                    int direction = 2;
                    globalbyte1[len] = (byte)'^';
                    len += 1;

                    GetBytesint(Msglen, len);
                    len += 4;

                    GetBytesint(transactionStartLen, len);
                    len += 4;

                    GetBytesint(direction, len);
                    len += 4;

                    globalbyte1[len] = (byte)'|';
                    len += 1;

                    // Six length ints in the order fp, URL, bt, ND cookie, NV cookie, correlation
                    // id; the strings below follow the same order. The fixed part is 70 bytes: 14
                    // for the framing, 24 for the lengths and 32 for four longs.
                    GetBytesint(Fplen, len);
                    len += 4;

                    GetBytesint(Urllen, len);
                    len += 4;

                    GetBytesint(Btlen, len);
                    len += 4;

                    GetBytesint(NDlen, len);
                    len += 4;

                    GetBytesint(NVlen, len);
                    len += 4;

                    GetBytesint(Corllen, len);
                    len += 4;

                    GetByteslong(tlsData, len);
                    len += 8;

                    GetByteslong(MethodCallStartTime, len);
                    len += 8;

                    GetByteslong(startTime, len);
                    len += 8;

                    GetByteslong(ts, len);
                    len += 8;

                    if (Fplen > 0)
                    {
                        GetBytesstring(fpStr, Fplen, len);
                        len += Fplen;
                    }

                    if (Urllen > 0)
                    {
                        //URL
                        GetBytesstring(urlStr, Urllen, len);
                        len += Urllen;
                    }

                    if (Btlen > 0)
                    {
                        GetBytesstring(btStr, Btlen, len);
                        len += Btlen;
                    }

                    if (NDlen > 0)
                    {
                        GetBytesstring(NDCookie, NDlen, len);
                        len += NDlen;
                    }

                    if (NVlen > 0)
                    {
                        GetBytesstring(NVCookie, NVlen, len);
                        len += NVlen;
                    }

                    if (Corllen > 0)
                    {
                        GetBytesstring(corrId, Corllen, len);
                        len += Corllen;
                    }

                    globalbyte1[len] = (byte)'\n';
                    len += 1;
                    if (len >= 53248)
                    {
                        refByteArray = globalbyte1;
                        len2 = len;

                        globalbyte1 = bytearray55kb.Acquire();
                        len = 0;
                    }

                    // Queued inside the buffer lock. Because the sender holds global_lockObject
                    // while starting sends, all record writers wait here too until that finishes.
                    if (len2 > 0)
                    {
                        lock (global_lockObject)
                        {
                            DataItem diObject = new DataItem(len2, ref refByteArray);
                            PrintList.Add(diObject);

                            Monitor.Pulse(global_lockObject); // Notify the thread
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Same recovery: with this HResult the batch is dropped and a fresh buffer starts
                // at len 0.
                if (ex.HResult == unchecked((int)0x80131508))
                {
                    lock (bytearray_lockObject)
                    {
                        bytearray55kb.Release(globalbyte1);
                        globalbyte1 = bytearray55kb.Acquire();
                        len = 0;
                    }
                }
                ProfilerHelper.Log(LogLevel.ERROR, "An error occurred in transactionstartfunction: " + ex.Message);
                StackTrace st1 = new StackTrace(ex, true);
                StackFrame frame = st1.GetFrame(0);
                int line = frame.GetFileLineNumber();
                ProfilerHelper.Log(LogLevel.ERROR, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + line);
                string stackTrace = Environment.StackTrace;
                ProfilerHelper.Log(LogLevel.ERROR, "StackTrace:\n" + stackTrace);
            }
        }
        /// <summary>
        /// Writes a transaction end record (direction 3) with no strings, so its length field is
        /// just the two struct sizes plus 3. The body holds status, txid, fpEndTime, a long 0 and
        /// an int 0, 46 bytes with the framing.
        /// </summary>
        public void transactionendfunction([In] IntPtr tlsData,
        [In] ulong finfo,
        int statusCode,
        long fpEndTime,
        string methodName)
        {
            try
            {
                // Enter method body
                ProfilerHelper.Log(LogLevel.ERROR, "transactionendfunction tlsdata " + tlsData + " for methodname " + methodName);
                int len2 = 0;
                byte[] refByteArray = null;
                lock (bytearray_lockObject)
                {
                    int direction = 3;

                    // Check if transactionEndlen is already calculated
                    if (transactionEndlen == 0)
                    {
                        transactionEndlen = Marshal.SizeOf<transactionEnd_t>();
                    }

                    // Check if MsgHdrlen is already calculated
                    if (MsgHdrlen == 0)
                    {
                        MsgHdrlen = Marshal.SizeOf(typeof(MsgHdr));
                    }

                    int Msglen = MsgHdrlen;


                    int WhLen = preparewrapheader();

                    // The constant 3 appears in every record length, whatever strings it carries.
                    int transactionEndLen = transactionEndlen + Msglen + 3;
                    populatewrapheader(tlsData, WhLen, 0);
                    globalbyte1[len] = (byte)'^';
                    len += 1;

                    GetBytesint(Msglen, len);
                    len += 4;

                    GetBytesint(transactionEndLen, len);
                    len += 4;

                    GetBytesint(direction, len);
                    len += 4;

                    globalbyte1[len] = (byte)'|';
                    len += 1;

                    GetBytesint(statusCode, len);
                    len += 4;

                    GetByteslong(tlsData, len);
                    len += 8;

                    GetByteslong(fpEndTime, len);
                    len += 8;

                    GetByteslong(0, len);
                    len += 8;

                    GetBytesint(0, len);
                    len += 4;

                    globalbyte1[len] = (byte)'\n';
                    len += 1;
                    if (len >= 53248)
                    {
                        refByteArray = globalbyte1;
                        len2 = len;

                        globalbyte1 = bytearray55kb.Acquire();
                        len = 0;
                    }

                }
                // Handed off after the buffer lock is released, as in methodentryexitfunction.
                if (len2 > 0)
                {
                    lock (global_lockObject)
                    {
                        DataItem diObject = new DataItem(len2, ref refByteArray);
                        PrintList.Add(diObject);

                        Monitor.Pulse(global_lockObject); // Notify the thread
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.HResult == unchecked((int)0x80131508))
                {
                    lock (bytearray_lockObject)
                    {
                        bytearray55kb.Release(globalbyte1);
                        globalbyte1 = bytearray55kb.Acquire();
                        len = 0;
                    }
                }
                ProfilerHelper.Log(LogLevel.ERROR, "An error occurred in transactionendfunction: " + ex.Message);
                StackTrace st1 = new StackTrace(ex, true);
                StackFrame frame = st1.GetFrame(0);
                int line = frame.GetFileLineNumber();
                ProfilerHelper.Log(LogLevel.ERROR, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + line);
                string stackTrace = Environment.StackTrace;
                ProfilerHelper.Log(LogLevel.ERROR, "StackTrace:\n" + stackTrace);
            }
        }

        /// <summary>
        /// Writes a request or response capture (direction 6) carrying the payload text, its type
        /// and an optional trace id, parent id and trace state. Unlike the other records, it checks
        /// for room before writing and hands off the current batch first when the new record would
        /// not fit.
        /// </summary>
        public void capturereqrespfunction(
        [In] IntPtr tlsData,
        string buffer, // this will be req/resp data
        string type, // type if req/resp
        int statusCode,
        string methodName,
        string otl_traceid,
        string otl_parentid,
        string otl_tracestate,
        int otl_version,
        int otl_traceflag
        )
        {
            try
            {
                // Enter method body
                ProfilerHelper.Log(LogLevel.DEBUG, "capturehttpreqresp tlsdata " + tlsData + " for methodname " + methodName + " otl_traceid " + otl_traceid + ":" + otl_traceid?.Length + "otl_parentid " + otl_parentid + ":" + otl_parentid?.Length + " otl_tracestate " + otl_tracestate + ":" + otl_tracestate?.Length + " otl_version " + otl_version + " otl_traceflag " + otl_traceflag);
                int len2 = 0;
                byte[] refByteArray = null;
                lock (bytearray_lockObject)
                {
                    // The struct size is computed and logged once, on first use.
                    if (Reqrespheadervarlen == 0)
                    {
                        Reqrespheadervarlen = Marshal.SizeOf<Reqrespheadervar_t>();
                        ProfilerHelper.Log(LogLevel.DEBUG, "Reqrespheadervarlen " + Reqrespheadervarlen);
                    }

                    int Reqrespheaderlen = Reqrespheadervarlen;
                    int Typelen = type?.Length ?? 0;
                    int Bufferlen = buffer?.Length ?? 0;
                    int OTLtraceIDlen = otl_traceid?.Length ?? 0;
                    int OTLparentIDlen = otl_parentid?.Length ?? 0;
                    int OTLtracestatelen = otl_tracestate?.Length ?? 0;

                    ProfilerHelper.Log(LogLevel.DEBUG, "OTL_traceIDlen " + OTLtraceIDlen + " OTL_parentIDlen " + OTLparentIDlen + " OTL_tracestatelen " + OTLtracestatelen);

                    // Check if MsgHdrlen is already calculated
                    if (MsgHdrlen == 0)
                    {
                        MsgHdrlen = Marshal.SizeOf(typeof(MsgHdr));
                    }

                    int Msglen = MsgHdrlen;

                    // we send same header pwrap header
                    int WhLen = preparewrapheader();
                    // Example: a 500-char payload, type "request", a 32-char trace id, a 16-char
                    // parent id and no state give Reqrespheadervarlen + MsgHdrlen + 558.
                    int Reqrespheadermsglen = Reqrespheaderlen + Msglen + Typelen + Bufferlen + OTLtraceIDlen + OTLparentIDlen + OTLtracestatelen + 3;
                    // A record that does not fit behind the batched ones would overrun the
                    // buffer, so the batch is queued first and the record starts a fresh buffer.
                    if (len > 0 && len + WhLen + Reqrespheadermsglen > globalbyte1.Length)
                    {
                        // Example: at len 50000 with WhLen 300 and a 6000-byte record, 56300
                        // exceeds 55296, so the 50000 bytes are queued and the record starts at
                        // offset 0. When len is already 0, the check is skipped and an oversized
                        // record is written into the fresh buffer as is.
                        lock (global_lockObject)
                        {
                            // The batch is queued with len as its size while bytearray_lockObject
                            // is still held, the same nesting used in transactionstartfunction.
                            PrintList.Add(new DataItem(len, ref globalbyte1));
                            Monitor.Pulse(global_lockObject); // Notify the thread
                        }
                        globalbyte1 = bytearray55kb.Acquire();
                        len = 0;
                    }
                    populatewrapheader(tlsData, WhLen, 0);
                    int direction = 6;

                    globalbyte1[len] = (byte)'^';
                    len += 1;

                    GetBytesint(Msglen, len); // msg len
                    len += 4;

                    GetBytesint(Reqrespheadermsglen, len); // Reqrespheadermsglen
                    len += 4;

                    GetBytesint(direction, len); // direction
                    len += 4;

                    globalbyte1[len] = (byte)'|'; // non-header starts here
                    len += 1;

                    // Eight ints follow the '|': status, payload length, type length, version,
                    // trace flag and the three trace-context lengths. txid closes the fixed 54
                    // bytes.
                    GetBytesint(statusCode, len); // statusCode
                    len += 4;

                    GetBytesint(Bufferlen, len);  // Bufferlen
                    len += 4;

                    GetBytesint(Typelen, len);  // Typelen
                    len += 4;

                    GetBytesint(otl_version, len);  // version
                    len += 4;

                    GetBytesint(otl_traceflag, len);  // traceflag
                    len += 4;

                    GetBytesint(OTLtraceIDlen, len);  // OTLtraceIDlen
                    len += 4;

                    GetBytesint(OTLparentIDlen, len);  // OTLparentIDlen
                    len += 4;

                    GetBytesint(OTLtracestatelen, len);  // OTLtracestatelen
                    len += 4;

                    GetByteslong(tlsData, len);  // txid
                    len += 8;

                    // Strings go out as payload, type, trace id, parent id and trace state, a
                    // different order from their length fields, where the payload length comes
                    // before the type length.
                    if (Bufferlen > 0)
                    {
                        GetBytesstring(buffer, Bufferlen, len);
                        len += Bufferlen;
                    }

                    if (Typelen > 0)
                    {
                        GetBytesstring(type, Typelen, len);
                        len += Typelen;
                    }

                    if (OTLtraceIDlen > 0)
                    {
                        GetBytesstring(otl_traceid, OTLtraceIDlen, len);
                        len += OTLtraceIDlen;
                    }

                    if (OTLparentIDlen > 0)
                    {
                        GetBytesstring(otl_parentid, OTLparentIDlen, len);
                        len += OTLparentIDlen;
                    }

                    if (OTLtracestatelen > 0)
                    {
                        GetBytesstring(otl_tracestate, OTLtracestatelen, len);
                        len += OTLtracestatelen;
                    }


                    globalbyte1[len] = (byte)'\n';
                    len += 1;

                    ProfilerHelper.Log(LogLevel.DEBUG, "capturehttpreqresp finished");

                    // Same end-of-record flush check as the other record methods.
                    if (len >= 53248)
                    {
                        refByteArray = globalbyte1;
                        len2 = len;

                        globalbyte1 = bytearray55kb.Acquire();
                        len = 0;
                    }

                }
                if (len2 > 0)
                {
                    lock (global_lockObject)
                    {
                        DataItem diObject = new DataItem(len2, ref refByteArray);
                        PrintList.Add(diObject);

                        Monitor.Pulse(global_lockObject); // Notify the thread
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.HResult == unchecked((int)0x80131508))
                {
                    lock (bytearray_lockObject)
                    {
                        bytearray55kb.Release(globalbyte1);
                        globalbyte1 = bytearray55kb.Acquire();
                        len = 0;
                    }
                }
                ProfilerHelper.Log(LogLevel.ERROR, "An error occurred in capturereqrespfunction: " + ex.Message);
                StackTrace st1 = new StackTrace(ex, true);
                StackFrame frame = st1.GetFrame(0);
                int line = frame.GetFileLineNumber();
                ProfilerHelper.Log(LogLevel.ERROR, "Exception Occurred: For method: [" + methodName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no=" + line);
                string stackTrace = Environment.StackTrace;
                ProfilerHelper.Log(LogLevel.ERROR, "StackTrace:\n" + stackTrace);
            }
        }
        /// <summary>
        /// Copies the first len chars of inputString into globalbyte1 at offset, one ASCII byte per
        /// char. When the string is shorter than len, or the copy would pass the end of the buffer,
        /// it logs and writes nothing, without throwing. Callers still advance their offset by len.
        /// Each caller passes the string's own Length and calls only when that is above 0.
        /// </summary>
        public void GetBytesstring(string inputString, int len, int offset)
        {
            // Ensure that the input string is at least as long as the specified length
            if (inputString.Length < len)
            {
                ProfilerHelper.Log(LogLevel.DEBUG, "Input string is shorter than the specified length.");
                // Handle the case where the input string is shorter than the specified length
                return;
            }

            // Ensure that the offset plus the length is within the bounds of the globalbyte1 array
            if (offset + len > globalbyte1.Length)
            {
                ProfilerHelper.Log(LogLevel.DEBUG, "Specified offset + length exceeds the buffer size.");
                // Handle the case where the offset plus the length exceeds the bounds of the array
                return;
            }

            // The whole string is encoded because BlockCopy needs a byte array, and only len bytes
            // of it are copied. Exceptions are logged and not rethrown.
            try
            {
                // Use BlockCopy to copy the bytes from the input string to the globalbyte1 array
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(inputString), 0, globalbyte1, offset, len);
            }
            catch (Exception ex)
            {
                ProfilerHelper.Log(LogLevel.ERROR, "An exception occurred: " + ex.Message);
            }
        }
        /// <summary>
        /// Reads settings out of a received message with regular expressions instead of a JSON
        /// parser. Each "name": {...} section is found and handled by name, and the matching
        /// recvstructure1 member is replaced only when every field it needs is found and parses.
        /// Unknown names are logged, and a later section with the same name overwrites an earlier
        /// one.
        /// </summary>
        public void parseJSON(ref string receiveBytes)
        {
            try
            {
                // Regex pattern to match key-value pairs
                string pattern = @"""([^""]+)""[^{]*\{[^}]+\}";

                // Match the pattern in the JSON string
                MatchCollection matches = Regex.Matches(receiveBytes, pattern);
                // The pattern takes a quoted name, then any text without '{', then one brace pair
                // with no '}' inside, so nested objects are cut at the first '}'. Because the text
                // between name and brace can hold other fields, a plain field in front takes the
                // name: in {"x": 1, "TierInfo": {...}} the key is x, and that section is logged as
                // unknown. With no match, nothing changes.
                if (matches.Count == 0)
                {
                    return;
                }
                // Create a dictionary to hold key-value pairs
                Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();

                // Extract key-value pairs and store them in the dictionary
                for (int i = 0; i < matches.Count; i++)
                {
                    string key = matches[i].Groups[1].Value;
                    // value is the whole match text, name included, so the field regexes below
                    // search the full section text.
                    string value = matches[i].Value;
                    keyValuePairs[key] = value;

                    if (key == "AppId")
                    {
                        ProfilerHelper.Log(LogLevel.DEBUG, $"key: {key}");
                        // Extract values from the value string
                        var match = Regex.Match(value, @"""id"":\s*(\d+)");

                        // Example: the section "AppId": {"id": 42} sets appId.id to 42. A negative
                        // id does not match \d+, and a number too large for int fails TryParse;
                        // either way appId keeps its previous value.
                        if (match.Success)
                        {
                            if (int.TryParse(match.Groups[1].Value, out int id))
                            {
                                recvstructure1.appId = new AppId
                                {
                                    id = id
                                };
                                ProfilerHelper.Log(LogLevel.DEBUG, "id: " + recvstructure1.appId);
                            }
                            else
                            {
                                ProfilerHelper.Log(LogLevel.ERROR, "Unable to parse 'id' value as an integer.");
                            }
                        }
                        else
                        {
                            ProfilerHelper.Log(LogLevel.ERROR, "Unable to find 'id' in the input string.");
                        }
                    }
                    else if (key == "TierInfo")
                    {
                        ProfilerHelper.Log(LogLevel.DEBUG, $"\nkey: {key}");
                        // Extract values from the value string
                        var matchTierID = Regex.Match(value, @"""tierID"":\s*(\d+)");
                        var matchAppServerID = Regex.Match(value, @"""AppServerID"":\s*(\d+)");
                        var matchAppID = Regex.Match(value, @"""appID"":\s*(\d+)");

                        // All three ids must be present and parse; if any one is missing, tierInfo
                        // stays as it was.
                        if (matchTierID.Success && matchAppServerID.Success && matchAppID.Success)
                        {
                            if (int.TryParse(matchTierID.Groups[1].Value, out int tierID) &&
                                int.TryParse(matchAppServerID.Groups[1].Value, out int appServerID) &&
                                int.TryParse(matchAppID.Groups[1].Value, out int appID))
                            {
                                recvstructure1.tierInfo = new TierInfo
                                {
                                    tierID = tierID,
                                    AppServerID = appServerID,
                                    appID = appID
                                };

                                ProfilerHelper.Log(LogLevel.DEBUG, "tierID: " + recvstructure1.tierInfo.tierID);
                                ProfilerHelper.Log(LogLevel.DEBUG, "AppServerID: " + recvstructure1.tierInfo.AppServerID);
                                ProfilerHelper.Log(LogLevel.DEBUG, "appID: " + recvstructure1.tierInfo.appID);
                            }
                            else
                            {
                                ProfilerHelper.Log(LogLevel.ERROR, "Unable to parse one or more values as integers.");
                            }
                        }
                        else
                        {
                            ProfilerHelper.Log(LogLevel.ERROR, "Unable to find one or more expected values in the input string.");
                        }
                    }
                    else if (key == "TestInfo")
                    {
                        ProfilerHelper.Log(LogLevel.DEBUG, $"\nkey: {key}");
                        // Extract values from the value string
                        var matchTestNumber = Regex.Match(value, @"""TestNumber"":\s*(\d+)");
                        var matchBciInstrSessionPct = Regex.Match(value, @"""bciInstrSessionPct"":\s*(\d+)");
                        var matchCaptureMethodForAllFP = Regex.Match(value, @"""captureMethodForAllFP"":\s*(\d+)");

                        // Same all-or-nothing rule for the three TestInfo numbers.
                        if (matchTestNumber.Success && matchBciInstrSessionPct.Success && matchCaptureMethodForAllFP.Success)
                        {
                            if (int.TryParse(matchTestNumber.Groups[1].Value, out int TestNumber) &&
                                int.TryParse(matchBciInstrSessionPct.Groups[1].Value, out int bciInstrSessionPct) &&
                                int.TryParse(matchCaptureMethodForAllFP.Groups[1].Value, out int captureMethodForAllFP))
                            {
                                recvstructure1.testInfo = new TestInfo
                                {
                                    TestNumber = TestNumber,
                                    bciInstrSessionPct = bciInstrSessionPct,
                                    captureMethodForAllFP = captureMethodForAllFP
                                };

                                ProfilerHelper.Log(LogLevel.DEBUG, "TestNumber: " + recvstructure1.testInfo.TestNumber);
                                ProfilerHelper.Log(LogLevel.DEBUG, "bciInstrSessionPct: " + recvstructure1.testInfo.bciInstrSessionPct);
                                ProfilerHelper.Log(LogLevel.DEBUG, "captureMethodForAllFP: " + recvstructure1.testInfo.captureMethodForAllFP);
                            }
                            else
                            {
                                ProfilerHelper.Log(LogLevel.ERROR, "Unable to parse one or more values as integers.");
                            }
                        }
                        else
                        {
                            ProfilerHelper.Log(LogLevel.ERROR, "Unable to find one or more expected values in the input string.");
                        }
                    }
                    else if (key == "NDCookie")
                    {
                        ProfilerHelper.Log(LogLevel.DEBUG, $"\nkey: {key}");
                        // Extract values from the value string
                        var matchEnableNDSession = Regex.Match(value, @"""enableNDSession"":\s*(\d+)");
                        // CookieName captures up to the next double quote, so an escaped quote
                        // inside the name cuts it short. All six fields must be found and the five
                        // numeric ones must parse.
                        var matchCookieName = Regex.Match(value, @"""CookieName"":\s*""(.*?)""");
                        var matchHeaderInResponse = Regex.Match(value, @"""headerInResponse"":\s*(\d+)");
                        var matchMpos = Regex.Match(value, @"""mpos"":\s*(\d+)");
                        var matchMaxFPCountInSession = Regex.Match(value, @"""maxFPCountInSession"":\s*(\d+)");
                        var matchNdSessionIdleTimeOutSecs = Regex.Match(value, @"""ndSessionIdleTimeOutSecs"":\s*(\d+)");


                        if (matchEnableNDSession.Success && matchCookieName.Success && matchHeaderInResponse.Success && matchMpos.Success && matchMaxFPCountInSession.Success && matchNdSessionIdleTimeOutSecs.Success)
                        {
                            if (int.TryParse(matchEnableNDSession.Groups[1].Value, out int enableNDSession) &&
                                int.TryParse(matchHeaderInResponse.Groups[1].Value, out int headerInResponse) &&
                                int.TryParse(matchMpos.Groups[1].Value, out int mpos) &&
                                int.TryParse(matchMaxFPCountInSession.Groups[1].Value, out int maxFPCountInSession) &&
                                int.TryParse(matchNdSessionIdleTimeOutSecs.Groups[1].Value, out int ndSessionIdleTimeOutSecs))
                            {
                                string CookieName = matchCookieName.Groups[1].Value;
                                recvstructure1.nDCookie = new NDCookie
                                {
                                    enableNDSession = enableNDSession,
                                    CookieName = CookieName,
                                    headerInResponse = headerInResponse,
                                    mpos = mpos,
                                    maxFPCountInSession = maxFPCountInSession,
                                    ndSessionIdleTimeOutSecs = ndSessionIdleTimeOutSecs
                                };

                                ProfilerHelper.Log(LogLevel.DEBUG, "enableNDSession: " + recvstructure1.nDCookie.enableNDSession);
                                ProfilerHelper.Log(LogLevel.DEBUG, "CookieName: " + recvstructure1.nDCookie.CookieName);
                                ProfilerHelper.Log(LogLevel.DEBUG, "headerInResponse: " + recvstructure1.nDCookie.headerInResponse);
                                ProfilerHelper.Log(LogLevel.DEBUG, "mpos: " + recvstructure1.nDCookie.mpos);
                                ProfilerHelper.Log(LogLevel.DEBUG, "maxFPCountInSession: " + recvstructure1.nDCookie.maxFPCountInSession);
                                ProfilerHelper.Log(LogLevel.DEBUG, "ndSessionIdleTimeOutSecs: " + recvstructure1.nDCookie.ndSessionIdleTimeOutSecs);
                            }
                            else
                            {
                                ProfilerHelper.Log(LogLevel.ERROR, "Unable to parse one or more values as integers.");
                            }
                        }
                        else
                        {
                            ProfilerHelper.Log(LogLevel.ERROR, "Unable to find one or more expected values in the input string.");
                        }
                    }
                    else if (key == "NVCookie")
                    {
                        ProfilerHelper.Log(LogLevel.DEBUG, $"\nkey: {key}");
                        // Extract values from the value string
                        var matchNVCookieName = Regex.Match(value, @"""NVCookieName"":\s*""(.*?)""");
                        if (matchNVCookieName.Success)
                        {
                            string NVCookieName = matchNVCookieName.Groups[1].Value;
                            recvstructure1.nVCookie = new NVCookie
                            {
                                NVCookieName = NVCookieName
                            };
                            ProfilerHelper.Log(LogLevel.DEBUG, "NVCookieName: " + recvstructure1.nVCookie.NVCookieName);
                        }
                        else
                        {
                            ProfilerHelper.Log(LogLevel.ERROR, "Unable to find the expected value in the input string.");
                        }
                    }
                    else if (key == "CorelationHeader")
                    {
                        ProfilerHelper.Log(LogLevel.DEBUG, $"\nkey: {key}");
                        // Extract values from the value string
                        var matchCorelationHeader = Regex.Match(value, @"""corelationheader"":\s*""(.*?)""");
                        if (matchCorelationHeader.Success)
                        {
                            string CorelationHeader = matchCorelationHeader.Groups[1].Value;
                            recvstructure1.corelationHeader = new CorelationHeader
                            {
                                corelationheader = CorelationHeader
                            };
                            ProfilerHelper.Log(LogLevel.DEBUG, "corelationheader: " + recvstructure1.corelationHeader.corelationheader);
                        }
                        else
                        {
                            ProfilerHelper.Log(LogLevel.ERROR, "Unable to find the expected value in the input string.");
                        }
                    }
                    else if (key == "BackendNameRule")
                    {
                        ProfilerHelper.Log(LogLevel.DEBUG, $"\nkey: {key}");
                        // Extract values from the value string
                        var matchBackendNameRuleValue = Regex.Match(value, @"""BackendNameRuleValue"":\s*""(.*?)""");

                        // BackendNameRule, otel and enableDBBackendName log nothing when their
                        // field is missing; the previous value simply stays.
                        if (matchBackendNameRuleValue.Success)
                        {
                            string BackendNameRuleValue = matchBackendNameRuleValue.Groups[1].Value;
                            recvstructure1.backendNameRule = new BackendNameRule
                            {
                                BackendNameRuleValue = BackendNameRuleValue
                            };
                            ProfilerHelper.Log(LogLevel.DEBUG, "BackendNameRuleValue: " + recvstructure1.backendNameRule.BackendNameRuleValue);
                        }
                    }
                    else if (key == "otel")
                    {
                        ProfilerHelper.Log(LogLevel.DEBUG, $"\nkey: {key}");
                        // Extract values from the value string
                        var match = Regex.Match(value, @"""otelkeyword"":\s*""(.*?)""");
                        if (match.Success)
                        {
                            string otelkeyword = match.Groups[1].Value;
                            recvstructure1.otel = new otel
                            {
                                otelkeyword = otelkeyword
                            };
                            ProfilerHelper.Log(LogLevel.DEBUG, "otelkeyword: " + recvstructure1.otel.otelkeyword);
                        }
                    }
                    else if (key == "enableDBBackendName")
                    {
                        ProfilerHelper.Log(LogLevel.DEBUG, $"\nkey: {key}");

                        // This needs an inner field with the same name, as in
                        // "enableDBBackendName": {"enableDBBackendName": 1}. The outer name is
                        // followed by '{' rather than a digit, so it alone never matches.
                        var match = Regex.Match(value, @"""enableDBBackendName"":\s*(\d+)");

                        if (match.Success)
                        {
                            string enableDBBackendName1 = match.Groups[1].Value;
                            if (int.TryParse(enableDBBackendName1, out int enableDBBackendName))
                            {
                                recvstructure1.DBBackendName = new DBBackendName
                                {
                                    enableDBBackendName = enableDBBackendName
                                };
                                ProfilerHelper.Log(LogLevel.DEBUG, "enableDBBackendName: " + recvstructure1.DBBackendName.enableDBBackendName);
                            }
                            else
                            {
                                ProfilerHelper.Log(LogLevel.ERROR, "Unable to parse");
                            }
                        }
                    }
                    else
                    {
                        ProfilerHelper.Log(LogLevel.ERROR, "ERROR: No matching key " + key + " defined");

                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop; sections handled before it keep their updates.
                ProfilerHelper.Log(LogLevel.ERROR, "EXCEPTION: " + ex.Message);
            }
        }
        /// <summary>
        /// Runs ReceiveData on a background thread until isReceiving is false or the retries run
        /// out. The count starts at 5; each failure sleeps 1 s and takes one off, and each success
        /// resets it to 3. So after the first success, three failures in a row end the thread, and
        /// nothing here starts it again.
        /// </summary>
        public void StartReceiving()
        {
            ProfilerHelper.Log(LogLevel.DEBUG, "StartReceiving");
            isReceiving = true;
            receiveThread = new Thread(() =>
            {
                int retryCount = 5; // Set your desired retry count
                while (isReceiving && retryCount > 0)
                {
                    if (ReceiveData())
                    {
                        retryCount = 3; // Reset the retry count on successful receive
                    }
                    else
                    {
                        ProfilerHelper.Log(LogLevel.DEBUG, "Retry after a delay"); // Add a delay before retrying
                        Thread.Sleep(1000); // Adjust the delay time (in milliseconds) as needed
                        retryCount--;
                    }
                }
                ProfilerHelper.Log(LogLevel.DEBUG, "Receive thread stopped.");
            });

            // The receiver must not keep the process alive.
            receiveThread.IsBackground = true;
            receiveThread.Start();
        }


        /// <summary>
        /// Blocks on the shared socket until a datagram arrives, decodes it as ASCII and passes it
        /// to parseJSON. It returns false only on a SocketException, which counts as one failed try
        /// in StartReceiving; Interrupted errors are not logged. The 1024-byte buffer means a
        /// longer datagram does not arrive whole. The socket must already be bound, which
        /// startudpclient does before the thread starts.
        /// </summary>
        private bool ReceiveData()
        {
            try
            {
                byte[] buffer = new byte[1024];
                ProfilerHelper.Log(LogLevel.DEBUG, "s.ReceiveFrom");

                // Receive message from the server on the dynamically assigned port
                int bytesReceived = s.ReceiveFrom(buffer, ref remoteEndpoint);

                // Print the received message
                string receivedMessage = Encoding.ASCII.GetString(buffer, 0, bytesReceived);
                ProfilerHelper.Log(LogLevel.ERROR, "Received data: " + receivedMessage);

                parseJSON(ref receivedMessage);

                return true;
            }
            catch (SocketException se)
            {
                if (se.SocketErrorCode != SocketError.Interrupted)
                {
                    ProfilerHelper.Log(LogLevel.ERROR, $"SocketException: {se.SocketErrorCode}");
                }
                return false;
            }
        }

        /// <summary>
        /// Every 120 s, appends a wrap header with message type 3 and parent id 0, ends it with
        /// '\n', and queues the whole buffer whatever its size, so any records batched since the
        /// last hand-off go out with it. Thread.Sleep blocks a pool thread for the wait, and the
        /// first heartbeat comes 120 s after start.
        /// </summary>
        public async Task SendHeartbeatMessage()
        {
            while (true)
            {
                // Introduce a delay for 2 minutes (120,000 milliseconds)
                Thread.Sleep(120000);
                try
                {
                    int len2 = 0;
                    byte[] refByteArray = null;
                    lock (bytearray_lockObject)
                    {
                        int WhLen = preparewrapheader();
                        //  3: NS_AGENT_HEARTBEAT_MSG
                        populatewrapheader(0, WhLen, 3);
                        ProfilerHelper.Log(LogLevel.DEBUG, $"Sending Heartbeat Message on {ep.Address} : {ep.Port}");
                        globalbyte1[len] = (byte)'\n';
                        len += 1;

                        // len2 is always above 0 here, because at least the header and its '\n'
                        // were written, so the buffer is always queued.
                        refByteArray = globalbyte1;
                        len2 = len;

                        globalbyte1 = bytearray55kb.Acquire();
                        len = 0;


                    }
                    if(len2 > 0)
                    {
                        lock (global_lockObject)
                        {
                            DataItem diObject = new DataItem(len2, ref refByteArray);
                            PrintList.Add(diObject);

                            Monitor.Pulse(global_lockObject); // Notify the thread
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Same recovery as the record methods: with this HResult the batch is dropped
                    // and the buffer restarts at 0.
                    if (ex.HResult == unchecked((int)0x80131508))
                    {
                        lock (bytearray_lockObject)
                        {
                            bytearray55kb.Release(globalbyte1);
                            globalbyte1 = bytearray55kb.Acquire();
                            len = 0;
                        }
                    }
                    ProfilerHelper.Log(LogLevel.ERROR, "Exception: " + ex.Message);
                }
            }

        }

        /// <summary>
        /// Waits 50 ms, then queues a header-only message with type 8 together with any records
        /// already batched. Exceptions are logged without resetting the buffer.
        /// </summary>
        private void send_Agent_Initialize_Msg()
        {
            Thread.Sleep(50);
            try
            {
                int len2 = 0;
                byte[] refByteArray = null;
                lock (bytearray_lockObject)
                {
                    int WhLen = preparewrapheader();
                    populatewrapheader(0, WhLen, 8);

                    ProfilerHelper.Log(LogLevel.DEBUG, $"Sending agent Initialize Message on {ep.Address} : {ep.Port}");

                    globalbyte1[len] = (byte)'\n';
                    len += 1;

                    refByteArray = globalbyte1;
                    len2 = len;

                    globalbyte1 = bytearray55kb.Acquire();
                    len = 0;


                }
                if(len2 > 0)
                {
                    lock (global_lockObject)
                    {
                        DataItem diObject = new DataItem(len2, ref refByteArray);
                        PrintList.Add(diObject);

                        Monitor.Pulse(global_lockObject); // Notify the thread
                    }
                }
            }
            catch (Exception ex)
            {
                ProfilerHelper.Log(LogLevel.ERROR, "Error: " + ex.Message);
            }
        }
        /// <summary>
        /// Thread-safe store of equal-size buffers on a ConcurrentQueue. Acquire never fails,
        /// because an empty queue means a new array. Release zeroes an array and enqueues it, so
        /// arrays made on demand stay in the pool and the queue can grow past its first count.
        /// Example: with 15 prefilled arrays and 20 in use at once, 5 are new, and 20 sit in the
        /// queue once all are released.
        /// </summary>
        public class ByteArrayPool
        {
            private ConcurrentQueue<byte[]> pool;
            private int arraySize;

            public ByteArrayPool(int poolSize, int arraySize)
            {
                this.arraySize = arraySize;
                pool = new ConcurrentQueue<byte[]>();

                // Pre-fill the pool with byte arrays
                for (int i = 0; i < poolSize; i++)
                {
                    pool.Enqueue(new byte[arraySize]);
                }
            }

            // Acquire a byte array from the pool
            public byte[] Acquire()
            {
                if (pool.TryDequeue(out var array))
                {
                    return array;
                }
                else
                {
                    // If no preallocated array is available, create a new one
                    return new byte[arraySize];
                }
            }

            // Release a byte array back into the pool
            public void Release(byte[] array)
            {
                // Only arrays of the pool's own size are accepted; any other size makes Release
                // throw ArgumentException.
                if (array.Length == arraySize)
                {
                    // Clear the array before returning it to the pool
                    Array.Clear(array, 0, array.Length);

                    // Return the cleared array to the pool
                    pool.Enqueue(array);
                }
                else
                {
                    throw new ArgumentException("Invalid array size for this pool.");
                }
            }
        }

        /// <summary>
        /// Does its setup once, because the guard skips everything once the socket or endpoint
        /// exists. The order matters: the pool must exist before any batch hand-off, and the socket
        /// must be bound before the receive thread calls ReceiveFrom.
        /// </summary>
        public void startudpclient()
        {
            try
            {
                if (s == null && ep == null)
                {

                    profilerHelper = new ProfilerHelper();
                    if (udpip == null)
                    {
                        udpip = Getvariable("PROXYIP");
                    }
                    if (udpip == null)
                    {
                        udpip = "127.0.0.1";
                        ProfilerHelper.Log(LogLevel.ERROR, "Unable to find PROXYIP");
                    }
                    if (udpport == null)
                    {
                        udpport = Getvariable("PROXYPORT");
                    }
                    if (udpport == null)
                    {
                        udpport = "443";
                        ProfilerHelper.Log(LogLevel.ERROR, "Unable to find PROXYPORT");
                    }

                    // Create a byte array pool with a pool size of 15 and byte array size of 55296
                    bytearray55kb = new ByteArrayPool(15, 55296);

                    // One UDP socket over IPv4 serves both sending and receiving.
                    s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                    if (s == null)
                    {
                        ProfilerHelper.Log(LogLevel.ERROR, "Socket creation failed.");
                    }
                    else
                    {
                        ProfilerHelper.Log(LogLevel.ERROR, "Socket created successfully.");
                    }

                    // Always true after the defaults above. IPAddress.Parse and int.Parse throw on
                    // text such as a host name; the catch then logs at DEBUG level, the background
                    // work never starts, and because s is already set, later calls skip the whole
                    // block.
                    if (udpip != null && udpport != null)
                    {
                        // Convert IP address from string to IPAddress format
                        IPAddress ipAddress = IPAddress.Parse(udpip);

                        // Convert port from string to integer format
                        int portNumber = int.Parse(udpport);
                        // Create an IPEndPoint object with the given IP address and port number
                        ep = new IPEndPoint(ipAddress, portNumber);

                        // Create an IPEndPoint to hold the remote endpoint information
                        remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);
                        // Binding to any address with port 0 lets the operating system pick the
                        // local port; the collector's replies arrive there and ReceiveData reads
                        // them.
                        s.Bind(new IPEndPoint(IPAddress.Any, 0));

                    }
                    else
                    {
                        ProfilerHelper.Log(LogLevel.ERROR, "udp ip null or udpport null.");
                    }

                    // Loop to continuously check for byte arrays in the list and print them
                    Task.Run(() => CheckAndPrintByteArrayList());
                    Task.Run(() => SendHeartbeatMessage());
                    StartReceiving();
                    ProfilerHelper.Log(LogLevel.ERROR, "before send_Agent_Initialize_Msg.");

                    send_Agent_Initialize_Msg();


                }
            }
            catch (Exception ex)
            {
                ProfilerHelper.Log(LogLevel.DEBUG, "Error: " + ex.Message);
            }
        }

        /************************************************ private Methods *********************************/

        private static readonly Lazy<int> s_protocol = new Lazy<int>(() =>
        {
            // Reads QUALATRA_APP_AGENT_SERVERLESS_MODE once per process, and an empty or unset
            // value gives 0.
            string? raw = Environment.GetEnvironmentVariable("QUALATRA_APP_AGENT_SERVERLESS_MODE");
            if (string.IsNullOrWhiteSpace(raw))
                return 0;

            raw = raw.Trim();
            // A number gives 1 only when it is 2. Otherwise the trimmed, lower-cased text is
            // compared with the synonyms below, and anything else gives 0. Examples: " 2 " gives
            // 1, "3" gives 0 and "Tcp-Udp" gives 1.
            if (int.TryParse(raw, out int mode))
                return mode == 2 ? 1 : 0;

            // Accept a few string synonyms.
            string norm = raw.ToLowerInvariant();
            if (norm == "tcpudp" || norm == "tcp-udp" || norm == "udp_tcp" || norm == "udp+tcp" || norm == "tcp+udp")
                return 1;
            return 0;
        });
    }

}
