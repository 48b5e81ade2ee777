/*
 * Registers a disposable, or a whole sequence of them, with a parent's ResourcesToRelease
 * collection and returns the argument unchanged, so a creation expression can be chained inline. A
 * null argument is skipped and returned as null.
 */
using System;
using System.Collections.Generic;
using ZentaNor.Login.Contracts.Interfaces;

namespace ZentaNor.Login.Infrastructure.Extensions
{
    public static class DisposableExtensions
    {
        public static TDisposable DisposeWith<TDisposable>(this TDisposable resource, IHierarchicalDisposable parentDisposable) where TDisposable : IDisposable
        {
            if (resource != null)
                parentDisposable.ResourcesToRelease.AddResource(resource);
            return resource;
        }

        /// <summary>
        /// The sequence is handed to AddResource as one entry and is not enumerated here.
        /// </summary>
        public static IEnumerable<TDisposable> DisposeWith<TDisposable>(this IEnumerable<TDisposable> resources, IHierarchicalDisposable parentDisposable) where TDisposable : IDisposable
        {
            if (resources != null)
                parentDisposable.ResourcesToRelease.AddResource(resources);
            return resources;
        }
    }
}
