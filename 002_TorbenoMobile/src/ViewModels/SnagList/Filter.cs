/*
 * Specialises the two-parameter filter base to SnagRecord, passing the value and inclusion
 * predicate straight through.
 */
using System;

using Torbeno.Mobile.Core;

namespace Torbeno.Mobile.ViewModels.SnagList
{
    public class Filter<T> : Filter2<SnagRecord, T>
    {
        public Filter(T value, Func<SnagRecord, T, bool> include)
            : base(value, include) { }
    }
}
