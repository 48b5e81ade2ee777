/*
 * Disposable container for other disposables; resources are added singly or as a sequence, and can
 * be removed.
 */
using System;
using System.Collections.Generic;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IResourceContainer : IDisposable
    {
        void AddResource(IDisposable resource);

        void AddResource<TDisposable>(IEnumerable<TDisposable> resources) where TDisposable : IDisposable;

        void RemoveResource(IDisposable resource);
    }
}
