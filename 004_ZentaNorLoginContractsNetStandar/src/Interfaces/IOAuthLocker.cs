/*
 * Runs an action, or a function whose value is returned, for a client id.
 */
using System;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IOAuthLocker
    {
        void ExecuteLocked(string clientId, Action action);
        T ExecuteLocked<T>(string clientId, Func<T> function);
    }
}
