/*
 * Percent-encodes strings for use in URLs, with an optional second encoding pass for attribute
 * values.
 */
using System;

namespace ZentaNor.Login.Helpers
{
    public static class UrlEncodingHelper
    {
        private static readonly char[] customAttributeDoubleUrlEncodedChars = { '/', '\\', '+', '?', '%' };
        public static string GetUrlEncodedAttributeValue(string value, bool isDoubleEncoded = true)
        {
            if (value == null)
            {
                // Null passes through unchanged.
                return value;
            }

            //first encode the %
            if (value.IndexOfAny(customAttributeDoubleUrlEncodedChars) != -1)
            {
                // Example: "a/b" becomes "a%2Fb" here and "a%252Fb" after the second pass, while
                // "a b" skips this step and ends as "a%20b".
                value = Uri.EscapeDataString(value);
            }

            if (!isDoubleEncoded)
            {
                return value;
            }

            return Uri.EscapeDataString(value);
        }

        public static string GetUrlEncodedString(string value)
        {
            if (value == null)
            {
                return value;
            }

            return Uri.EscapeDataString(value);
        }
    }
}
