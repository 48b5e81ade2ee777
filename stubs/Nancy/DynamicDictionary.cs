// Stand-in for Nancy written for this project: the dynamic bag behind Request.Form, Request.Query and route captures.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;

namespace Nancy
{
    /// <summary>Case-insensitive bag read as <c>dict.name</c>; a missing name gives an empty value (converts to null, 0, false).</summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name]
        {
            get { return new DynamicDictionaryValue(values.TryGetValue(name, out object value) ? value : null); }
            set { values[name] = value is DynamicDictionaryValue wrapped ? wrapped.Value : (object)value; }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[binder.Name] = value;
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames() => values.Keys;
    }

    /// <summary>A value from a <see cref="DynamicDictionary"/>, with the implicit conversions 002 relies on.</summary>
    public sealed class DynamicDictionaryValue
    {
        public DynamicDictionaryValue(object value)
        {
            Value = value;
        }

        /// <summary>
        /// Only Value and the string, int and bool conversions exist here; Nancy's
        /// DynamicDictionaryValue also has HasValue and conversions to types such as long, Guid and
        /// DateTime.
        /// </summary>
        public object Value { get; }

        public static implicit operator string(DynamicDictionaryValue value)
        {
            object inner = value?.Value;
            return inner == null ? null : Convert.ToString(inner, CultureInfo.InvariantCulture);
        }

        public static implicit operator int(DynamicDictionaryValue value)
        {
            object inner = value?.Value;
            if (inner == null)
                return 0;
            if (inner is string text)
                return int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            return Convert.ToInt32(inner, CultureInfo.InvariantCulture);
        }

        public static implicit operator bool(DynamicDictionaryValue value)
        {
            object inner = value?.Value;
            if (inner == null)
                return false;
            if (inner is string text)
                return bool.Parse(text.Trim());
            return Convert.ToBoolean(inner, CultureInfo.InvariantCulture);
        }

        public static bool operator ==(DynamicDictionaryValue left, object right)
        {
            object a = left?.Value;
            object b = right is DynamicDictionaryValue wrapped ? wrapped.Value : right;
            if (a == null || b == null)
                return a == null && b == null;
            return a.Equals(b) || string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture),
                                                Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }

        public static bool operator !=(DynamicDictionaryValue left, object right) => !(left == right);

        public override bool Equals(object obj) => this == obj;

        public override int GetHashCode() => Value == null ? 0 : Value.GetHashCode();

        public override string ToString() => (string)this;
    }
}
