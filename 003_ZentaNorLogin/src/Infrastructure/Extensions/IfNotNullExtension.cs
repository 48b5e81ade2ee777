/*
 * Null-conditional helpers: they run the function or action only when the receiver is non-null;
 * otherwise they return the given default or do nothing.
 */
using System;

namespace ZentaNor.Login.Infrastructure.Extensions
{
    public static class IfNotNullExtension
    {
        public static TResult NullCheck<TInput, TResult>(this TInput x, Func<TInput, TResult> f, TResult defaultValue = default(TResult)) => x != null ? f(x) : defaultValue;
        public static void NullCheck<TInput>(this TInput x, Action<TInput> a)
        {
            if (x != null) a(x);
        }
    }
}
