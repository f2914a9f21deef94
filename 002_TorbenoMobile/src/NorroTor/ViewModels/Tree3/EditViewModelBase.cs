/*
 * View models for single fields of a Tree3 record, each wrapping a Tree3Value passed to the shared
 * base and exposing an editable Value. The section, HTML-text and number models pick their
 * starting Value from the stored value or a supplied default, and report IsEnabled as the inverse
 * of the disabled flag. The checkbox-list model turns a comma-separated list of option ids into
 * selectable items. It then listens to those items and writes the comma-joined ids of the selected
 * ones back into Value whenever any item changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;

namespace Torbeno.Mobile.NorroTor.ViewModels.Tree3
{
    /// <summary>
    /// Read-only heading field whose text also serves as its label.
    /// </summary>
    public class SectionViewModel : EditViewModelBase<string>
    {
        public bool IsEnabled { get; protected set; }
        public System.Windows.TextWrapping Wrapping
        {
            get { return _Wrapping; }
            set
            {
                _Wrapping = value;
                this.NotifyOfPropertyChange(() => Wrapping);
            }
        }

        private System.Windows.TextWrapping _Wrapping = System.Windows.TextWrapping.NoWrap;

        public SectionViewModel(Tree3Value<string> treeValue, bool disabled, string defaultValue)
            : base(treeValue)
        {
            IsEnabled = !disabled;
            // The default wins only when one is given and the stored text is null, empty or
            // whitespace. For example, stored "  " with default "Intro" gives "Intro", while
            // stored "Notes" keeps "Notes".
            Value = defaultValue != null && string.IsNullOrWhiteSpace(treeValue.Value) ? defaultValue : treeValue.Value;
            // Label takes the already resolved Value, so a defaulted section shows the default as
            // its label.
            Label = Value;
        }
    }

    public class TextHtmlViewModel : EditViewModelBase<string>
    {
        public bool IsEnabled { get; protected set; }
        public System.Windows.TextWrapping Wrapping
        {
            get { return _Wrapping; }
            set
            {
                _Wrapping = value;
                this.NotifyOfPropertyChange(() => Wrapping);
            }
        }

        private System.Windows.TextWrapping _Wrapping = System.Windows.TextWrapping.NoWrap;

        public TextHtmlViewModel(Tree3Value<string> treeValue, bool disabled, string defaultValue)
            : base(treeValue)
        {
            IsEnabled = !disabled;
            // Same rule as for sections: a non-null default replaces only a blank stored value.
            Value = defaultValue != null && string.IsNullOrWhiteSpace(treeValue.Value) ? defaultValue : treeValue.Value;
        }
    }

    /// <summary>
    /// Holds the selection as a comma-joined string of option ids in Value, kept in step with the
    /// CheckBoxListValues items.
    /// </summary>
    public class CheckBoxListEditViewModel : EditViewModelBase<string>
    {
        public bool IsEnabled { get; protected set; }

        private BindableCollection<SelectableItem> _checkBoxListValues;

        public BindableCollection<SelectableItem> CheckBoxListValues
        {
            get { return _checkBoxListValues; }
            set
            {
                _checkBoxListValues = value;
                this.NotifyOfPropertyChange(() => CheckBoxListValues);
            }
        }

        /// <summary>
        /// Returns the parsed integer, or null when the text is null or not a valid Int32.
        /// </summary>
        public static int? MaybeToInt(string s)
        {
            int result;
            if (Int32.TryParse(s, out result))
                return result;
            else return null;
        }

        /// <summary>
        /// Current merged subscription to the items' PropertyChanged events; kept so it can be
        /// disposed before subscribing again.
        /// </summary>
        private IDisposable MiscTagsSubscription;

        private void SubscribeToMiscTagChanges()
        {
            // Disposing first keeps an earlier subscription from writing Value a second time for
            // the same change.
            if (MiscTagsSubscription != null)
                MiscTagsSubscription.Dispose();

            // One event stream per item that is in the collection at this moment, merged into one.
            // Items added to the collection later are not observed unless this method runs again.
            var changes = Observable.Merge(
                CheckBoxListValues.Select(item =>
                    Observable.FromEventPattern<System.ComponentModel.PropertyChangedEventArgs>(
                        item,
                        "PropertyChanged"
                    )
                )
            );
            // Any property change on any item, not only IsSelected, rebuilds Value from every
            // selected item in collection order. With options 3, 5 and 7 and 3 and 7 ticked, Value
            // becomes "3,7".
            MiscTagsSubscription = changes.Subscribe(
                evt =>
                {
                    var t = ((SelectableItem)evt.Sender).Value;

                    var allVals = new System.Collections.Generic.List<string>();
                    allVals = CheckBoxListValues.Where(w => w.IsSelected).Select(s => s.Value).ToList();

                    Value = string.Join(",", allVals);
                }
            );
        }

        public CheckBoxListEditViewModel(Tree3Value<string> treeValue, IEnumerable<Pair> values, bool required, bool isenabled) : base(treeValue)
        {
            // Empty entries are dropped, so ",3,,7" selects options 3 and 7. A null stored value
            // selects nothing.
            var allVals = (treeValue.Value ?? string.Empty).Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            // Options come from the field's own option list, and an option is ticked only on an
            // exact string match with its id. A stored entry " 3" with a space does not select
            // option 3.
            var allSelectables = treeValue.FieldInfo.GetOptions().Select(s => new SelectableItem { IsSelected = allVals.Contains(s.Id.ToString()), Content = s.Title, Value = s.Id.ToString(), IsEnabled = isenabled });
            // Building the collection runs the lazy query once, so the items here are the
            // instances that get subscribed below.
            CheckBoxListValues = new BindableCollection<SelectableItem>(allSelectables);
            allSelectables = null;

            // Called only after CheckBoxListValues holds its final items, because the subscription
            // covers just the items present at call time.
            SubscribeToMiscTagChanges();
        }
    }

    public class NumberEditViewModel : EditViewModelBase<double?>
    {
        public bool IsEnabled { get; protected set; }
        public System.Windows.TextWrapping Wrapping
        {
            get { return _Wrapping; }
            set
            {
                _Wrapping = value;
                this.NotifyOfPropertyChange(() => Wrapping);
            }
        }

        private System.Windows.TextWrapping _Wrapping = System.Windows.TextWrapping.NoWrap;

        public NumberEditViewModel(Tree3Value<double?> treeValue, bool disabled, double? defaultValue = null)
            : base(treeValue)
        {
            IsEnabled = !disabled;
            // Only a null stored number takes the default, so a stored 0 is kept.
            Value = defaultValue != null && treeValue.Value == null ? defaultValue : treeValue.Value;
        }
    }
}
