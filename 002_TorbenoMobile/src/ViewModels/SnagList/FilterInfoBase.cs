/*
 * Abstract filter description holding option pairs, a display name, a kind defaulting to
 * "Standard" and the chosen values; subclasses turn it into concrete filters.
 */
using System.Collections.Generic;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;

namespace Torbeno.Mobile.ViewModels.SnagList
{
    public abstract class FilterInfoBase
    {
        public IList<PairBase> Pairs { get; protected set; }
        public string Name { get; protected set; }
        public string Type { get; set; } = "Standard";
        public IList<PairBase> Value { get; set; }

        public abstract List<FilterBase> GetFilter();
    }
}
