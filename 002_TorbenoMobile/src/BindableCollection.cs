/*
 * An observable collection whose AddRange calls Add per item, so observers get one change
 * notification for each item rather than a single batch.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Torbeno.Mobile
{
    public class BindableCollection<T> : ObservableCollection<T>
    {
        public BindableCollection() : base() { }
        public BindableCollection(IEnumerable<T> collection) : base(collection) { }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }
    }
}
