using System;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IExceptionLogger
    {
        void Process(Action action);

        /// <summary>
        /// Process runs the delegate. The overloads taking onException also take a fallback of the
        /// same shape.
        /// </summary>
        void Process(Action action, Action onException);

        T Process<T>(Func<T> func);

        T Process<T>(Func<T> func, Func<T> onException);

        void Handle(Exception e);
        
        /// <summary>
        /// Writes exception to log file message if the exception does not handled.
        /// </summary>
        void Log(Exception e);
    }
}
