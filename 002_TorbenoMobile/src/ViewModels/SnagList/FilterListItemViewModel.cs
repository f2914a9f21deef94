/*
 * View model for one filter criterion of the snag list: it shows the field name, the selectable
 * pairs and a comma-joined summary of the choice, and writes every new selection back into the
 * wrapped FilterInfoBase. Criteria of type "Raum" open a room picker view model through the
 * navigation service, and the picker's callback stores the chosen identifier as one selected pair.
 * Other criteria open a multi-choice dialog whose click handler edits a temporary index list; the
 * OK handler turns those indices into the new selection and the cancel handler empties it.
 * GetFilter yields nothing until a selection has been assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using Cirrious.CrossCore;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.NorroTor;
using Torbeno.Mobile.Core;
using System.Windows;
using static Torbeno.Tree3Info;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;

namespace Torbeno.Mobile.ViewModels.SnagList
{
    public class FilterListItemViewModel : PropertyChangedBase
    {
        #region fields & properties
         
        private string _FieldName;
        public string FieldName
        {
            get
            {
                return _FieldName;
            }
            set
            {
                _FieldName = value;
                this.NotifyOfPropertyChange(() => FieldName);
            }
        }

        /// <summary>
        /// Mirror of the last assigned SelectedValues; it stays null until a selection is set,
        /// which GetFilter treats as no filter at all.
        /// </summary>
        public BindableCollection<PairBase> Value;

        private BindableCollection<PairBase> _Items;
        /// <summary>
        /// Alle Werteesind beim FilterValue
        /// </summary>
        public BindableCollection<PairBase> Items
        {
            get
            {
                return _Items;
            }
            set
            {
                _Items = value;
                this.NotifyOfPropertyChange(() => Items);
            }
        }

        private BindableCollection<PairBase> _SelectedValues;

        /// <summary>
        /// The setter keeps three places in sync (backing field, Value and FilterInfo.Value) and
        /// notifies only SelectedValuesString, the text the view shows.
        /// </summary>
        public BindableCollection<PairBase> SelectedValues
        {
            get
            {
                return _SelectedValues;
            }
            set
            {
                _SelectedValues = value;
                Value = value;
                FilterInfo.Value = Value;
                NotifyOfPropertyChange(() => SelectedValuesString);
            }
        }

        /// <summary>
        /// Joins the titles of the selected pairs, e.g. titles A and B give "A, B"; a null or empty
        /// selection yields the translated "all" text from Context.Tr instead.
        /// </summary>
        public string SelectedValuesString
        {
            get
            {
                if (_SelectedValues != null && _SelectedValues.Count > 0)
                {
                    return string.Join(", ", _SelectedValues.Select(v => v.Title));
                }
                
                return Context.Tr("", "Alle", "Tout");
            }
        }

        public string HintText
        {
            get
            {
                return Context.Tr("",
                    "Mit den folgenden Kriterien können Sie die Anzeige der Liste einschränken.",
                    "Vous pouvez limiter la liste en utilisant les critères suivants");
            }
        }

        /// <summary>
        /// Indices into Items that are checked in the open dialog: rebuilt by Edit, changed by the
        /// click handler and read by the OK handler.
        /// </summary>
        private List<int> SelectedTmpList = new List<int>();
        private FilterInfoBase FilterInfo;
        private IFragmentNavigationService Navigation;
        private RoomInfo RoomInfo;
        private string RoomIdentifier;
        private Action<string> SetValue;
        private RoomEditViewModel.GetPickerViewModelDelegate GetViewModel;

        private string FilterType;
        private AppContext Context;
  
        #endregion fields & properties

        #region ctor

        public FilterListItemViewModel(FilterInfoBase filter, IFragmentNavigationService navigation, RoomInfo roomInfo, RoomEditViewModel.GetPickerViewModelDelegate getViewModel,
            AppContext context)
        {
            Context = context;
            FilterInfo = filter;
            FieldName = filter.Name;
            FilterType = filter.Type;

            // Only room filters keep navigation, room info, the picker factory and the callback;
            // for other types these stay null and Edit takes the dialog branch instead.
            if (FilterType == "Raum")
            {
                Navigation = navigation;
                RoomInfo = roomInfo;
                // The starting room identifier is the first value's KeyValue as text, or "" when
                // there is no value or its key is null.
                RoomIdentifier = filter.Value == null || filter.Value.Count <= 0 ? "" : filter.Value[0].KeyValue?.ToString() ?? "";
                // Callback handed to the room picker: a blank identifier becomes the pair ("Alle",
                // null), any other identifier s becomes the pair (s, s), and assigning
                // SelectedValues pushes it into FilterInfo.
                SetValue = s =>
                {
                    RoomIdentifier = s;
                    var title = string.IsNullOrWhiteSpace(s) ? "Alle" : s;
                    var keyVal = string.IsNullOrWhiteSpace(s) ? null : s;
                    SelectedValues = new BindableCollection<PairBase>(new List<PairBase> { new PairBase(title, keyVal) });
                };
                GetViewModel = getViewModel;
            }

            Items = new BindableCollection<PairBase>(filter.Pairs);

            // Restores the stored selection by matching KeyValue against Items, so only values
            // present in Pairs survive; e.g. stored keys {1, 3} against pair keys {1, 2} select
            // only pair 1.
            if (filter.Value != null && filter.Value.Count > 0)
            {
                var keyVals = filter.Value.Select(v => v.KeyValue).ToList();
                SelectedValues = new BindableCollection<PairBase>(Items.Where(p => keyVals.Contains(p.KeyValue)));
            }   
        }

        #endregion ctor

        /// <summary>
        /// Returns an empty list while no selection was ever assigned; otherwise FilterInfo builds
        /// the filters from its Value, which the SelectedValues setter kept up to date.
        /// </summary>
        public List<FilterBase> GetFilter<TRecord>()
        {
            if (Value == null)
            {
                return new List<FilterBase>();
            }
                
            return FilterInfo.GetFilter();
        }

        private Visibility _SpinnerVisibility;
        /// <summary>
        /// Setting the spinner also sets the text to the opposite visibility: a collapsed spinner
        /// shows the text, any other value collapses it.
        /// </summary>
        public Visibility SpinnerVisibility
        {
            get { return _SpinnerVisibility; }

            set
            {
                _SpinnerVisibility = value;
                if (_SpinnerVisibility == Visibility.Collapsed)
                {
                    TextVisibility = Visibility.Visible;
                }
                else
                {
                    TextVisibility = Visibility.Collapsed;
                }
            }
        }

        private Visibility _TextVisibility;
        public Visibility TextVisibility
        {
            get { return _TextVisibility; }
            set { _TextVisibility = value; }
        }

        /// <summary>
        /// Room filters navigate to the picker only when a factory was supplied. Other filters
        /// build one checked flag per item and seed SelectedTmpList with the checked indices, so
        /// pressing OK without changes keeps the current selection; e.g. item keys [a, b, c] with b
        /// selected give flags [false, true, false] and list [1].
        /// </summary>
        public void Edit()
        {
            if (FilterType == "Raum")
            {
                if (GetViewModel != null)
                {
                    var vm = GetViewModel(Navigation, SetValue, RoomInfo, RoomIdentifier);
                    Navigation.Go(vm);
                }
            }
            else
            {
                // The dialog service is resolved from the MvvmCross container at each call.
                var dialogService = Mvx.Resolve<IDialogService>();

                List<bool> selectedIndexList = new List<bool>();
                SelectedTmpList = new List<int>();
                for (int index = 0; index < Items.Count; index++)
                {
                    if (_SelectedValues != null && _SelectedValues.Count > 0)
                    {

                        if (_SelectedValues.Select(s => s.KeyValue).Contains(Items[index].KeyValue))
                        {
                            selectedIndexList.Add(true);
                            SelectedTmpList.Add(index);
                        }
                        else
                        {
                            selectedIndexList.Add(false);
                        }
                    }
                    else
                    {
                        selectedIndexList.Add(false);
                    }
                }

                dialogService.ShowFilterDialog(Items.Select(i => i.Title).ToArray(), selectedIndexList.ToArray(), FieldName, "OK", "Löschen",
                    HandlerDialogMultiChoiceClick, HandlerDialogMultiChoiceClickOK, HandlerDialogMultiChoiceClickCancel);
            }
        }

        /// <summary>
        /// The new selection follows the order of SelectedTmpList, that is pre-checked items first
        /// and then click order; e.g. list [1, 0] yields Items[1] then Items[0].
        /// </summary>
        private void HandlerDialogMultiChoiceClickOK(object sender, Android.Content.DialogClickEventArgs e)
        {
            BindableCollection<PairBase> newSelected = new BindableCollection<PairBase>();
            for (int index = 0; index < SelectedTmpList.Count; index++)
            {
                newSelected.Add(Items[SelectedTmpList[index]]);
            }
            SelectedValues = newSelected;
        }

        /// <summary>
        /// e.Which is the item index; List&lt;int&gt;.Remove removes the first entry equal to that
        /// index, not the entry at that position.
        /// </summary>
        private void HandlerDialogMultiChoiceClick(object sender, Android.Content.DialogMultiChoiceClickEventArgs e)
        {
            if (e.IsChecked)
            {
                SelectedTmpList.Add(e.Which);
            }
            else
            {
                SelectedTmpList.Remove(e.Which);
            }
        }

        /// <summary>
        /// Assigns an empty collection rather than null, so Value becomes non-null, FilterInfo
        /// receives an empty selection and the summary falls back to the "all" text.
        /// </summary>
        private void HandlerDialogMultiChoiceClickCancel(object sender, Android.Content.DialogClickEventArgs e)
        {
            BindableCollection<PairBase> newSelected = new BindableCollection<PairBase>();
            SelectedValues = newSelected;
        }

        public ICommand EditCommand
        {
            get
            {
                // Each read of the property creates a new command wrapping Edit.
                return new MvxCommand(new Action(Edit));
            }
        }
    }
}
