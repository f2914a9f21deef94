/*
 * A text field editor that offers autocomplete suggestions from a fixed list. Every change of
 * Value feeds CurrentTextHint. Its setter filters AutoCompleteList by case-insensitive substring
 * and stores the ordered matches in TextSuggestions, which raises its own change notification.
 */
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Torbeno.Mobile.ViewModels.Tree3
{
    public class TextAutocompleteEditViewModel : EditViewModelBase<string>
    {
        public bool IsEnabled { get; protected set; }

        TextWrapping _Wrapping = TextWrapping.NoWrap;
        public TextWrapping Wrapping
        {
            get { return _Wrapping; }
            set
            {
                _Wrapping = value;
                NotifyOfPropertyChange(() => Wrapping);
            }
        }

        /// <summary>
        /// Source of all suggestions; the constructor replaces this initial empty collection with a
        /// copy of acValues.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<String> AutoCompleteList = new System.Collections.ObjectModel.ObservableCollection<string>();

        public List<string> TextSuggestions
        {
            get {
                // Never returns null: a null backing list is replaced by a new empty one on read.
                if (_items == null) { _items = new List<string>(); }
                return _items;
            }
            set {
                _items = value;
                NotifyOfPropertyChange(() => TextSuggestions);
            }
        }

        List<string> _items = new List<string>();
        private string _SelectedObject;
        public string SelectedObject {
            get
            {
                return _SelectedObject;
            }
            private set{ }

        }
        string _currentTextHint = null;
        public string CurrentTextHint {
            get { return this._currentTextHint; }
            set
            {
                // Line breaks are removed from the hint first; a null or empty result clears both
                // the hint and the suggestions.
                string n = "";
                if (value != null) { n = value.Replace("\n", ""); }
                if(String.IsNullOrEmpty(n))
                {
                    this._currentTextHint = null;
                    this.SetSuggestionsEmpty();
                    return;
                }


                this._currentTextHint = n;
                // A hint made only of spaces is kept but yields no suggestions.
                if (this._currentTextHint.Trim().Length < 1)
                {
                    this.SetSuggestionsEmpty();
                    return;
                    }
                //Alle beinhalten
                IEnumerable<string> list = this.AutoCompleteList.Where(i => (i ?? "").Replace("\n", "").ToUpper().Contains(this._currentTextHint.ToUpper()));

                if (list.Count() > 0)
                {
                    // Matches are ordered in three alphabetically sorted groups: those starting
                    // with the whole hint, then those starting with its first character, then the
                    // rest. For example, hint ab over Cab, Abc, Aab and Slab gives Abc, Aab, Cab,
                    // Slab.
                    List<string> liststart = list.ToList();
                    //Alle starten mit dem ersten Wort
                    var qliststart = liststart.Where(i => (i ?? "").Replace("\n", "").ToUpper().StartsWith(this._currentTextHint.ToUpper()));
                    var llliststart = qliststart.OrderBy(o => o).ToList();
                    List<string> notstarting = liststart.ToList();
                    notstarting.RemoveAll(i => (i ?? "").Replace("\n", "").ToUpper().StartsWith(this._currentTextHint.ToUpper()));
                    List<string> restarting1 = notstarting.Where(i => (i ?? "").Replace("\n", "").ToUpper().StartsWith(this._currentTextHint.First() + "", StringComparison.OrdinalIgnoreCase)).ToList().OrderBy(o2 => o2).ToList();
                    notstarting.RemoveAll(i => (i ?? "").Replace("\n", "").ToUpper().StartsWith(this._currentTextHint.First() + "", StringComparison.OrdinalIgnoreCase));

                    var restarting2 = notstarting.OrderBy(o3 => o3).ToList();

                    llliststart.AddRange(restarting1);
                    llliststart.AddRange(restarting2);
                    this.TextSuggestions = new List<string>(llliststart);
                }
                else
                {
                    this.SetSuggestionsEmpty();
                }
            }
        }

        void SetSuggestionsEmpty()
        {
            this.TextSuggestions = new List<string>();
        }

        /// <summary>
        /// The default text replaces the stored value only when a default is given and the stored
        /// text is null, empty or whitespace.
        /// </summary>
        public TextAutocompleteEditViewModel(Tree3Value<string> treeValue, bool disabled, String defaultValue,
            List<String> acValues)
            : base(treeValue)
        {
            AutoCompleteList = new System.Collections.ObjectModel.ObservableCollection<String>(acValues);
            IsEnabled = !disabled;
            Value = defaultValue != null && String.IsNullOrWhiteSpace(treeValue.Value) ? defaultValue : treeValue.Value;
            // The handler is attached after the initial Value is set, so the constructor builds no
            // suggestions; only later Value changes do.
            PropertyChanged += TextAutocompleteEditViewModel_PropertyChanged;
        }

        private void TextAutocompleteEditViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each Value change becomes the new hint, which recomputes suggestions, and
            // CurrentTextHint is announced so bound views read it again.
            if (e.PropertyName == "Value")
            {
                CurrentTextHint = Value;
                NotifyOfPropertyChange(() => CurrentTextHint);
            }
        }
    }
}
