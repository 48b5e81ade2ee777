/*
 * Exposes a SimpleInjector container through IInjectionContainer: Resolve forwards to GetInstance,
 * and Dispose disposes the wrapped container, so the wrapper owns it; a null container is rejected
 * when the wrapper is constructed.
 */
using System;
using SimpleInjector;
using ZentaNor.IoC.Interfaces;

namespace ZentaNor.IoC.SimpleInjector
{
    public sealed class SimpleInjectorContainerWrapper : IInjectionContainer, IDisposable
    {
        private readonly Container container;

        public SimpleInjectorContainerWrapper(Container container)
        {
            this.container = container ?? throw new ArgumentNullException(nameof(container));
        }

        public T Resolve<T>() where T : class => container.GetInstance<T>();

        public void Dispose() => container.Dispose();
    }
}
