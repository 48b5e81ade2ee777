/*
 * Starts and stops the periodic local storage cleanup, and is disposable.
 */
using System;

namespace ZentaNor.MileVio.ServerHost.Helpers.Interfaces
{
    public interface IFileStorageLocationCleaner : IDisposable
    {
        void StartFileStorageLocationCleaner();
        void StopFileStorageLocationCleaner();
    }
}
