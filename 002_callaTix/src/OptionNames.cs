using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Serilog;

namespace callaTix
{
    /// <summary>
    /// Various static names as defined by ZentaNor API and client usage.
    /// </summary>
    public static class OptionNames
    {
        /// <summary>
        /// Anchored, so the whole name must be digits. In .NET, \d also matches non-ASCII Unicode
        /// digits.
        /// </summary>
        public const string NUMBER_REX = @"^\d+$";

        public static readonly Regex NUMBER_MATCHER =
            new Regex(OptionNames.NUMBER_REX, RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Converts the names of option attributes to the enumeration used to represent them in the request.
        /// Unknown names are ignored; returns None if the list is null.
        /// </summary>
        /// <param name="nameList">Names of option attributes to lookup.</param>
        /// <returns>Enumeration value.</returns>
        public static OptionalAttributes FromNames(ICollection<string> nameList)
        {
            OptionalAttributes s = OptionalAttributes.None;
            if (nameList == null)
            {
                return s;
            }

            foreach(string name in nameList)
            {
                // A null entry in the list makes IsMatch throw. "42" and "42d" (or "42D") both
                // count as custom attributes.
                if (OptionNames.NUMBER_MATCHER.IsMatch(name) || (name.EndsWith("d", StringComparison.OrdinalIgnoreCase) && OptionNames.NUMBER_MATCHER.IsMatch(name.Substring(0, name.Length - 1))))
                {
                    s |= OptionalAttributes.CustomAttributes;
                }
                else if (Enum.TryParse(name, true, out OptionalAttributes ea))
                {
                    s |= ea;
                }
                else if (string.CompareOrdinal(name, "attachmentcount") == 0)
                {
                    s |= OptionalAttributes.AllowAttachmentCount;
                }
                else if (string.CompareOrdinal(name, "checkedoutstate") == 0)
                {
                    s |= OptionalAttributes.AllowCheckedOutState;
                }
                else if (string.CompareOrdinal(name, "acl") == 0)
                {
                    s |= OptionalAttributes.IncludeAcls;
                }
            }

            return s;
        }

        /// <summary>
        /// Converts the OptionAttributes enumeration to a list of strings for the API request.
        /// The None value is never included.
        /// </summary>
        /// <param name="optAttrs">The enumeration value to convert to option attribute names.</param>
        /// <returns>List of names of option attributes.</returns>
        public static ICollection<string> ToNames(OptionalAttributes optAttrs)
        {
            List<string> s = new List<string>();
            foreach (OptionalAttributes optAttr in Enum.GetValues(typeof(OptionalAttributes)))
            {
                // HasFlag on the zero value None is always true, so None must be excluded
                // explicitly. Any member whose bits are all set is listed.
                if (optAttrs.HasFlag(optAttr) && optAttr != OptionalAttributes.None)
                {
                    s.Add(Enum.GetName(typeof(OptionalAttributes), optAttr));
                }
            }
            return s;
        }
    }
}
