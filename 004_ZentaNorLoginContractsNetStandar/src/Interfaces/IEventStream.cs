/*
 * Event hub: push events, bare or with a sender, and observe them by type.
 */
using System;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IEventStream
    {
        void Push<TEvent>(TEvent @event);

        void Push<TEvent>(IEventPattern<TEvent> @event);

        IObservable<TEvent> Of<TEvent>();
    }
}
