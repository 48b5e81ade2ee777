/*
 * Argument checks that throw ArgumentNullException or ArgumentException before a method proceeds.
 */
using System;

namespace ZentaNor.Login.Helpers
{
    public static class Guard
    {
        public static void ArgumentNotNull(object param, string paramName)
        {
            if (param == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }

        public static void ArgumentNotNullOrEmpty(string param, string paramName)
        {
            if (param == null)
            {
                throw new ArgumentNullException(paramName);
            }

            // Reached only for an empty string, since null was rejected above; whitespace passes.
            if (string.IsNullOrEmpty(param))
            {
                throw new ArgumentException(paramName);
            }
        }

        public static void NotNull(Func<object> action, object param)
        {
            // Evaluates the delegate and throws when it returns null; the exception names the
            // parameter "param".
            if (action.Invoke() == null)
            {
                throw new ArgumentNullException(nameof(param));
            }
        }
    }
}
