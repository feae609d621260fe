using System;

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// What PriteriaBeginMethod hands to the matching PriteriaEndMethod: the function id, the start
    /// time, the arguments and what the entry call filled in.
    /// </summary>
    public readonly struct CallTargetState
    {
        public readonly long _finfo;
        public readonly long _starttime;
        public readonly object _arg0;
        public readonly object _arg1;
        public readonly object _arg2;
        public readonly object _arg3;
        public readonly object _arg4;
        public readonly string _backendName;
        public readonly string _query;
        public readonly long _sequence_number;

        public CallTargetState(long finfo, long starttime, object arg0, object arg1, object arg2, object arg3, object arg4, string backendName, string query, long sequence_number)
        {
            _finfo = finfo;
            _starttime = starttime;
            _arg0 = arg0;
            _arg1 = arg1;
            _arg2 = arg2;
            _arg3 = arg3;
            _arg4 = arg4;
            _backendName = backendName;
            _query = query;
            _sequence_number = sequence_number;
        }
    }

    /// <summary>
    /// Return of PriteriaEndMethod for a method without a result.
    /// </summary>
    public readonly struct CallTargetReturn
    {
        public static CallTargetReturn GetDefault()
        {
            return default;
        }
    }

    /// <summary>
    /// Return of PriteriaEndMethod for a method with a result; the rewritten IL returns the value
    /// it holds.
    /// </summary>
    public readonly struct CallTargetReturn<T>
    {
        private readonly T _returnValue;

        public CallTargetReturn(T returnValue)
        {
            _returnValue = returnValue;
        }

        public T GetReturnValue()
        {
            return _returnValue;
        }
    }

    /// <summary>
    /// Thrown into the application when the agent injects a fault into a call.
    /// </summary>
    public class HavocException : Exception
    {
        public HavocException(string message) : base(message)
        {
        }
    }
}
