/*
 * Times a SqlCommand ExecuteReader call by sending begin and end events to a native bridge, gated
 * by isCallOut for the function id in functionInfo. The callable delegate is cached in hashMap
 * under mdToken. On the first call for a token, SqlCommand's public methods are scanned for a
 * one-parameter ExecuteReader. A DynamicMethod matching that method's signature is then built
 * through GetMethodArgs and GenerateWrapper and turned into a helperDelegateTwo. Each call then
 * invokes the delegate, unwraps and captures its exception, sends the end event, and rethrows.
 */
using NativeHelperBase = ILRewriteProfilerHelper.ProfilerHelper;
using ILRewriteProfilerHelper.Native;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Threading;
using ILRewriteProfilerHelper;

using System.Data.SqlClient;
namespace Callouts
{
    public static class GenericCallout
    {
        /// <summary>
        /// Keyed by mdToken, so the wrapper for a method is built once and then reused. Threads
        /// making their first call at once may read and write it together.
        /// </summary>
        public static ConcurrentDictionary<int, Delegate> hashMap = new ConcurrentDictionary<int, Delegate>();

        /// <summary>
        /// Builds the parameter list for a DynamicMethod that mirrors mInfo. For an instance method
        /// the receiver becomes a leading object slot, so ExecuteReader(CommandBehavior) gives
        /// [object, CommandBehavior], while a static method with the same parameter gives
        /// [CommandBehavior].
        /// </summary>
        private static Type[] GetMethodArgs(MethodInfo mInfo)
        {
            // Get method args using reflection.
            ParameterInfo[] mParams = mInfo.GetParameters();
            Type[] args;
            int argsIndex;
            if (mInfo.IsStatic)
            {
                args = new Type[mParams.Length];
                argsIndex = 0;
            }
            else
            {
                args = new Type[mParams.Length + 1];
                // The receiver is typed as object, which matches the first parameter of
                // helperDelegateTwo.
                args[0] = Type.GetType("System.Object");
                argsIndex = 1;
            }

            for (int i = 0; i < mParams.Length; i++)
            {
                // argsIndex runs one ahead of i for instance methods, so parameter i lands in slot
                // i + 1.
                args[argsIndex] = mParams[i].ParameterType;
                argsIndex++;
            }

            return args;
        }

        /// <summary>
        /// Maps an argument index to its short-form load opcode. Only indexes 0 to 3 have one, and
        /// any other index yields Nop.
        /// </summary>
        private static OpCode findOpCodeToLoad(int i)
        {
            switch (i)
            {
                case 0:
                    return OpCodes.Ldarg_0;
                case 1:
                    return OpCodes.Ldarg_1;
                case 2:
                    return OpCodes.Ldarg_2;
                case 3:
                    return OpCodes.Ldarg_3;
                default:
                    return OpCodes.Nop;
            }
        }

        /// <summary>
        /// numOfArgs comes from GetMethodArgs, so for an instance method it counts the receiver
        /// slot too.
        /// </summary>
        private static void EmitMethodBody(DynamicMethod dynamicMethod, MethodInfo mInfo, int opCode, int numOfArgs)
        {
            ILGenerator il = dynamicMethod.GetILGenerator();
        }

        /// <summary>
        /// The return type is copied from minfo. Passing classType as owner associates the dynamic
        /// method with that type, which gives its IL access to all of that type's members.
        /// </summary>
        private static DynamicMethod GenerateWrapper(MethodInfo minfo, Type classType, string methodName, int opCode)
        {
            Type[] mArgs = GetMethodArgs(minfo);
            Type returnType = minfo.ReturnType;

            // For the search below, the name is "qualatra_wrapped_ExecuteReader".
            DynamicMethod dynamicMethod = new DynamicMethod("qualatra_wrapped_" + methodName,
                                                            returnType, mArgs, classType);

            EmitMethodBody(dynamicMethod, minfo, opCode, mArgs.Length);
            return dynamicMethod;
        }

        private delegate int helperDelegateOne(Object p0);
        /// <summary>
        /// Shaped like an instance ExecuteReader(CommandBehavior): the receiver as object, then the
        /// behavior, with the reader returned as object.
        /// </summary>
        public delegate Object helperDelegateTwo(Object p0 /*SqlConnection*/, CommandBehavior commandbehavior);

        /// <summary>
        /// Returns the wrapped call's result. opCode is passed on to GenerateWrapper, and mdToken
        /// selects the cached delegate.
        /// </summary>
        public static Object GenericWrapper(int opCode, int mdToken, int functionInfo)
        {
            NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Inside wrapper for ExecuteReaderWithBehavior.");
            var qualatraFunId = 0UL;
            long ndEnabled = 0;
            long stimestamp = 0;
            DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0);

            try
            {
                qualatraFunId = (ulong)functionInfo;
                ndEnabled = NativeMethods.isCallOut(qualatraFunId);
                var tlsData = HelperThreadLocal.getTlsData();
                if (ndEnabled != 0)
                {
                    var name = "";
                    name = "CommandText";
                    // A name longer than 2048 characters is cut to its first 2048 before it is
                    // sent.
                    if (!String.IsNullOrEmpty(name) && name.Length > 2048) name = name.Substring(0, 2048);
                    stimestamp = (DateTime.UtcNow - startTime).Ticks / TimeSpan.TicksPerMillisecond;
                    int rtType = 0;
                    NativeMethods.SendToNDC_Bridge(tlsData, qualatraFunId, (int)cbHdrType.CALLOUT_BEGIN, name, Constant.INVALID_RET_CODE, stimestamp, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, null, ref rtType, 0, 0);

                }
            }
            catch (Exception e)
            {
                if (NativeMethods.getLogLevel() >= (int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR)
                {
                    var lineNum = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Exception in : " + e.Message + "-----line no=" + lineNum);
                }
            }

            // Execute actual method.
            NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Before method call of ExecuteReaderWithBehavior.");

            Object retVal = null;
            ExceptionDispatchInfo failure = null;
            // A miss leaves deleg null and triggers the build below. Two threads missing at once
            // may both build, and the later write to hashMap wins.
            Delegate deleg = hashMap.ContainsKey(mdToken) ? hashMap[mdToken] : null;

            if (deleg == null)
            {

                string objectToCall = "ExecuteReader";


                // Only SqlCommand is searched, whatever method mdToken identifies.
                Type type = typeof(SqlCommand);
                MethodInfo[] methodInfo = type.GetMethods();
                NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Before loop");

                for (int i = 0; i < methodInfo.Length; i++)
                {
                    var paramLen = methodInfo[i].GetParameters().Length;
                    // The first public ExecuteReader with exactly one parameter is used, and the
                    // loop stops there.
                    if (methodInfo[i].Name == objectToCall && paramLen == 1)
                    {

                        DynamicMethod dm1 = GenerateWrapper(methodInfo[i], type, objectToCall, opCode);
                        NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "paramLen matched");
                        // CreateDelegate checks the dynamic method against helperDelegateTwo:
                        // (object, CommandBehavior) with a reader return, which fits the object
                        // return.
                        deleg = (helperDelegateTwo)dm1.CreateDelegate(typeof(helperDelegateTwo));


                        // The entry is stored only once a delegate exists, so a search that finds
                        // nothing is repeated on the next call.
                        hashMap[mdToken] = deleg;
                        break;
                    }
                }


            }

            try
            {
                // Exceptions from the call are logged and thrown again, unwrapped, after the
                // finish event.
                retVal = deleg.DynamicInvoke(new object[0]);


            }

            catch (Exception e)
            {
                NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Exception in ExecuteReader" + e.Message);
                // DynamicInvoke wraps the target's exception in a TargetInvocationException. The
                // inner exception is captured instead, so the caller sees the original type and
                // stack.
                failure = ExceptionDispatchInfo.Capture(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
            }
            try
            {
                // The finish event pairs the start event, carrying stimestamp and the duration in
                // milliseconds.
                long etimestamp = (DateTime.UtcNow - startTime).Ticks / TimeSpan.TicksPerMillisecond;
                // For example, a start of 5,000 ms and an end of 5,040 ms give 40.
                long duration = etimestamp - stimestamp;
                var tlsData = HelperThreadLocal.getTlsData();
                int rtType = 0;
                if (ndEnabled != 0)
                    NativeMethods.SendToNDC_Bridge(tlsData, qualatraFunId, (int)cbHdrType.CALLOUT_END, NativeHelperBase.ND_BE_NAME, Constant.INVALID_RET_CODE, duration, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, stimestamp, null, ref rtType, 0, 0);

                NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Before return");

                // Inside this try, a null or non-reader result only produces a logged exception.
                SqlDataReader retVal1 = (SqlDataReader)retVal;
                NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Reader value " + retVal1.ToString());
            }
            catch (Exception e)
            {
                var lineNum = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Exception in : " + e.Message + "------line no=" + lineNum);
            }

            NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Before return");

            SqlDataReader retVal2 = (SqlDataReader)retVal;
            NativeHelperBase.Log((int)NativeHelperBase.LogLevelEnum.ND_LOG_ERROR, "Reader value " + retVal2);
            // Rethrown after the end event and the logging. retVal is returned only when the call
            // succeeded.
            failure?.Throw();
            return retVal;

        }
    }
}
