/*
 * Decides whether a record passes a set of filters. Each FilterBase judges one item, and the
 * static helpers supply per-type matching rules. Filter2 binds a fixed value to a record
 * predicate, and Filters keeps an item only when every filter includes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;

namespace Torbeno.Mobile.ViewModels.SnagList
{
    public abstract class FilterBase
    {
        public abstract bool Include(object item);

        /// <summary>
        /// A missing value never matches, even when the filter value is null too.
        /// </summary>
        public static bool DefaultFilterInt(int? filterValue, int? ni)
        {
            if (ni == null) { return false; }
            return ni == filterValue;
        }

        /// <summary>
        /// Matches when ndt lies in the month starting at filterValue: with filterValue on the 1st
        /// of a month, a date on the 20th of that month passes. A date in the next month fails
        /// because filterValue plus one month is not later than it, and a null date passes only a
        /// null filter.
        /// </summary>
        public static bool DefaultFilterDateTime(DateTime? filterValue, DateTime? ndt)
        {
            if(ndt == null) {
                return filterValue == null;
            }
            var filterMonth = ndt.Value;
            var dt = filterMonth;
            if (filterValue != null && dt >= filterValue) { 
                dt = filterValue.Value;
                return dt.AddMonths(1) > filterMonth;
            }
            return false;
        }

        public static bool DefaultFilterString(string filterValue, string s)
        {
            if (s == null) { return false; }
            return s == filterValue;
        }
        public static bool DefaultFilterBoolean(bool? filterValue, bool? nb)
        {
            if (nb == null) { return false; }
            return filterValue == nb;
        }

        /// <summary>
        /// Both strings are comma-separated lists, and the result is true when any entry of s
        /// occurs in filterValue, so "a,b" against "b,c" matches. Empty entries are dropped, and a
        /// null filterValue throws.
        /// </summary>
        public static bool DefaultFilterStringArray(string filterValue, string s)
        {
            if (s == null) { return false; }
            var filterStringArray = filterValue.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            var strings = s.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            var foundit = false;
            foreach (var str in strings) {
                if (filterStringArray.Contains(str)) {
                    foundit = true;
                    break;
                }
            }
            return foundit;
        }
    }

    public class FilterSiteDiary<T> : Filter2<DiaryRecord, T>
    {
        public FilterSiteDiary(T value, Func<DiaryRecord, T, bool> include)
            : base(value, include)
        {
        }
    }

    public class Filter2<TRecord, T> : FilterBase
    {
        protected readonly Func<TRecord, T, bool> IncludeFunc;
        protected readonly T Value;

        protected List<Pair> ValuePairs { get; set; }

        public Filter2(T value, Func<TRecord, T, bool> include)
        {
            Value = value;
            IncludeFunc = include;
        }

        /// <summary>
        /// Casts the item to TRecord, so an item of another type throws InvalidCastException.
        /// </summary>
        public override bool Include(object item)
        {
            return IncludeFunc((TRecord)item, Value);
        }
    }

    public class Filters
    {
        private List<FilterBase> Items;

        public Filters(IEnumerable<FilterBase> filters)
        {
            Items = new List<FilterBase>(filters);
        }

        /// <summary>
        /// True only when no filter rejects the item; an empty filter list accepts everything.
        /// </summary>
        public bool Include(object item)
        {
            return !Items.Any(filter => !filter.Include(item));
        }
    }
}
