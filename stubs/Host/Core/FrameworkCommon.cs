// Stand-in for the host's common framework helpers (Brarovo.Framework.Common): logging, lazy values, event args, exceptions.
using System;
using log4net;

namespace Brarovo.Framework.Common
{
    /// <summary>Hands out log4net loggers.</summary>
    public sealed class LogFactory
    {
        public static LogFactory Instance { get; } = new LogFactory();

        private LogFactory()
        {
        }

        public ILog GetLogger(Type type)
        {
            return LogManager.GetLogger(type);
        }

        public ILog GetLogger<T>()
        {
            return LogManager.GetLogger(typeof(T));
        }
    }

    /// <summary>Holds the logger of one type.</summary>
    public sealed class LogWrapper
    {
        public LogWrapper(Type type)
        {
            Log = LogManager.GetLogger(type);
        }

        public ILog Log { get; }
    }

    /// <summary>A value created on first use, once, thread-safe.</summary>
    public sealed class LazyObject<T>
    {
        private readonly Lazy<T> lazy;

        public LazyObject(Func<T> factory)
        {
            lazy = new Lazy<T>(factory, true);
        }

        public T Value
        {
            get { return lazy.Value; }
        }
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class EventArgs<T1, T2> : EventArgs
    {
        public EventArgs(T1 value1, T2 value2)
        {
            Value1 = value1;
            Value2 = value2;
        }

        public T1 Value1 { get; }

        public T2 Value2 { get; }
    }

    /// <summary>Event arguments carrying a value and a result a handler may set.</summary>
    public class EventArgsWithResult<TValue, TResult> : EventArgs<TValue>
    {
        public EventArgsWithResult(TValue value)
            : base(value)
        {
        }

        public TResult Result { get; set; }
    }

    /// <summary>Base of the host's own exceptions.</summary>
    [Serializable]
    public class BrarovoException : Exception
    {
        public BrarovoException()
        {
        }

        public BrarovoException(string message)
            : base(message)
        {
        }

        public BrarovoException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected BrarovoException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
