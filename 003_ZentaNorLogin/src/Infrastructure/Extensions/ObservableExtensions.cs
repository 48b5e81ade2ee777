using System;
using System.Reactive.Linq;
using ZentaNor.Login.Contracts.Interfaces;

namespace ZentaNor.Login.Infrastructure.Extensions
{
    /// <summary>
    /// Provides a set of static methods for <see cref="IObservable{T}"/>.
    /// </summary>
    public static class ObservableExtensions
    {
        /// <summary>
        /// Subscribes an element handler and an exception handler to an observable sequence.
        /// WARNING if exception occurred in onNext or onError handling the exception is logged by <paramref name="exceptionLogger"/>.
        /// </summary>
        /// <typeparam name="T">The type of the elements in the source sequence.</typeparam>
        /// <param name="source">Observable sequence to subscribe to.</param>
        /// <param name="onNext">Action to invoke for each element in the observable sequence.</param>
        /// <param name="exceptionLogger">To log exceptions.</param>
        /// <param name="onError">Action to invoke upon exceptional termination of the observable sequence.</param>
        /// <returns><see cref="IDisposable"/> object representing the subscription.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="source"/> is null or <paramref name="onNext"/> is null or <paramref name="onError"/> is null or <paramref name="exceptionLogger"/> is null.</exception>
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, IExceptionLogger exceptionLogger, Action<Exception> onError)
        {
            // All four arguments are checked before subscribing, so a null throws here rather than
            // later inside a notification.
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (onNext == null)
            {
                throw new ArgumentNullException(nameof(onNext));
            }

            if (onError == null)
            {
                throw new ArgumentNullException(nameof(onError));
            }

            if (exceptionLogger == null)
            {
                throw new ArgumentNullException(nameof(exceptionLogger));
            }

            // Each onNext call runs through exceptionLogger.Process, which by the summary above
            // logs exceptions the handler throws.
            return source.Subscribe(
                obj => exceptionLogger.Process(() => onNext(obj)),
                ex =>
                {
                    // The source error is logged before onError runs, so it is recorded even if
                    // the onError handler itself fails.
                    exceptionLogger.Log(ex);
                    exceptionLogger.Process(() => onError(ex));
                });
        }
    }
}
