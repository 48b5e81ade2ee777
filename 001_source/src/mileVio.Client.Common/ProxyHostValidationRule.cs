/*
 * Accepts a proxy host only when it is not blank, .NET recognizes it as a host name or address, it
 * matches the label pattern, and it is at most 255 characters long.
 */
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Client.Resources.Texts;
using System;
using System.Text.RegularExpressions;

namespace ZentaNor.MileVio.Client.Common
{
    public class ProxyHostValidationRule : IValidationRule<string>
    {
        private const int HostMaxLength = 255;

        public string ValidationErrorMessage => Resources.Texts.Resources.ProxyHostIsInvalidErrorMessage;

        public bool Validate(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                Uri.CheckHostName(value) != UriHostNameType.Unknown &&
                hostRegex.IsMatch(value) &&
                value.Length <= HostMaxLength;
        }

        private Regex hostRegex = new Regex("^([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\\-]{0,61}[a-zA-Z0-9])(\\.([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\\-]{0,61}[a-zA-Z0-9]))*$", RegexOptions.IgnoreCase);
    }
}
