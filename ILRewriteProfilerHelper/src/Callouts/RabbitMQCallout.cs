/*
 * Wraps two instrumented calls, BasicGet and QueueDeclare, on the object passed as @this, and both
 * follow the same three steps. First, each asks the native side whether functionInfo marks a
 * callout, and if it does, takes a start time in Unix-epoch milliseconds. Next, it finds a public
 * instance method of the same name by reflection and invokes it with the caller's arguments. Last,
 * it takes an end time and fetches the thread-local data. An exception from the first or last step
 * is logged and dropped, but one from the lookup or the target call is captured and thrown again
 * after the last step, so the caller sees the same exception it would without the wrapper.
 */
using NativeHelperBase = ILRewriteProfilerHelper.ProfilerHelper;
using ILRewriteProfilerHelper.Native;
using ILRewriteProfilerHelper;
using System;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace Callouts
{
    public static class RabbitMQCallout
    {
        /// <summary>
        /// Runs in place of BasicGet; queue and autoAck are passed through unchanged, and opCode
        /// and mdToken are not read here.
        /// </summary>
        public static Object BasicGet(Object @this, string queue, bool autoAck, Int32 opCode, Int32 mdToken, Int32 functionInfo)
        {
	    	NativeHelperBase.Log(2, "Inside wrapper for BasicGet");
            Type type = @this.GetType();
               	long Callout = 0;
               	long ProcessStartTime = 0;
		     	DateTime dUnixEpochStart = new DateTime(1970, 1, 1, 0, 0, 0);
		    
            try
            {
               	Callout = NativeMethods.isCallOut((ulong)functionInfo);

		       	IntPtr tlsData = HelperThreadLocal.getTlsData(); 

		       	// The start time is taken only for a callout; otherwise it stays 0.
		       	if( Callout != 0 )
		       	{
					ProcessStartTime = (DateTime.UtcNow - dUnixEpochStart).Ticks / TimeSpan.TicksPerMillisecond;
				}
      		}
	  		catch(Exception e)
	  		{
				// The stack trace and its line number are built only when error logging is on.
				if (NativeMethods.getLogLevel() >= NativeHelperBase.LOG_ERROR)
            	{
                	int cur_lineNo = (new StackTrace(e, true)).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log(NativeHelperBase.LOG_ERROR, "Exception in : " + e.Message + "-----line no=" + cur_lineNo.ToString());
            	}	
			}

		    NativeHelperBase.Log(2, "Before method call of BasicGet.");
            Object retval = null;
            ExceptionDispatchInfo failure = null;
            MethodInfo currMethod = null;
           
			try
			{
				// Only a public method taking exactly (string, bool) matches, so an overload with
				// other parameter types is not found.
				currMethod = type.GetMethod("BasicGet", BindingFlags.Instance | BindingFlags.Public, null, new Type[]{ typeof(string), typeof(bool) },null);

			if(currMethod != null)
                {
					// Any exception thrown by the target is caught below, logged and thrown again,
					// unwrapped, to the caller.
					retval = currMethod.Invoke(@this, BindingFlags.DoNotWrapExceptions, null, new Object[]{ queue, autoAck}, null);
                }
                else
                {
                    // The result then stays null, and null is what the caller receives.
                    NativeHelperBase.Log(NativeHelperBase.LOG_ERROR, "currMethod is definitely null.");
                }
			}
            catch (Exception e)
            {
                // This catch covers both a failed lookup and a failure inside the target call.
                NativeHelperBase.Log(NativeHelperBase.LOG_ERROR, "Exception in BasicGet : " + e.Message);
                failure = ExceptionDispatchInfo.Capture(e);
            }

			try
	   		{
				DateTime dt1 = DateTime.UtcNow;
    			long endTime = (dt1 - dUnixEpochStart).Ticks / TimeSpan.TicksPerMillisecond;

		    	IntPtr currTlsData = HelperThreadLocal.getTlsData();
	  		}
	  		catch(Exception e)
	  		{
				// Logged at level 0 regardless of log level, unlike the first catch.
				int cur_lineNo = (new StackTrace(e, true)).GetFrame(0).GetFileLineNumber();
				NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + cur_lineNo.ToString());
	   		}
	
			// A captured exception is rethrown with its original stack trace; otherwise the
			// target's result is returned.
			failure?.Throw();
			return retval;
		}

		/// <summary>
		/// Runs in place of QueueDeclare; the five queue settings and arguments are forwarded in
		/// this order, and opCode and mdToken are not read here.
		/// </summary>
		public static Object QueueDeclare(Object @this, string queue, bool durable, bool exclusive, bool autoDelete,Object arguments, Int32 opCode, Int32 mdToken, Int32 functionInfo)
        {
	    	NativeHelperBase.Log(2, "Inside wrapper for QueueDeclare");
            Type type = @this.GetType();
               	long Callout = 0;
               	long ProcessStartTime = 0;
		     	DateTime dUnixEpochStart = new DateTime(1970, 1, 1, 0, 0, 0);
		    
            try
            {
               	Callout = NativeMethods.isCallOut((ulong)functionInfo);

		       	IntPtr tlsData = HelperThreadLocal.getTlsData(); 

		       	if( Callout != 0 )
		       	{
					ProcessStartTime = (DateTime.UtcNow - dUnixEpochStart).Ticks / TimeSpan.TicksPerMillisecond;
				}
      		}
	  		catch(Exception e)
	  		{
				if (NativeMethods.getLogLevel() >= NativeHelperBase.LOG_ERROR)
            	{
                	int cur_lineNo = (new StackTrace(e, true)).GetFrame(0).GetFileLineNumber();
                    NativeHelperBase.Log(NativeHelperBase.LOG_ERROR, "Exception in : " + e.Message + "-----line no=" + cur_lineNo.ToString());
            	}	
			}

		    NativeHelperBase.Log(2, "Before method call of QueueDeclare.");
            Object retval = null;
            ExceptionDispatchInfo failure = null;
            MethodInfo currMethod = null;
           
			try
			{
				// This lookup names no parameter types, so if the type has more than one public
				// QueueDeclare overload, GetMethod throws AmbiguousMatchException; that exception,
				// like one from the target, is caught below and thrown again to the caller.
				currMethod = type.GetMethod("QueueDeclare", BindingFlags.Instance | BindingFlags.Public);
                
				if(currMethod != null)
                {
					// If the one method found cannot take these five values, Invoke throws
					// ArgumentException or TargetParameterCountException, which is captured below
					// like any other failure.
					retval = currMethod.Invoke(@this, BindingFlags.DoNotWrapExceptions, null, new Object[]{ queue, durable, exclusive, autoDelete, arguments}, null);
                }
                else
                {
                    NativeHelperBase.Log(NativeHelperBase.LOG_ERROR, "currMethod is definitely null.");
                }
			}
            catch (Exception e)
            {
                NativeHelperBase.Log(NativeHelperBase.LOG_ERROR, "Exception in Create : " + e.Message);
                failure = ExceptionDispatchInfo.Capture(e);
            }

	   	    try
			{
				DateTime dt1 = DateTime.UtcNow;
    			long endTime = (dt1 - dUnixEpochStart).Ticks / TimeSpan.TicksPerMillisecond;

		      	IntPtr currTlsData = HelperThreadLocal.getTlsData();
	  		}
	  		catch(Exception e)
	  		{
				int cur_lineNo = (new StackTrace(e, true)).GetFrame(0).GetFileLineNumber();
				NativeHelperBase.Log(0, "Exception in : " + e.Message + "------line no=" + cur_lineNo.ToString());
	   		}
	
			// The caller receives either the captured exception with its original stack trace or
			// the target's result, which is null when no method was found.
			failure?.Throw();
			return retval;
		}

	}
}
