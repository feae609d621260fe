/*
 * Wraps an instrumented parameterless ExecuteReader call with begin and end events sent to the
 * native side. It first asks the native side whether functionInfo marks a callout, and only then
 * reads CommandText, caps it at 2048 characters and sends a begin event stamped with Unix-epoch
 * milliseconds. It then runs the object's own ExecuteReader through reflection. For a callout it
 * sends an end event carrying the elapsed time, and _Callout and _bmStartTime carry state from the
 * first step to the last.
 */
using NativeHelperBase = ILRewriteProfilerHelper.ProfilerHelper;
using ILRewriteProfilerHelper.Native;
using ILRewriteProfilerHelper;
using System;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace Callouts
{
    public static class OracleCommandCallout
    {
        private const string CalloutName = "OracleCommand";

		public static object ExecuteReader(Object  @this, Int32 opCode, Int32 mdToken, Int32 functionInfo)
        {
		    NativeHelperBase.Log(0, "Inside wrapper for ExecuteReader.");
            Type type                  = @this.GetType();
            long _Callout              = 0;
            ulong ulafunctionInfo      = 0;
            long _bmStartTime          = 0;  
		    // The epoch has no Kind, so subtracting it from UtcNow gives ticks since 1970 UTC;
		    // dividing by TicksPerMillisecond (10,000) turns ticks into milliseconds.
		    DateTime dUnixEpochStart   = new DateTime(1970, 1, 1, 0, 0, 0);

            NativeHelperBase.Log(0, "After initialization in Wrapper of ExecuteReader.");
            try
            {
				ulafunctionInfo = (ulong)functionInfo;
                _Callout        = NativeMethods.isCallOut(ulafunctionInfo);
				NativeHelperBase.Log(0, "Callout is " + _Callout.ToString());
				
	            IntPtr tlsData = HelperThreadLocal.getTlsData();
		        NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of ExecuteReader.");
				
                // When this is zero, no event is sent, and _bmStartTime stays 0.
                if( _Callout != 0 )
                {
				    string cmdText = (string)type.GetProperty("CommandText").GetValue(@this, null);
					// Null or empty text passes unchanged; for example, a 5,000-character
					// statement is cut to its first 2,048 characters.
					if(!String.IsNullOrEmpty(cmdText) && (cmdText.Length > 2048))
					{
                     	cmdText = cmdText.Substring(0, 2048);
					}
					
					// Kept so the end event can report both the duration and this same start
					// value.
					_bmStartTime = (DateTime.UtcNow - dUnixEpochStart).Ticks/TimeSpan.TicksPerMillisecond;
					
                    Int32 iBciTime = 0;

                    NativeMethods.SendToNDC_Bridge(tlsData, ulafunctionInfo, (int)cbHdrType.CALLOUT_BEGIN, cmdText, 
								Constant.INVALID_RET_CODE, _bmStartTime, (ulong)Thread.CurrentThread.ManagedThreadId, 
								0, null, null, 0, null, ref iBciTime, 
								0, 0);
				}
          	}
            catch (Exception e)
         	{
				// The stack trace is built only when error logging is on; frame 0 is where the
				// exception was raised, and its line number is 0 without debug symbols.
				if (NativeMethods.getLogLevel() >= NativeHelperBase.LOG_ERROR)
            	{
                	int cur_lineNo = (new StackTrace(e, true)).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log(NativeHelperBase.LOG_ERROR, "Exception in : " + e.Message + "-----line no=" + cur_lineNo.ToString());
            	}	
            }

		    NativeHelperBase.Log(0, "Before target method call of ExecuteReader");
         	Object retval = null;
            ExceptionDispatchInfo failure = null;

		    // The parameterless ExecuteReader, public or not, is searched for; when none is found
		    // the query is not run and null is returned.
		    MethodInfo currMethod = type.GetMethod("ExecuteReader", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { }, null);
            if(currMethod != null)
            {
                NativeHelperBase.Log(0, "currMethod not null.");
                // Exceptions from the target are kept, unwrapped, and thrown again after the end
                // event.
                try
                {
                    // With DoNotWrapExceptions, a target failure arrives as its own type rather
                    // than as a TargetInvocationException.
                    retval = currMethod.Invoke(@this, BindingFlags.DoNotWrapExceptions, null, new Object[] { }, null);
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
            }
            else
            {
                NativeHelperBase.Log(0, "currMethod is definitely null.");
            }

			NativeHelperBase.Log(0, "After target method call of ExecuteReader");

            try
            {
				DateTime dt                 = DateTime.UtcNow;
                // Despite its name this is a duration: with a start of 1,000 ms and a current time
                // of 1,250 ms, the value is 250.
                long _bmEndTime             = (dt - dUnixEpochStart).Ticks / TimeSpan.TicksPerMillisecond - _bmStartTime;

	            IntPtr currTlsData = HelperThreadLocal.getTlsData();
		        NativeHelperBase.Log(0, "After getting tlsdata in Wrapper of ExecuteReader.");
              	Int32 iBciTime      = 0;
                // Only a callout's start event gets an end event.
                if( _Callout != 0 )
                {
                    NativeMethods.SendToNDC_Bridge(currTlsData, ulafunctionInfo, (int)cbHdrType.CALLOUT_END,
							    NativeHelperBase.ND_BE_NAME, Constant.INVALID_RET_CODE, _bmEndTime , (ulong)Thread.CurrentThread.ManagedThreadId, 0,
		                	    null, null, _bmStartTime, null,
                	    	    ref iBciTime, 0, 0);
                }
              }
            catch (Exception e)
            {
                // Unlike the first catch, this one logs at level 0 whatever the log level.
                int cur_lineNo = (new StackTrace(e, true)).GetFrame(0).GetFileLineNumber();
                NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + cur_lineNo.ToString());
            }

            // Rethrows the target's exception with its original stack trace; with no failure, the
            // reader is returned, or null if no method was found.
            failure?.Throw();
        	return retval;
		}

	}
}
