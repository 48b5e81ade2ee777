/*
 * Disposable that exposes a container of further resources to release.
 */
using System;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IHierarchicalDisposable : IDisposable
    {
        IResourceContainer ResourcesToRelease { get; }
    }
}
