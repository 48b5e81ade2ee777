/*
 * Chaining helpers for OperationResult: wrap a value as a success, read a result with a fallback
 * or as an exception, and run a next step only after a success. Each ContinueWith overload
 * short-circuits on failure and passes the failed status, message and HTTP code on. Any typed
 * Result is dropped or reset to its default. A null source throws NullReferenceException when its
 * status is read.
 */
using System;
using System.Net;
using System.Security.Authentication;
using ZentaNor.Login.Contracts.Enums;
using ZentaNor.Login.Contracts.Exceptions;



namespace ZentaNor.Login.Contracts.Models
{
    public static class OperationResultExtentions
    {
        /// <summary>
        /// Create <see cref="OperationResult{T}"/> object with <see cref="OperationResult.Status"/> = <see cref="OperationStatus.Successful"/>
        /// and <see cref="OperationResult{T}.Result"/> = <paramref name="source"/>
        /// </summary>
        public static OperationResult<T> ToOperationResult<T>(this T source)
        {
            return new OperationResult<T>()
                   {
                       Status = OperationStatus.Successful,
                       Result = source
                   };
        }

        /// <summary>
        /// A failed result yields defaultValue, so a failed OperationResult&lt;int&gt; with
        /// ToResult(-1) gives -1; a successful one returns Result even when it is null.
        /// </summary>
        public static T ToResult<T>(this OperationResult<T> source, T defaultValue = default)
        {
            return (source.IsSuccessful) ? source.Result : defaultValue;
        }

        public static T ToResultOrException<T>(this OperationResult<T> source)
        {
            // Throws for every status except Successful, so Result is returned only on success.
            ThrowException(source);

            return source.Result;
        }

        public static void ThrowException(this OperationResult source)
        {
            switch (source.Status)
            {
                case OperationStatus.Successful:
                    break;

                // Unauthenticated, and with it the alias AuthenticationError, becomes an
                // AuthenticationException carrying the message.
                case OperationStatus.Unauthenticated:
                    throw new AuthenticationException(source.StatusMessage);

                default:
                    // This picks the message, url and status overload, so Url is null.
                    // ConflictLocked with code 409 gives StatusCode Conflict, and code 0 gives the
                    // unnamed value 0.
                    throw new NdException(source.StatusMessage, null, (HttpStatusCode) source.HttpStatusCode);
            }
        }

        public static OperationResult<T> ToEmptyResult<T>(this OperationResult source)
        {
            // Keeps status, message and code, and sets Result to default(T), such as null or 0.
            return new OperationResult<T>(source, default(T));
        }

        public static OperationResult ContinueWith(this OperationResult source, Func<OperationResult> func)
        {
            // On failure the same source instance is returned, not a copy.
            return source.IsSuccessful ? func() : source;
        }

        public static OperationResult<TResult> ContinueWith<TResult>(this OperationResult source,
            Func<OperationResult<TResult>> func)
        {
            return source.IsSuccessful ? func() : source.ToEmptyResult<TResult>();
        }

        public static OperationResult<TResult> ContinueWith<TResult>(this OperationResult source,
            Func<TResult> func)
        {
            // On success, func's value is paired with the source's status, message and code; on
            // failure, func is never called.
            return source.IsSuccessful ? source.WithResult(func()) : source.ToEmptyResult<TResult>();
        }

        public static OperationResult ContinueWith<T>(this OperationResult<T> source, Action<T> action)
        {
            if (source.IsSuccessful)
            {
                action(source.Result);
            }

            // Always returns a new untyped copy, so Result is dropped even on success; exceptions
            // from action propagate.
            return new OperationResult(source);
        }

        public static OperationResult<TResult> ContinueWith<T, TResult>(this OperationResult<T> source,
            Func<T, OperationResult<TResult>> func)
        {
            return source.IsSuccessful ? func(source.Result) : source.ToEmptyResult<TResult>();
        }

        /// <summary>
        /// Create <see cref="OperationResult{TResult}"/> object with a result set to <paramref name="result"/>
        /// </summary>
        public static OperationResult<TResult> WithResult<TResult>(this OperationResult source, TResult result)
        {
            // Does no success check: a failed source keeps its failed status and still receives
            // the given result.
            return new OperationResult<TResult>(source, result);
        }

        public static OperationResult<TResult> ContinueWith<T, TResult>(this OperationResult<T> source,
            Func<T, TResult> func)
        {
            return source.IsSuccessful ? source.WithResult(func(source.Result)) : source.ToEmptyResult<TResult>();
        }

        public static OperationResult ContinueWith<T>(this OperationResult<T> source,
            Func<T, OperationResult> func)
        {
            // A failed typed source is returned as is, seen through the untyped type.
            return source.IsSuccessful ? func(source.Result) : source;
        }

        public static OperationResult ContinueWith(this OperationResult source,
            Func<OperationResult, OperationResult> func)
        {
            // The successful source itself is handed to func.
            return source.IsSuccessful ? func(source) : source;
        }
    }
}
