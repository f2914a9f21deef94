/*
 * Turns a key selector and a target value into a SnagRecord predicate: a null target matches every
 * record, otherwise the selected Tree3Value's Value must equal the target.
 */
using System;

namespace Torbeno.Mobile.ViewModels.SnagList
{
    public class FilterSelection<TKey>
    {
        Func<SnagRecord, Tree3Value<TKey>> KeySelector;
        TKey Value;

        public FilterSelection(Func<SnagRecord, Tree3Value<TKey>> keySelector, TKey value)
        {
            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }

            KeySelector = keySelector;
            Value = value;
        }

        public bool Predicate(SnagRecord sr)
        {
            if (Value == null)
            {
                return true;
            }

            return KeySelector(sr).Value.Equals(Value);
        }
    }
}
