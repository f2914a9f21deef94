using System;
using System.Collections.Generic;
using System.Linq;

namespace Torbeno.Mobile
{
    public static class EnumerableExt
    {
        /// <summary>
        /// Strings that differ only in case count as one.
        /// </summary>
        public static ISet<string> ToSetCaseInsensitive(this IEnumerable<string> items)
        {
            return new HashSet<string>(items, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The sequence path selects from obj, or an empty one if obj or the sequence is null.
        /// </summary>
        public static IEnumerable<TResult> EmptyIfNullPath<T, TResult>(this T obj, Func<T, IEnumerable<TResult>> path)
        {
            if (obj == null)
            {
                return Enumerable.Empty<TResult>();
            }
            return path(obj) ?? Enumerable.Empty<TResult>();
        }
    }
}
