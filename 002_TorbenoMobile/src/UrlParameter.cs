using System;

namespace Torbeno.Mobile
{
    /// <summary>
    /// One parameter of a request, in the query or as a form field. Two parameters with the same
    /// key and value are equal, so joining parameter lists with Union drops repeats.
    /// </summary>
    public class UrlParameter : IEquatable<UrlParameter>
    {
        public string Key { get; private set; }
        public string Value { get; private set; }

        public UrlParameter(string key, string value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// "key=value" with both escaped for a URL; a null value gives "key=".
        /// </summary>
        public string ToUrlRepresentation()
        {
            return Uri.EscapeDataString(Key) + "=" + Uri.EscapeDataString(Value ?? "");
        }

        public bool Equals(UrlParameter other)
        {
            return other != null && Key == other.Key && Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UrlParameter);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Key, Value);
        }
    }
}
