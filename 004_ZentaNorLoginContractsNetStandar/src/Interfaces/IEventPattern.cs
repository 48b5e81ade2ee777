/*
 * Pairs an event's arguments with its sender; covariant in the event type.
 */
using System;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IEventPattern<out TEvent>
    {
        TEvent EventArgs { get; }

        object Sender { get; }
    }
}
