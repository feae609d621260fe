/*
 * Holds the state of one instrumented outbound call and reports it through NativeMethodsWrapper. A
 * subclass fills in the backend name and query in beginCalloutImp; if it accepts the call,
 * beginCallout sends a record. If the subclass also accepts the exit, endCallout measures wall
 * time, sends again and, for a plain return, resets the fields. When the call returns a Task and
 * the subclass accepts the exit, a memberwise copy is handed to TaskCompletionHandler along with
 * an action that sends two more records and resets the copy. sendToNDC picks the bridge by
 * eventType, so callers set that field through Init or directly before each send.
 */
using ProfilerHelper;
using System;
using System.Threading.Tasks;
using ILRewriteProfilerHelper.Transport;

namespace ILRewriteProfilerHelper.Callouts
{
    public abstract class QualatraCallouts
    {
        public IntPtr tlsData;
        public ulong finfo;
        public int eventType;
        public string query;
        /// <summary>
        /// Reset puts -1 here; the injected-fault path sends 503.
        /// </summary>
        public int statuscode;
        public long methodWallTime;
        public ulong threadId;
        public int isCallOutDone;
        public string RequestNotificationPhase;
        public string DBQueryParam;
        public long methodStartTime;
        public int hashCode;
        public string backendName;
        /// <summary>
        /// Init clears this and endCallout sets it to 1 for a Task return; Reset leaves it
        /// unchanged.
        /// </summary>
        public int isAsynCall;

        public abstract bool beginCalloutImp(object args0, object args1, object args2, object args3, object args4, string methodName, ref string backendName, ref string query);

        /// <summary>
        /// backendName and isAsynCall are always cleared, whatever the previous call left in them.
        /// </summary>
        public void Init(IntPtr tlsData, ulong finfo, int eventType, string query, int statuscode, long methodWallTime, ulong threadId, int isCallOutDone,
                         string requestNotificationPhase, string dbQueryParam, long methodStartTime, int hashCode)
        {
            this.tlsData = tlsData;
            this.finfo = finfo;
            this.eventType = eventType;
            this.query = query;
            this.statuscode = statuscode;
            this.methodWallTime = methodWallTime;
            this.threadId = threadId;
            this.isCallOutDone = isCallOutDone;
            this.RequestNotificationPhase = requestNotificationPhase;
            this.DBQueryParam = dbQueryParam;
            this.methodStartTime = methodStartTime;
            this.hashCode = hashCode;
            this.backendName = null;
            this.isAsynCall = 0;
        }

        public void Reset()
        {
            this.tlsData = new IntPtr();
            this.finfo = 0;
            this.eventType = 0;
            this.query = null;
            this.statuscode = -1;
            this.methodWallTime = 0;
            this.threadId = 0;
            this.isCallOutDone = 1;
            this.RequestNotificationPhase = null;
            this.DBQueryParam = null;
            this.methodStartTime = 0;
            this.hashCode = 0;
            this.backendName = null;
        }

        /// <summary>
        /// backendName is copied only when the subclass accepts the call. A HavocException thrown
        /// by sendToNDC passes out of this method to the instrumented code.
        /// </summary>
        public void beginCallout(object args0, object args1, object args2, object args3, object args4, string methodName, ref string backendName, ref string query)
        {
            if (beginCalloutImp(args0, args1, args2, args3, args4, methodName, ref backendName, ref query))
            {
                this.backendName = backendName;
                sendToNDC();
            }
        }

        public abstract bool endCalloutImp(object args0, object args1, object args2, object args3, object args4, string methodName);

        public void endCallout(object args0, object args1, object args2, object args3, object args4, string methodName, object returnValue, string query)
        {
            // For a Task return, the wall time runs only to the point where the method handed back
            // its task. Reset is skipped so the fields survive for the completion copy.
            Action exitAction = () =>
            {
                this.methodWallTime = PerfCounter.Duration(this.methodStartTime);
                if (returnValue is Task)
                {
                    this.isAsynCall = 1;
                }
                sendToNDC();
                if (!(returnValue is Task))
                {
                    Reset();
                }
            };

            // The completion reports from a copy taken at the exit, so a later call that reuses
            // this instance before the task finishes does not change what it sends.
            QualatraCallouts call = this;
            // Sends two records marked isAsynCall 2. The first is eventType 0 with the query
            // argument, while the exit query is parked in backendName. The second is eventType 1
            // with that exit query restored and the wall time measured up to now. Example: exit
            // query "items_READ" and argument "Q" send "Q" and then "items_READ".
            Action completeAction = () =>
            {
                call.eventType = 0;
                call.backendName = call.query;
                call.query = query;
                call.methodWallTime = 0;
                call.sendToNDCAsyncComplete();

                call.query = call.backendName;
                call.eventType = 1;
                call.methodWallTime = PerfCounter.Duration(call.methodStartTime);
                call.sendToNDCAsyncComplete();
                call.Reset();
            };

            // When the subclass rejects the exit, nothing is sent and, for a plain return, the
            // fields are not reset.
            if (endCalloutImp(args0, args1, args2, args3, args4, methodName))
            {
                exitAction();
            }

            if (returnValue is Task task)
            {
                if (endCalloutImp(args0, args1, args2, args3, args4, methodName))
                {
                    // The lambda captured the variable call, not its value, so assigning the clone
                    // here before Handle is what points the completion at the copy.
                    call = (QualatraCallouts)MemberwiseClone();
                    TaskCompletionHandler.Handle(task, null, null, completeAction);
                }
            }
        }

        /// <summary>
        /// eventType 0 goes through SendToNDC_Bridge, the only bridge given a ref that can report a
        /// fault. eventType 1 goes through SendToNDC_BridgeCore with isAsynCall. Any other value
        /// sends nothing.
        /// </summary>
        private IntPtr sendToNDC()
        {
            ProfilerHelper.Log(1, $"[QualatraCallouts] sendToNDC invoked with tlsData: {tlsData}, finfo: {finfo}, eventType: {eventType}, query/backendName: {query}, statuscode: {statuscode}, methodWallTime: {methodWallTime}, threadId: {threadId}, isCallOutDone: {isCallOutDone}, RequestNotificationPhase: {RequestNotificationPhase}, DBQueryParam: {DBQueryParam}, hashCode: {hashCode}");
            int isHavocFault = 0;
            if (eventType == 0)
            {
                NativeMethodsWrapper.SendToNDC_Bridge(tlsData, finfo, eventType, this.query, statuscode, methodWallTime, threadId, isCallOutDone, RequestNotificationPhase, DBQueryParam, methodStartTime, backendName, ref isHavocFault, 1, hashCode);
            }
            else if (eventType == 1)
            {
                NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, finfo, eventType, this.query, statuscode, methodWallTime, threadId, isCallOutDone, RequestNotificationPhase, DBQueryParam, methodStartTime, hashCode, isAsynCall);
            }

            // When a fault is injected, send the exit event with a failure status and throw an exception to simulate the call failure.
            if (isHavocFault != 0)
            {
                // The fields are left in exit form, with query taken from backendName, and the
                // exit is sent as synchronous (0) before the throw.
                this.query = backendName;
                this.isCallOutDone = 1;
                this.eventType = 1;
                this.methodWallTime = PerfCounter.Duration(this.methodStartTime);
                this.statuscode = 503; // Use 503 to simulate a callout failure
                NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, finfo, eventType, this.query, statuscode, methodWallTime, threadId, isCallOutDone, RequestNotificationPhase, DBQueryParam, methodStartTime, hashCode, 0);
                throw new HavocException("The outbound call was terminated by a deliberate fault introduced by the agent.");
            }

            return 0;
        }

        /// <summary>
        /// isAsynCall is always 2 here, which marks records sent from a task completion.
        /// </summary>
        private IntPtr sendToNDCAsyncComplete()
        {
            return NativeMethodsWrapper.SendToNDC_BridgeCore(tlsData, finfo, eventType, this.query, statuscode, methodWallTime, threadId, isCallOutDone, RequestNotificationPhase, DBQueryParam, methodStartTime, hashCode, 2);
        }
    }
}
