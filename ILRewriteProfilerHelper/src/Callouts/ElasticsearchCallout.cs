/*
 * Wraps a call to a Create method on the given object so that a native bridge gets a begin event
 * before it and an end event after it, with times in milliseconds since the Unix epoch. isCallOut
 * decides, from the function id in functionInfo, whether events are sent. The same ndEnabled flag
 * gates both events, so they come as a pair. The real Create is found by reflection among the
 * public instance methods that take four parameters, and the four arguments are forwarded to it.
 * Its exception is captured and rethrown with its original stack only after the end event, while
 * failures in event reporting are only logged.
 */
using NativeHelperBase = ILRewriteProfilerHelper.ProfilerHelper;
using ILRewriteProfilerHelper.Native;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using ILRewriteProfilerHelper;

namespace Callouts
{
    public static class ElasticsearchCallout
    {
        /// <summary>
        /// Returns whatever the matched Create returns, or null when the runtime type has no public
        /// four-parameter Create.
        /// </summary>
        public static Object /*ElasticsearchResponse<TResponse>*/ Create(Object/*IConnectionConfigurationValues*/ @this,
                                       Object /*ConnectionConfiguration*/ configurationValues,
                                       Object /*IDateTimeProvider*/ dateTimeProvider,
                                       Object /*IMemoryStreamFactory*/ memoryStreamFactory,
                                       Object /*RequestParameters requestParametersint*/ requestParametersint,
                                       int opCode, int mdToken, int functionInfo)
        {
            // The runtime type is searched, so a public Create inherited from a base class also
            // matches below.
            Type type = @this.GetType(); // Elasticsearch.Net.ConnectionConfiguration
            var qualatraFunId = 0UL;
            long ndEnabled = 0;
            long stimestamp = 0;
            // Both timestamps subtract this base from UtcNow, so their difference is elapsed wall
            // time. For example, a start of 1,000 ms and an end of 1,250 ms report a duration of
            // 250.
            DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0);

            try
            {
                qualatraFunId = (ulong)functionInfo;
                // Only a nonzero result enables the events. If isCallOut throws, ndEnabled stays 0
                // and neither event is sent.
                ndEnabled = NativeMethods.isCallOut(qualatraFunId);
                var tlsData = HelperThreadLocal.getTlsData();
                if (ndEnabled != 0)
                {
                    stimestamp = (DateTime.UtcNow - startTime).Ticks / TimeSpan.TicksPerMillisecond;
                    int rtType = 0;

                    // The begin event carries an empty name and puts stimestamp in the slot where
                    // the end event carries the duration.
                    NativeMethods.SendToNDC_Bridge(tlsData, qualatraFunId, (int)cbHdrType.CALLOUT_BEGIN, "", Constant.INVALID_RET_CODE, stimestamp, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref rtType, 0, 0);
                    
                }
            }
            catch (Exception e)
            {
                if (NativeMethods.getLogLevel() >= (int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR)
                {
                    // Frame 0 is where the exception was thrown, and the line number is 0 when no
                    // symbol information is available.
                    var lineNum = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Exception in : " + e.Message + "-----line no=" + lineNum);
                }
            }

            // Execute actual method.
            NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_DEBUG, "Before method call of Create.");

            // call actual method
            Object retVal = null;
            // Holds the call's exception so that it can be rethrown once the end event has gone
            // out.
            ExceptionDispatchInfo failure = null;
            MethodInfo currMethod = null;
            try
            {
                // The public instance Create taking four parameters is matched, whatever their
                // declared types.
                currMethod = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                                     .FirstOrDefault(m => m.Name == "Create" && m.GetParameters().Length == 4);
                

                // DoNotWrapExceptions lets an exception thrown by Create reach the catch below as
                // itself, not wrapped in a TargetInvocationException.
                if (currMethod != null)
                    retVal = currMethod.Invoke(@this, BindingFlags.DoNotWrapExceptions, null, new Object[] { configurationValues, dateTimeProvider, memoryStreamFactory, requestParametersint }, null);
                else
                {
                    // With no match, retVal stays null, failure stays null, and the caller
                    // receives null without an exception.
                    NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "currMethod is definitely null.");
                }

                NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_DEBUG, "After target method call of Create");
            }
            catch (Exception e)
            {
                NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Exception in Create : " + e.Message);
                failure = ExceptionDispatchInfo.Capture(e);
            }

            NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_DEBUG, "After Invoking method");

            try
            {
                // The finish event is sent when the start event was, even if the call failed.
                long etimestamp = (DateTime.UtcNow - startTime).Ticks / TimeSpan.TicksPerMillisecond;
                // The end event carries this duration and also repeats stimestamp, so the bridge
                // can pair it with the begin event.
                long duration = etimestamp - stimestamp;
                var tlsData = HelperThreadLocal.getTlsData();
                int rtType = 0;
                if (ndEnabled != 0)
                    NativeMethods.SendToNDC_Bridge(tlsData, qualatraFunId, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME, Constant.INVALID_RET_CODE, duration, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, stimestamp, null, ref rtType, 0, 0);
            }
            catch (Exception e)
            {
                var lineNum = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Exception in : " + e.Message + "------line no=" + lineNum);
            }
            // Throw keeps the original stack trace. retVal is reached and returned only when the
            // call did not fail.
            failure?.Throw();
            return retVal;
        }

    }
}
