using System;
using System.Collections.Generic;

namespace Torbeno
{
    /// <summary>
    /// Reads the parameters of a query string, given bare ("data=...&amp;x=1", also with a leading
    /// "?") or as the query of a URL ("torbeno://login?data=..."). Names and values are URL-decoded; a
    /// '+' stays a '+', so Base64 text survives. The first of repeated names counts; a name that
    /// is not there gives null.
    /// </summary>
    public class QueryStringParser
    {
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public QueryStringParser(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return;
            }

            // A '?' before the first '=' ends the address part of a URL; a later one belongs to a
            // value.
            var start = query.IndexOf('?');
            var firstEquals = query.IndexOf('=');
            if (start >= 0 && (firstEquals < 0 || start < firstEquals))
            {
                query = query.Substring(start + 1);
            }

            foreach (var pair in query.Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                var separator = pair.IndexOf('=');
                var name = Uri.UnescapeDataString(separator < 0 ? pair : pair.Substring(0, separator));
                var value = separator < 0 ? "" : Uri.UnescapeDataString(pair.Substring(separator + 1));
                if (!parameters.ContainsKey(name))
                {
                    parameters.Add(name, value);
                }
            }
        }

        public string this[string name]
        {
            get
            {
                string value;
                return parameters.TryGetValue(name, out value) ? value : null;
            }
        }
    }
}
