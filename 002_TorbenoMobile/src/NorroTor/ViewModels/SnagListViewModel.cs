/*
 * Drives the snag list screen. It loads the current snag records from the snag manager, applies
 * optional filter groups, wraps each record in a list-item view model, sorts the items and exposes
 * a subset that matches the search text. Initialize is the central reload path, reached from
 * OnActivate, filter changes, sync completion, resets and deletions; each run replaces Snags, and
 * its setter recomputes SnagsSearchBase. Setting TreeInfo or RoomInfo rebuilds the app-bar buttons
 * and menu, because the entries shown depend on both. New, duplicated and pinpointed snags all go
 * through OpenNewSnag, which inserts the item at the top and opens an edit view model; record
 * edits reach SaveAsync through each record's ModifiedAsync event.
 */
using Android.App;
using Android.Content;
using Android.Provider;
using AngleSharp.Common;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.CrossCore.IoC;
using Cirrious.MvvmCross.Plugins.PictureChooser;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.SyncJobs;
using Torbeno.Mobile.ViewModels;
using Torbeno.Mobile.ViewModels.SnagList;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    /// <summary>
    /// Mängel-Übersichtsseite
    /// </summary>
    public class SnagListViewModel : FrameViewModelBase
    {
        /// <summary>
        /// Runs BuildMenu while TreeInfo and RoomInfo are still null. At that point no buttons are
        /// added and the menu holds only the switch-view, filter and sort entries; the revert entry
        /// and the add and scan buttons appear once a reload sets those properties.
        /// </summary>
        public SnagListViewModel(AppContext context, IComposedNavigationService composedNavigation, IFragmentNavigationService fragmentNavigation, 
            RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel, 
            TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel, 
            SyncViewModel sync, HomePageInfo hpi, bool feedbackEnabled, Func<string, Task<List<RenderingInfoExt>>> getMarks) :base(context, fragmentNavigation)
        {
            this.getMarks = getMarks;
            this.ComposedNavigation = composedNavigation;
            this.GetPickerViewModel = getPickerViewModel;
            this.GetMemberPickerViewModel = getMemberPickerViewModel;
            this.HPI = hpi;
            this.IsEnabledSnagFeedback = feedbackEnabled;
            // Captured once here, but OnDisruptiveDataChange reads the manager again from the data
            // source, so this field can point to a different instance later.
            this.snagManager = context.DataSource.Snags.Manager;

            // The handler refreshes thumbnails when ViewName changes, because the preview size
            // depends on the view (40 for "Default", 100 otherwise).
            this.PropertyChanged += SnagListViewModel_PropertyChanged;

            this.BuildMenu();

            // Every completed sync goes through OnDisruptiveDataChange, which discards the current
            // filters and reloads the list.
            sync.SyncExecuted += this.OnSyncExecuted;

            // Only a non-empty stored name replaces the initial "Default". Setting ViewName raises
            // the change handler, but Snags is still null here, so SetThumbUrisAsync returns at
            // once.
            if (Context.State.SnagsSiteViewName != null && Context.State.SnagsSiteViewName != "")
            {
                var name = Context.State.SnagsSiteViewName;
                ViewName = name;
            }
            
            Title = context.Tr("Defects", "Mängel", "Défauts");
            // This lowercase property holds a localized label only; the actual query text lives in
            // SearchText.
            searchText = context.Tr("Search", "Suche", "Recherche");
        }

        private Visibility _HintTextVisibility;
        /// <summary>
        /// Subset of Snags whose fields match SearchText; it is only rebuilt from Snags by
        /// ValueSearch_Changed.
        /// </summary>
        private BindableCollection<SnagListItemViewModel> _SnagsSearchBase;
        /// <summary>
        /// Full list after filtering and sorting; it is replaced as a whole on reloads, sort
        /// changes and view switches.
        /// </summary>
        private BindableCollection<SnagListItemViewModel> _Snags;
        private BindableCollection<string> _SortItems;
        private string _SelectedSortValue;
        /// <summary>
        /// Holds the list's scroll position; the setter raises no change notification.
        /// </summary>
        private int _lvScrollIndex;
        private RoomInfo _roomInfo;
        /// <summary>
        /// Valid names are the six mapped in the view-switch dialog; any other value is treated
        /// like "Default" there.
        /// </summary>
        private string _ViewName = "Default";

        public string searchText { get; private set; }

        /// <value>
        /// The _room information.
        /// </value>
        private RoomInfo RoomInfo
        {
            get { return _roomInfo; }
            set
            {
                // The menu is rebuilt because the room QR scan button is only added while RoomInfo
                // is non-null. This also happens when the same instance is assigned again.
                _roomInfo = value;
                this.BuildMenu();
                gcn.Refresh();
            }
        }

        private Tree3Info treeInfo;
        private SnagManager snagManager;
        private IComposedNavigationService ComposedNavigation;

        private RoomEditViewModel.GetPickerViewModelDelegate GetPickerViewModel;
        private TreeMemberEditViewModel.GetPickerViewModelDelegate GetMemberPickerViewModel;
        /// <summary>
        /// Passed unchanged to every list item and edit view model created here.
        /// </summary>
        private readonly Func<string, System.Threading.Tasks.Task<List<RenderingInfoExt>>> getMarks;

        private Tree3Info TreeInfo
        {
            get { return treeInfo; }
            set
            {
                // The menu is rebuilt because both the add button and the revert entry require
                // TreeInfo.UserCanAddItems. A reload sets TreeInfo and then RoomInfo, so the menu
                // is rebuilt twice per reload.
                treeInfo = value; 
                this.BuildMenu();
                gcn.Refresh(); 
            }
        }

        /// <value>
        /// The name of the view.
        /// </value>
        public string ViewName
        {
            get { return _ViewName;  }
            // Notifies even when the value is unchanged, so assigning the same name still triggers
            // a thumbnail refresh through the PropertyChanged handler.
            set { _ViewName = value;  this.NotifyOfPropertyChange(() => ViewName); }
        }


        /// <value>
        /// The hint text visibility.
        /// </value>
        public Visibility HintTextVisibility
        {
            get { return _HintTextVisibility; }
            set { _HintTextVisibility = value; this.NotifyOfPropertyChange(() => HintTextVisibility); }
        }

        /// <value>
        /// The snags search base.
        /// </value>
        public BindableCollection<SnagListItemViewModel> SnagsSearchBase
        {
            get { return _SnagsSearchBase; }
            // Notifies only when a different collection instance is assigned.
            set { if (_SnagsSearchBase != value) { _SnagsSearchBase = value; NotifyOfPropertyChange(() => SnagsSearchBase); } }
        }

        /// <value>
        /// The snags.
        /// </value>
        public BindableCollection<SnagListItemViewModel> Snags
        {
            get { return _Snags; }
            // Assigning a new collection recomputes the search subset at once. Inserting into the
            // existing collection does not pass through this setter and leaves SnagsSearchBase as
            // it was.
            set { if (_Snags != value) { _Snags = value; NotifyOfPropertyChange(() => Snags); ValueSearch_Changed(); } }
        }

        public BindableCollection<string> SortItems
        {
            get { return _SortItems; }
            set { _SortItems = value; this.NotifyOfPropertyChange(() => SortItems); }
        }

        public string SelectedSortValue
        {
            get { return _SelectedSortValue; }
            set { _SelectedSortValue = value; this.NotifyOfPropertyChange(() => SelectedSortValue); }
        }

        public int LVScrollIndex
        {
            get { return _lvScrollIndex; }
            set { _lvScrollIndex = value; }
        }

        public string SearchText
        {
            get { return _searchText; }
            // Only notifies. The list is filtered again only when ValueSearch_Changed runs, for
            // example through DoSearchCommand or ClearSearchCommand.
            set { _searchText = value; NotifyOfPropertyChange(() => SearchText); }
        }
        
        /// <summary>
        /// Starts empty. IndexOf("") returns 0, so an empty query matches every item with at least
        /// one readable field among those checked.
        /// </summary>
        private string _searchText = "";

        /// <summary>
        /// An item matches when any listed field is readable (access other than noAccess) and its
        /// display text contains SearchText, ignoring case. Null values count as "". Choice fields
        /// are compared by the option text from GetOptionByIdAsStrign, not by the numeric id, and
        /// the deadline is compared as dd.MM.yyyy text. Example: SearchText "abc" matches an item
        /// whose Remarks is "xABCy". When Snags is null, SnagsSearchBase keeps its previous value.
        /// </summary>
        private void ValueSearch_Changed()
        {
            if (Snags != null)
            {
                // CostsCats, Gewerk and CreatorMemberId are only checked when the record has
                // fields "Char021", "Char140" and "Int002" respectively. The three feedback fields
                // only count when feedback is enabled and the record is not local-only, and
                // FeedbackHtmlContent passes through clearHtml before it is compared.
                SnagsSearchBase = new BindableCollection<SnagListItemViewModel>
                             (
                                 from s in Snags
                                 where  (s.Snag.Name.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.Name.Value != null ? s.Snag.Name.Value : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.NameShort.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.NameShort.Value != null ? s.Snag.NameShort.Value : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.HintLocation.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.HintLocation.Value != null ? s.Snag.HintLocation.Value : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.Remarks.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.Remarks.Value != null ? s.Snag.Remarks.Value : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.RoomId.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.RoomId.Value != null ? s.Snag.RoomId.Value : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.Status.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.Status.Value != null ? s.Snag.Status.FieldInfo.GetOptionByIdAsStrign((int)s.Snag.Status.Value) : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.FieldExists("Char021") && s.Snag.CostsCats.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.CostsCats.Value != null ? s.Snag.CostsCats.FieldInfo.GetOptionByIdAsStrign((int)s.Snag.CostsCats.Value) : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.FieldExists("Char140") && s.Snag.Gewerk.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.Gewerk.Value != null ? s.Snag.Gewerk.FieldInfo.GetOptionByIdAsStrign((int)s.Snag.Gewerk.Value) : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.Type.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.Type.Value != null ? s.Snag.Type.FieldInfo.GetOptionByIdAsStrign((int)s.Snag.Type.Value) : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.LiableMemberId.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.LiableMemberId.Value != null ? s.Snag.LiableMemberId.FieldInfo.GetOptionByIdAsStrign((int)s.Snag.LiableMemberId.Value) : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.FieldExists("Int002") && s.Snag.CreatorMemberId.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.CreatorMemberId.Value != null ? s.Snag.CreatorMemberId.FieldInfo.GetOptionByIdAsStrign((int)s.Snag.CreatorMemberId.Value) : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.InitialDeadline.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.InitialDeadline.Value != null ? ((DateTime)(s.Snag.InitialDeadline.Value)).ToString("dd.MM.yyyy") : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (s.Snag.InternalId.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.InternalId.Value != null ? s.Snag.InternalId.Value : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (IsEnabledSnagFeedback && !s.Snag.IsLocalOnly && s.Snag.FeedbackComment.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.FeedbackComment.Value != null ? s.Snag.FeedbackComment.Value : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (IsEnabledSnagFeedback && !s.Snag.IsLocalOnly && s.Snag.FeedbackHtmlContent.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.FeedbackHtmlContent.Value != null ? s.Snag.FeedbackHtmlContent.Value : "").clearHtml().IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        (IsEnabledSnagFeedback && !s.Snag.IsLocalOnly && s.Snag.FeedbackTyp.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess && (s.Snag.FeedbackTyp.Value != null ? s.Snag.FeedbackTyp.FieldInfo.GetOptionByIdAsStrign((int)s.Snag.FeedbackTyp.Value) : "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0)
                                 select s
                             );
            }
        }

        private async Task<bool> GetIsEnabledSnagFeedback()
        {
            return await Context.DataSource.IsSnagFeedbackEnabledAsync();
        }

        /// <summary>
        /// Taken by SetThumbUrisAsync while it copies the item list on its background task.
        /// </summary>
        private readonly object Lock = new object();

        /// <summary>
        /// Recreates both collections from scratch on each call, with new click handlers. Example:
        /// TreeInfo with UserCanAddItems and a non-null RoomInfo give two buttons (add, scan) and
        /// four menu entries; a null TreeInfo gives no add button and three entries.
        /// </summary>
        private void BuildMenu()
        {
            string addIcon = "Content/Icons/addSnag.png";
            ApplicationBarIconButton addButton = new ApplicationBarIconButton() { IconUri = new Uri(addIcon, UriKind.Relative), Text = context.Catalog.GetString("Neuer Eintrag...") };
            addButton.Click += addButton_Click;

            this.ButtonsInternal = new BindableCollection<ApplicationBarIconButton>();
            if (this.TreeInfo != null && this.TreeInfo.UserCanAddItems)
            {
                this.ButtonsInternal.Add(addButton);
            }

            if (this.RoomInfo != null)
            {
                ApplicationBarIconButton scanButton = new ApplicationBarIconButton() { IconUri = new Uri("Content/Icons/ic_action_qrscan.png", UriKind.Relative), Text = context.Tr("Room QR-Code Scan", "Raum QR-Code Scan", "") };
                scanButton.Click += scanButton_Click;
                this.ButtonsInternal.Add(scanButton);
            }

            var menuItems = new BindableCollection<ApplicationBarMenuItem>();

            ApplicationBarMenuItem menuItemView = new ApplicationBarMenuItem(context.Tr("Switch view", "Schalte Ansicht um", "Commuter perspective"));
            menuItemView.Click += menuItem_Click;
            menuItems.Add(menuItemView);

            ApplicationBarMenuItem menuItemFilter = new ApplicationBarMenuItem(context.Tr("Filter...", "Filter...", "Filtrer..."));
            menuItemFilter.Click += menuItemFilter_Click;
            menuItems.Add(menuItemFilter);

            ApplicationBarMenuItem menuItemSort = new ApplicationBarMenuItem(context.Tr("Order by...", "Sortieren...", "Trier par..."));
            menuItemSort.Click += menuItemSort_Click;
            menuItems.Add(menuItemSort);

            ApplicationBarMenuItem menuItemReset = new ApplicationBarMenuItem(context.Tr("Revert all changes...", "Alle Änderungen verwerfen...", "Abandonner toutes les modifications..."));
            menuItemReset.Click += menuItemReset_Click;
            // The revert entry is shown under the same condition as the add button.
            if (this.TreeInfo != null && this.TreeInfo.UserCanAddItems)
            {
                menuItems.Add(menuItemReset);
            }

            this.ItemsInternal = menuItems;
        }

        /// <summary>
        /// Bridges the sync event to the async reload; the event handler itself cannot return a
        /// Task.
        /// </summary>
        private async void OnSyncExecuted(object arg1, System.EventArgs arg2)
        {
            await this.OnDisruptiveDataChange(arg1, arg2);
        }

        /// <summary>
        /// Only an OK answer resets all changes through the manager and then reloads; the reload
        /// also clears the active filters.
        /// </summary>
        private async void menuItemReset_Click(object sender, System.EventArgs e)
        {
            if ((await System.Windows.MessageBox.ShowAsync(
                        this.context.Tr("All changes will be reverted. Please confirm with OK", 
                                        "Alle Änderungen werden verworfen. Bitte bestätigen Sie mit OK", 
                                        "Toutes les modifications sont abandonnées. Veuillez confirmer avec OK."),
                        "", "OK", this.context.Tr("Cancel", "Abbrechen", "Annuler"), false)) == MessageBoxResult.OK)
            {
                await this.snagManager.ResetAsync();
                await OnDisruptiveDataChange(sender, e);
            }
        }

        /// <summary>
        /// Does the activate.
        /// </summary>
        /// <param name="activate">if set to <c>true</c> [activate].</param>
        public void DoActivate(bool activate)
        {
            if (activate)
            {
                OnActivate();
            }
            else
            {
                this.ApplyRowColors();
            }
        }

        /// <summary>
        /// Runs when a list already exists. An empty list shows a message that filters may be too
        /// strict or nothing has been synced yet; otherwise the search subset is refreshed. A null
        /// Snags reaches the else branch, and ValueSearch_Changed then does nothing.
        /// </summary>
        private async void CheckSnags()
        {
            if (Snags != null && Snags.Count == 0)
            {
                await System.Windows.MessageBox.ShowAsync(
                   "Es werden keine Mängel angezeigt. Entweder sind die Filtereinstellungen zu restriktiv oder es wurden noch keine Mängel erstellt und synchronisiert.",
                   "Filtereinstellungen", "OK", "", false);
            }
            else
            {
                this.ValueSearch_Changed();
            }
        }

        private SnagListItemViewModel _SelectedItem;

        /// <summary>
        /// The setter raises no notification. Creation and duplication set it to the first item,
        /// and ApplyRowColors reads it.
        /// </summary>
        public SnagListItemViewModel SelectedItem
        {
            get
            {
                return _SelectedItem;
            }
            set
            {
                _SelectedItem = value;
            }
        }

        /// <summary>
        /// Compares underlying SnagRecord references rather than item view models. The selected row
        /// gets "#444444", and every other row, or all rows when nothing is selected, gets
        /// "#181C20".
        /// </summary>
        private void ApplyRowColors()
        {
            if (Snags != null)
            {
                foreach (var snag in Snags)
                {
                    if (this.SelectedItem != null && snag.Snag == this.SelectedItem.Snag)
                    {
                        snag.RowColor = "#444444";
                    }
                    else
                    {
                        snag.RowColor = "#181C20";
                    }
                }
            }
        }

        /// <summary>
        /// Reads the manager again from the data source and calls Reset on it before the reload, so
        /// GetCurrentSnags runs against the reset manager. Filters is cleared and Initialize gets
        /// null, so the reload is unfiltered.
        /// </summary>
        private async Task OnDisruptiveDataChange(object arg1, System.EventArgs arg2)
        {
            this.snagManager = this.Context.DataSource.Snags.Manager;
            this.snagManager.Reset();
            this.Filters = null;
            await this.Initialize(null);
        }

        /// <value>
        /// The filters.
        /// </value>
        private IList<FilterInfoBase> Filters { get; set; }

        /// <summary>
        /// Compiled filter groups last applied by InitializeList; the sort handler reuses them so
        /// that changing the order keeps the current filtering.
        /// </summary>
        private List<List<FilterBase>> filtersActual { get; set; }

        /// <summary>
        /// Handles the Click event of the menuItemFilter control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        private async void menuItemFilter_Click(object sender, System.EventArgs e)
        {
            try
            {
                this.IsWaiting = true;
                var records = (await this.snagManager.GetCurrentSnags()).ToList();
                FilterListViewModel vm = new FilterListViewModel(
                    this.Context,
                    this.TreeInfo,
                    records,
                    this.Filters,
                    this.FiltersChangedAsync,
                    this.gcn,
                    this.RoomInfo,
                    this.GetPickerViewModel,
                    await Context.DataSource.IsSnagFeedbackEnabledAsync());
                this.gcn.Go(vm);
            }
            finally
            {
                this.IsWaiting = false;
            }
        }

        /// <summary>
        /// Handles the Click event of the scanButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        private async void scanButton_Click(object sender, System.EventArgs e)
        {
            try
            {
                this.IsWaiting = true;
                var records = (await this.snagManager.GetCurrentSnags()).ToList();
                var isFbEnabled = await Context.DataSource.IsSnagFeedbackEnabledAsync();
                // The callback captures records and isFbEnabled from this click, so a later pick
                // works on the snapshot taken when the button was pressed. With no records it does
                // nothing.
                SetRoomfilterValue = s =>
                {
                    SnagRecord r = records.FirstOrDefault();
                    if (r != null)
                    {
                        FilterListViewModel vm = new FilterListViewModel(
                            this.Context,
                            this.TreeInfo,
                            records,
                            this.Filters,
                            this.FiltersChangedAsync,
                            this.gcn,
                            this.RoomInfo,
                            this.GetPickerViewModel, isFbEnabled);

                        var filters = this.Filters;
                        // Without active filters, default filter definitions are built from the
                        // first record and the full list; otherwise the current filters are edited
                        // in place.
                        if (filters == null || filters.Count < 1)
                        {
                            filters = vm.GetFilters(r, records);
                            FilterInfoBase rf = filters.Where(fi => fi.Type == "Raum").FirstOrDefault();

                            if (rf != null)
                            {
                                // A blank room string selects "Alle" with a null value; any other
                                // string is used for both text and value. Example: "" gives
                                // PairBase("Alle", null), and "R1.02" gives PairBase("R1.02",
                                // "R1.02").
                                var raumNS = string.IsNullOrWhiteSpace(s) ? "Alle" : s;
                                var raumVS = string.IsNullOrWhiteSpace(s) ? null : s;
                                rf.Value = new BindableCollection<PairBase>(new List<PairBase>() { new PairBase(raumNS, raumVS) });
                                // The returned Task is not awaited, so the reload runs on its own
                                // after the callback returns. Nothing changes if no filter has
                                // Type "Raum".
                                this.FiltersChangedAsync(filters);
                            }
                        }
                        else
                        {
                            // Same room update as above, applied to the filters already active.
                            FilterInfoBase rf = filters.Where(fi => fi.Type == "Raum").FirstOrDefault();

                            if (rf != null)
                            {
                                var raumNS = string.IsNullOrWhiteSpace(s) ? "Alle" : s;
                                var raumVS = string.IsNullOrWhiteSpace(s) ? null : s;
                                rf.Value = new BindableCollection<PairBase>(new List<PairBase>() { new PairBase(raumNS, raumVS) });
                                this.FiltersChangedAsync(filters);
                            }
                        }
                    }
                };
                this.context.State.AutostartRoomQRCodeScanForFilter = true;
                var rVM = GetPickerViewModel(this.gcn, SetRoomfilterValue, this.RoomInfo, "");
                this.gcn.Go(rVM);
            }
            finally
            {
                IsWaiting = false;
            }
        }

        /// <summary>
        /// Handles the Click event of the menuItemSort control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        private async void menuItemSort_Click(object sender, System.EventArgs e)
        {
            Torbeno.Mobile.Core.IDialogService dserv = Cirrious.CrossCore.Mvx.Resolve<Torbeno.Mobile.Core.IDialogService>();

            //Build the list of options to sort
            int i = 0;
            int index = 0;
            foreach (var sortValue in Enum.GetNames(typeof(sortItems)))
            {
                if(this.SelectedSortValue == sortValue)
                {
                    index = i;
                    break;
                }
                i++;
            }

            List<string> sortItem = new List<string>();
            // Labels keep the order of SortItems, so the chosen position indexes SortItems
            // directly in the OK handler.
            foreach (var sortValue in this.SortItems)
            {
                if (sortValue.Equals("Mängelnummer", StringComparison.OrdinalIgnoreCase))
                {
                    sortItem.Add(context.Tr("", "Mängelnummer", "No de défaut"));
                }
                else if (sortValue.Equals("Raumnummer", StringComparison.OrdinalIgnoreCase))
                {
                    sortItem.Add(context.Tr("", "Raumnummer", "No de local"));
                }
                else if (sortValue.Equals("Firma", StringComparison.OrdinalIgnoreCase))
                {
                    sortItem.Add(context.Tr("", "Firma", "Entreprise"));
                }
                else
                {
                    // Values other than the three known names are shown unchanged.
                    sortItem.Add(sortValue);
                }
            }

            dserv.ShowSortDialog(
                sortItem.ToArray(),
                index,
                context.Tr("Order by", "Sortieren nach", "Trier par"),
                "OK",
                HandlerDialogSingleChoiceClickOK
            );
        }

        /// <summary>
        /// e.Which is the position in SortItems. The handler fetches TreeInfo and the records again
        /// and rebuilds with filtersActual, so the filtering stays the same and only the order
        /// changes. A null TreeInfo shows the hint text instead.
        /// </summary>
        private async void HandlerDialogSingleChoiceClickOK(object sender, DialogClickEventArgs e)
        {
            SelectedSortValue = SortItems[e.Which];
            ((Dialog)sender).Dismiss();

            ZaltenexDataSource ds = this.Context.DataSource;
            SnagsDataSource snags = ds.Snags;

            this.HintTextVisibility = Visibility.Collapsed;
            this.IsWaiting = true;

            this.TreeInfo = await snags.GetTreeInfo();
            try
            {
                var records = (await snagManager.GetCurrentSnags()).ToList();

                foreach (var r in records)
                {
                    // Removing before adding leaves each record with exactly one SaveAsync
                    // subscription, even when a reload meets the same instance again.
                    r.ModifiedAsync -= this.SaveAsync;
                    r.ModifiedAsync += this.SaveAsync;
                }

                if (this.TreeInfo != null)
                {
                    await InitializeList(ds, snags, records, this.filtersActual, this.SelectedSortValue);
                }
                else
                {
                    this.HintTextVisibility = Visibility.Visible;
                }
            }
            finally
            {
                this.IsWaiting = false;
            }
        }

        /// <summary>
        /// Compiles each definition with GetFilter and drops null or empty groups before reloading.
        /// Example: three definitions where one yields an empty list pass two groups. A null
        /// argument makes safeFilters null, so the reload is unfiltered.
        /// </summary>
        private Task FiltersChangedAsync(IList<FilterInfoBase> newFilters)
        {
            this.Filters = newFilters;
            var safeFilters = this.Filters?.Select(fi =>
            {
                return fi.GetFilter();
            }).Where(f => {
                return f != null && f.Count > 0;
            }).ToList();

            return this.Initialize(safeFilters);
        }

        /// <summary>
        /// Handles the Click event of the menuItem control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        private async void menuItem_Click(object sender, System.EventArgs e)
        {
            Torbeno.Mobile.Core.IDialogService dserv = Cirrious.CrossCore.Mvx.Resolve<Torbeno.Mobile.Core.IDialogService>();

            //Build the list of options to sort
            int i = 0;
            int index = 0;
            foreach (var sortValue in Enum.GetNames(typeof(sortItems)))
            {
                if (this.SelectedSortValue == sortValue)
                {
                    index = i;
                    break;
                }
                i++;
            }

            // Positions must match the mapping in HandlerDialogSingleChoiceClickOK_View: Default
            // 0, Large 1, ExtraLarge 2, NoPic 3, ExtraLargeNoPic 4, FeedBack 5.
            switch (this.ViewName)
            {
                case "Default": index = 0; break;
                case "Large": index = 1; break;
                case "ExtraLarge": index = 2; break;
                case "NoPic": index = 3; break;
                case "ExtraLargeNoPic": index = 4; break;
                case "FeedBack": index = 5; break;
                default: index = 0; break;
            }

            var strSmall = this.context.Tr("Small", "Klein", "Petit");
            var strMedium = this.context.Tr("Medium", "Mittelgroß", "Taille moyenne");
            var strBig = this.context.Tr("Big", "Groß", "Grand");
            var strSmallWP = this.context.Tr("Small without photos", "Klein ohne Bilder", "Petit sans photos");
            var strBigWP = this.context.Tr("Big without photos", "Groß ohne Bilder", "Grand sans photos");
            var strFeedBack = this.context.Tr("Feedback", "Rückmeldung", "Feed-back");

            bool isFbEnabled = false;
            // The feedback view is offered only when at least one snag exists, the first has field
            // "Char027" with readable FeedbackTyp, and the data source reports feedback as
            // enabled.
            if (this.Snags?.Count > 0 && this.Snags[0].Snag.FieldExists("Char027") && this.Snags[0].Snag.FeedbackTyp?.FieldInfo?.Access != Tree3Info.Field.AccEnum.noAccess)
            {
                isFbEnabled = await Context.DataSource.IsSnagFeedbackEnabledAsync();
            }

            dserv.ShowSortDialog(
                isFbEnabled ? new string[] { strSmall, strMedium, strBig, strSmallWP, strBigWP, strFeedBack } : new string[] { strSmall, strMedium, strBig, strSmallWP, strBigWP },
                index,
                context.Tr("Switch view", "Ansicht umschalten", "Commuter perspective"),
                "OK",
                HandlerDialogSingleChoiceClickOK_View
            );
        }

        /// <summary>
        /// Maps the position back to a view name and falls back to "Default". Items are copied into
        /// a new collection with the new SiteViewName, so the Snags setter sees a new reference and
        /// rebuilds the search subset. The name is persisted before ViewName is set, and setting
        /// ViewName last triggers the thumbnail refresh for the new items.
        /// </summary>
        private async void HandlerDialogSingleChoiceClickOK_View(object sender, DialogClickEventArgs e)
        {
            ((Dialog)sender).Dismiss();

            String VName;
            switch (e.Which)
            {
                case 0: VName = "Default"; break;
                case 1: VName = "Large"; break;
                case 2: VName = "ExtraLarge"; break;
                case 3: VName = "NoPic"; break;
                case 4: VName = "ExtraLargeNoPic"; break;
                case 5: VName = "FeedBack"; break;
                default: VName = "Default"; break;
            }

            if (Snags != null)
            {
                var newSnags = new BindableCollection<SnagListItemViewModel>(Snags);
                foreach (var sn in newSnags)
                {
                    sn.SiteViewName = VName;
                }
                Snags = newSnags;
            }

            this.State.SnagsSiteViewName = VName;
            await this.State.Save();

            ViewName = VName;
        }

        /// <summary>
        /// The member names double as sort values. InitializeList compares SelectedSortValue with
        /// them as strings, so renaming a member changes which sort branch runs.
        /// </summary>
        private enum sortItems
        {
            Mängelnummer = 0,
            Raumnummer = 1,
            Firma = 2
        }

        /// <summary>
        /// Used when the liable member field cannot be read; it omits "Firma".
        /// </summary>
        private enum sortItemsShort
        {
            Mängelnummer = 0,
            Raumnummer = 1
        }

        /// <summary>
        /// Handles the Click event of the addButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        private async void addButton_Click(object sender, System.EventArgs e)
        {
            if (!IsWaiting)
            {
                IsWaiting = true;
                try
                {
                    if (this.RoomInfo != null)
                    {
                        SnagRecord newSnag = await snagManager.CreateNew(null, null, this.HPI, null, null);
                        await OpenNewSnag(newSnag, null);
                        this.SelectedItem = (this.Snags != null && this.Snags.Count > 0) ? this.Snags[0] : null;
                    }
                }
                finally
                {
                    IsWaiting = false;
                }

            }
        }

        /// <summary>
        /// Like the add button, but passes the pinpoint's rendering info to CreateNew and the point
        /// to OpenNewSnag, so point must not be null once RoomInfo is loaded. PointForNewSnag on
        /// the bus is cleared in finally, also when nothing was created or creation failed.
        /// </summary>
        public async void CreateNewSnag(SnagPinpointResult point)
        {
            if (!IsWaiting)
            {
                IsWaiting = true;
                try
                {
                    if (this.RoomInfo != null)
                    {
                        SnagRecord newSnag = await snagManager.CreateNew(null, null, this.HPI, null, point.Renderinginfo);
                        await OpenNewSnag(newSnag, point);
                        this.SelectedItem = (this.Snags != null && this.Snags.Count > 0) ? this.Snags[0] : null;
                    }
                }
                finally
                {
                    IsWaiting = false;
                    context.Bus.PointForNewSnag = null;
                }
            }
        }

        /// <summary>
        /// Gets the autocomplete collection.
        /// </summary>
        /// <param name="snags">The snags.</param>
        /// <returns></returns>
        public Func<string, Task<List<string>>> GetAutocompleteCollection(IList<SnagRecord> snags)
        {
            return async (string x) =>
            {
                return await this.GetAutocompleteCollection(x);
            };
        }

        /// <summary>
        /// Gets the autocomplete collection.
        /// </summary>
        /// <param name="collectionName">Name of the collection.</param>
        /// <returns></returns>
        public async Task<List<string>> GetAutocompleteCollection(string collectionName)
        {
            return await Task.Run(() =>
            {
                var items = new List<string>();
                if (State.AutocompleteActive == true)
                {
                    ValueSearch_Changed();

                    if (SnagsSearchBase != null)
                    {
                        switch (collectionName)
                        {
                            case "Name":
                                items = (from fs in SnagsSearchBase
                                         select fs.Snag.Name.Value ?? "")
                                        .Distinct()
                                        .ToList();
                                break;
                            case "NameShort":
                                items = (from fs in SnagsSearchBase
                                         select fs.Snag.NameShort.Value ?? "")
                                        .Distinct()
                                        .ToList();
                                break;
                            case "Remarks":
                                items = (from fs in SnagsSearchBase
                                         select fs.Snag.Remarks.Value ?? "")
                                        .Distinct()
                                        .ToList();
                                break;
                            case "Location":
                                items = (from fs in SnagsSearchBase
                                         select fs.Snag.HintLocation.Value ?? "")
                                        .Distinct()
                                        .ToList();
                                break;
                        }
                    }
                }
                return items;
            });
        }

        /// <summary>
        /// Snags must be non-null here because the new item is inserted into it. The four
        /// autocomplete lists are loaded before the edit view model is built, and with autocomplete
        /// active those calls also recompute the search subset, which the Insert alone would not.
        /// </summary>
        private async Task<SnagEditViewModel> OpenNewSnag(SnagRecord snag, SnagPinpointResult point)
        {
            snag.ModifiedAsync += this.SaveAsync;
            UserInfo s = await GetUserInfo(this.Context.DataSource);
            SnagListItemViewModel vm = this.GetSnagListItemViewModel(this.TreeInfo, this.RoomInfo, s, snag, this.GetAutocompleteCollection, getMarks);

            this.Snags.Insert(0, vm);

            var ui = await this.Context.DataSource.GetUsersInfo();
            var users = ui.Users;
            var nameCollection = await GetAutocompleteCollection("Name");
            var nameShortCollection = await GetAutocompleteCollection("NameShort");
            var remarksCollection = await GetAutocompleteCollection("Remarks");
            var locationCollection = await GetAutocompleteCollection("Location");

            SnagEditViewModel vmNew = new SnagEditViewModel(this.Context, this.gcn, snag, this.RoomInfo, this.GetPickerViewModel, this.GetMemberPickerViewModel,
                new Func<Task>(vm.FlashRow),
                this.DeleteLocalRecord,
                this.ResetRecord,
                this.DuplicateRecord,
                this.ApplyMostRecentValues,
                this.ApplyPresetValues,
                this.TreeInfo,
                this.HPI, await this.Context.DataSource.IsSnagFeedbackEnabledAsync(), await this.Context.DataSource.IsSnagUserRolleAsync(), users, this.GetAutocompleteCollection, nameCollection, nameShortCollection, remarksCollection, locationCollection, this.getMarks
            );

            // In the duplicate-and-mark flow the current page is left with DoBack before the
            // editor opens. Action is then switched to "SetNewMark" and DoSetMark is called on the
            // new editor, in that order after Go.
            if (Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Action == "SetMarkAfterDuplicate" && Context.Bus.PointForNewSnag.DoDuplicate)
            {
                this.gcn.DoBack();
            }

            this.gcn.Go(vmNew);

            if (Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Action == "SetMarkAfterDuplicate" && Context.Bus.PointForNewSnag.DoDuplicate)
            {
                Context.Bus.PointForNewSnag.Action = "SetNewMark";
                vmNew.DoSetMark();
            }

            return vmNew;
        }

        /// <summary>
        /// The spinner stays up until the awaited load or check returns. The first activation
        /// (Snags null) loads everything; later activations only check the existing list. Row
        /// colours are applied in both cases.
        /// </summary>
        protected override async void OnActivate()
        {
            Torbeno.Mobile.Core.IDialogService dserv = Cirrious.CrossCore.Mvx.Resolve<Torbeno.Mobile.Core.IDialogService>();
            ProgressDialog pd = dserv.ShowWaitSpinner("Daten werden geladen", "");


            if (Snags == null)
            {
                await this.Initialize(null);
            }
            else
            {
                this.CheckSnags();
            }
            this.ApplyRowColors();

            base.OnActivate();
            dserv.CloseWaitSpinner(pd);
        }

        /// <summary>
        /// The outer catch shows any failure, including a missing user info, as a message.
        /// IsWaiting is cleared in the inner finally before that message appears, and Initialized
        /// is raised whether the load succeeded or failed.
        /// </summary>
        private async Task Initialize(List<List<FilterBase>> filters)
        {
            try
            {
                this.HintTextVisibility = Visibility.Collapsed;
                this.IsWaiting = true;
                ZaltenexDataSource ds = this.Context.DataSource;
                SnagsDataSource snags = ds.Snags;

                this.TreeInfo = await snags.GetTreeInfo();
                try
                {
                    var records = (await snagManager.GetCurrentSnags()).ToList();
                    foreach (var r in records)
                    {
                        r.ModifiedAsync -= this.SaveAsync;
                        r.ModifiedAsync += this.SaveAsync;
                    }

                    if (this.TreeInfo != null)
                    {
                        // The FeedBack view falls back to "Default" when feedback is disabled, or
                        // when the first record lacks "Char027" or cannot read FeedbackTyp. With
                        // zero records and feedback enabled, FeedBack is kept.
                        if (this.ViewName == "FeedBack" && (await Context.DataSource.IsSnagFeedbackEnabledAsync() == false || records.Count > 0 && (!records[0].FieldExists("Char027") || records[0].FeedbackTyp?.FieldInfo?.Access == Tree3Info.Field.AccEnum.noAccess)))
                            this.ViewName = "Default";
                        await InitializeList(ds, snags, records, filters);
                    }
                    else
                    {
                        this.HintTextVisibility = Visibility.Visible;
                    }
                }
                finally
                {
                    this.IsWaiting = false;
                }
            }
            catch (Exception ex)
            {
                await System.Windows.MessageBox.ShowAsync(ex.Message, "Es ist ein Fehler aufgetreten", "OK", "", false);
            }
            Initialized(this, new ActivationEventArgs());
        }

        /// <summary>
        /// Occurs when [initialized].
        /// </summary>
        public event EventHandler<ActivationEventArgs> Initialized = (a, b) => { };


        /// <summary>
        /// Saves the asynchronous.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        /// <returns></returns>
        private async Task SaveAsync(object sender, System.EventArgs e)
        {
            var r = (SnagRecord)sender;
            var vm = this.Snags.FirstOrDefault(c => c.Snag == r);
            await this.snagManager.SaveAsync(r);
        }

        /// <summary>
        /// Uses the currently selected sort value.
        /// </summary>
        private async Task InitializeList(ZaltenexDataSource ds, SnagsDataSource snags, IList<SnagRecord> records, List<List<FilterBase>> filters)
        {
            await this.InitializeList(ds, snags, records, filters, this.SelectedSortValue);
        }

        /// <summary>
        /// A null record list throws. The room warning does not stop the build; RoomInfo is set
        /// afterwards and rebuilds the menu.
        /// </summary>
        private async Task InitializeList(ZaltenexDataSource ds, SnagsDataSource snags, IList<SnagRecord> records, List<List<FilterBase>> filters, string sortVal)
        {
            if (records == null)
            {
                throw new ArgumentNullException("records");
            }

            var roomInfo = await snags.GetRoomsInfo();
            await WarnIfRoomListInvalid(roomInfo, Context);
            this.filtersActual = filters;
            this.RoomInfo = roomInfo;

            // Gibt es Filter die angewendet werden müssen?
            IList<SnagRecord> filteredSnags = null;

            if (filters != null && filters.Count > 0)
            {
                // A record passes when every group has at least one filter that includes it: AND
                // across groups, OR within a group. Example: groups [[A, B], [C]] admit a record
                // included by B and C, and reject one included only by A.
                filteredSnags = records.Where(snag =>
                {
                    bool allowed = !(from fs in filters where
                                     !(from f in fs where f.Include(snag) select f).Any()
                                     select fs).Any();
                    return allowed;
                }).ToList();
            }

            filteredSnags = filteredSnags ?? records;
            var mi = await GetUserInfo(ds);
            BindableCollection<SnagListItemViewModel> snagsNone = null;

            // Without users a settings warning is shown and snagsNone stays null. SortItems then
            // becomes empty and Snags is left as it was, so the previous list remains.
            if (mi.Users == null)
            {
                SpaceInfoSyncJob.ShowSettingsWarning();
            }
            else
            {
                // GetSnagListItemViewModel throws when TreeInfo or roomInfo is null, so both must
                // be set before this step.
                snagsNone = new BindableCollection<SnagListItemViewModel>
                    (
                        (from snag in filteredSnags
                        select this.GetSnagListItemViewModel(this.TreeInfo, roomInfo, mi, snag, this.GetAutocompleteCollection(filteredSnags), getMarks)).ToList()
                    );

                foreach (var vms in snagsNone)
                {
                    vms.SiteViewName = this.ViewName;
                }
            }

            var si = new BindableCollection<string>();

            // The first item decides: if its liable member field is readable, all three sort
            // options are offered, otherwise two. An empty list also gets two.
            if (snagsNone != null)
            {
                if (snagsNone.Count > 0)
                {
                    if (snagsNone[0].Snag.LiableMemberId.FieldInfo.Access != Tree3Info.Field.AccEnum.noAccess)
                    {
                        foreach (var sortValue in Enum.GetNames(typeof(sortItems)))
                        {
                            si.Add(sortValue);
                        }
                    }
                    else
                    {
                        foreach (var sortValue in Enum.GetNames(typeof(sortItemsShort)))
                        {
                            si.Add(sortValue);
                        }
                    }
                }
                else
                {
                    foreach (var sortValue in Enum.GetNames(typeof(sortItemsShort)))
                    {
                        si.Add(sortValue);
                    }
                }
            }


            SortItems = si;

            //Sortfield festlegen
            if (SortItems.Count > 0 && string.IsNullOrWhiteSpace(this.SelectedSortValue))
            {
                this.SelectedSortValue = this.SortItems.First();
            }

            //Sortieren
            if (snagsNone != null)
            {
                // "Raumnummer" sorts by room id, then contractor; "Firma" sorts by contractor,
                // then room id; any other value sorts by InternalId descending. Assigning Snags
                // also rebuilds the search subset.
                switch(this.SelectedSortValue)
                {
                    case "Raumnummer":
                        this.Snags = new BindableCollection<SnagListItemViewModel>(from s in snagsNone orderby s.Snag.RoomId.Value ascending, s.LiableContractor ascending select s);
                        break;
                    case "Firma":
                        this.Snags = new BindableCollection<SnagListItemViewModel>(from s in snagsNone orderby s.LiableContractor ascending, s.Snag.RoomId.Value ascending select s);
                        break;
                    default:
                        this.Snags = new BindableCollection<SnagListItemViewModel>(from s in snagsNone orderby s.InternalId descending select s);
                        break;
                }
            }

            // Thumbnail loading starts in the background and is not awaited. When no items were
            // built, this receives the previous list.
            this.SetThumbUrisAsync(Context.DataSource, this.Snags);
        }

        /// <summary>
        /// Validates the record
        /// </summary>
        /// <param name="ri">The ri.</param>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public static async Task<bool> WarnIfRoomListInvalid(RoomInfo ri, AppContext context)
        {
            if (!RoomPickerViewModelBase.IsValidRoomInfo(ri))
            {
                await System.Windows.MessageBox
                    .ShowAsync(context.Tr("Room list is empty.", "Die Raumliste ist leer. Bitte vergewissern Sie sich, dass im Projektraum eine Raumliste eingerichtet wurde und/oder führen Sie eine Synchronisierung durch, um die aktuelle Raumliste zu erhalten.", "La liste des locaux est vide.Veuillez vous assurer qu'une liste des locaux a été configurée dans le projet et / ou effectuer une synchronisation pour obtenir la liste actuelle des locaux"),
                    context.Tr("Room list is invalid", "Raumliste ungültig", "Liste invalide des locaux "),
                    "OK", "", false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles the PropertyChanged event of the SnagListViewModel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs" /> instance containing the event data.</param>
        private void SnagListViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ViewName")
            {
                this.SetThumbUrisAsync(Context.DataSource, Snags);
            }
        }

        /// <summary>
        /// A null result throws AppException; Initialize catches it and shows its message.
        /// </summary>
        private static async Task<UserInfo> GetUserInfo(ZaltenexDataSource ds)
        {
            var t = await ds.GetUsersInfo();
            if (t == null)
            {
                throw new AppException("Member info is missing");
            }

            return t;
        }

        /// <summary>
        /// Starts a background task and returns at once; a null list does nothing. The items are
        /// copied under Lock and the copy is iterated, one awaited update per item.
        /// </summary>
        public void SetThumbUrisAsync(ZaltenexDataSource ds, IList<SnagListItemViewModel> vms)
        {
            if (vms == null)
            {
                return;
            }

            Task.Run(async () =>
            {
                List<SnagListItemViewModel> l;
                lock (Lock)
                {
                    l = vms.ToList();
                }
                
                var snag = l.Count > 0 ? l[0].Snag : null;
                // && binds tighter than ||: noFeedBack is true when the first snag lacks "Char027"
                // or cannot read FeedbackTyp, or when feedback is disabled. For an empty list snag
                // is null, and only the data source check decides.
                var noFeedBack = snag != null && (!snag.FieldExists("Char027") || snag.FeedbackTyp?.FieldInfo?.Access == Tree3Info.Field.AccEnum.noAccess) || await Context.DataSource.IsSnagFeedbackEnabledAsync() == false;

                foreach (var vm in l)
                {
                    await SetThumbUri(vm, noFeedBack);
                }                
            });
        }

        /// <summary>
        /// Shows the first of Image1–Image4 with Id &gt; 0. Example: Image1 null, Image2 Id 0 and
        /// Image3 Id 7 select Image3. The preview size is 40 in the "Default" view and 100
        /// otherwise. ThumbUri is assigned only when the path differs, and is left unchanged when
        /// there is no photo.
        /// </summary>
        private async Task SetThumbUri(SnagListItemViewModel vm, bool noFeedBack)
        {
            // Erstes verfügbares Foto des Mangels anzeigen
            var imageInfo = new ImageInfo[] { vm.Snag.Image1.Value, vm.Snag.Image2.Value, vm.Snag.Image3.Value, vm.Snag.Image4.Value }
                .FirstOrDefault(i => i != null && i.Id > 0);

            if (imageInfo != null && imageInfo.Id > 0)
            {
                Uri uri = this.Context.CurrentSpace.GetLocalUri(imageInfo.GetPreviewRelativePath(this.ViewName == "Default" ? 40 : 100));
                if (uri != null)
                {
                    if (vm.ThumbUri == null || uri.AbsolutePath != vm.ThumbUri.AbsolutePath)
                    {
                        vm.ThumbUri = uri;
                    }
                }
            }

            // Feedback previews always use size 40 and are cleared when no feedback image has Id >
            // 0 or feedback is off.
            if(!noFeedBack)
            {
                // Erstes verfügbares Feedbackfoto des Mangels anzeigen
                var imageInfoFeedback = new ImageInfo[] { vm.Snag.FeedbackImage1.Value, vm.Snag.FeedbackImage2.Value }
                    .FirstOrDefault(i => i != null && i.Id > 0);

                if (imageInfoFeedback != null)
                {
                    Uri uri = this.Context.CurrentSpace.GetLocalUri(imageInfoFeedback.GetPreviewRelativePath(40));
                    if (uri != null)
                    {
                        if (vm.FeedbackThumbUri == null || uri.AbsolutePath != vm.FeedbackThumbUri.AbsolutePath)
                        {
                            vm.FeedbackThumbUri = uri;
                        }
                    }
                }
                else
                {
                    vm.FeedbackThumbUri = null;
                }
            }
            else
            {
                vm.FeedbackThumbUri = null;
            }
        }

        /// <summary>
        /// The record's user info, tree info and room info must all be non-null. ViewName is passed
        /// as a lambda, so each item reads the current view name when it asks rather than the value
        /// at creation.
        /// </summary>
        private SnagListItemViewModel GetSnagListItemViewModel(Tree3Info ti, RoomInfo roomInfo, UserInfo mi, SnagRecord snag, Func<string, Task<List<string>>> getCollection, Func<string, System.Threading.Tasks.Task<List<RenderingInfoExt>>> getMarks)
        {
            if (mi == null)
            {
                throw new ArgumentNullException("mi");
            }

            if (ti == null)
            {
                throw new ArgumentNullException("ti");
            }

            if (roomInfo == null)
            {
                throw new ArgumentNullException("roomInfo");
            }

            SnagListItemViewModel vm = new SnagListItemViewModel(
                    this.Context,
                    this.ComposedNavigation,
                    this.gcn,
                    this,
                    snag,
                    roomInfo,
                    mi,
                    new Uri[] { },
                    this.GetPickerViewModel,
                    this.GetMemberPickerViewModel,
                    this.DeleteLocalRecord,
                    this.ResetRecord,
                    this.DuplicateRecord,
                    this.ApplyMostRecentValues,
                    this.ApplyPresetValues,
                    () => this.ViewName,
                    this.TreeInfo,
                    this.HPI, getCollection, getMarks);

            return vm;
        }

        /// <summary>
        /// After deleting, the list reloads through OnDisruptiveDataChange, which also clears
        /// active filters.
        /// </summary>
        private async Task DeleteLocalRecord(SnagRecord snag)
        {
            await this.snagManager.DeleteAsync(snag);
            await this.OnDisruptiveDataChange(null, System.EventArgs.Empty);
        }

        /// <summary>
        /// After resetting the record, the list reloads the same way and filters are cleared.
        /// </summary>
        private async Task ResetRecord(SnagRecord snag)
        {
            await this.snagManager.ResetSnagAsync(snag);
            await this.OnDisruptiveDataChange(null, System.EventArgs.Empty);
        }

        /// <summary>
        /// Duplicates the record
        /// </summary>
        /// <param name="snag">The snag.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        private async Task DuplicateRecord(SnagRecord snag, AppState state)
        {
            Torbeno.Mobile.Core.IDialogService dsrv = Cirrious.CrossCore.Mvx.Resolve<Torbeno.Mobile.Core.IDialogService>();
            ProgressDialog pd = dsrv.ShowWaitSpinner("Eintrag wird kopiert...", "");

            Dictionary<String, ImageInfo> images = new Dictionary<string, ImageInfo>();
            ZaltenexDataSource ds = this.Context.DataSource;
            // Wait time in milliseconds after each cloned image, so the preview generation of
            // consecutive copies does not overlap.
            int waitTime = 1010;

            if (state != null && state.Duplicate_Fotos)
            {
                //Neue Bilder auf Kopie erstellen                
                if (snag.IsLocalOnly)
                {
                    //Neues Record holen
                    IDatabase db = await ds.OpenDatabaseAsync();
                    var store = new SnagLocalizationStore(db, Context.Serializer);

                    //Image1 kopieren
                    if (snag.Image1.Value != null)
                    {
                        if (await CurrentSpace.ExistsAsync(snag.Image1.Value.GetRelativePath()))
                        {
                            ImageInfo im1 = await ds.CloneLocalImageAsync(snag.Image1.Value);
                            ds.CreateStandardPreviewImages(im1, true);

                            List<SyncImage> sm = await store.GetImageWrappersAsync(this.CurrentSpace, new List<ImageInfo>() { snag.Image1.Value }, false);
                            if (sm != null && sm.Count > 0 && sm[0].Wrapper != null && sm[0].Wrapper.RenderingInfo != null)
                            {
                                RenderingInfo renderinginfo = sm[0].Wrapper.RenderingInfo;
                                await FileTreeImageViewModel.CloneIntoDatabaseAsync(this.context, ds, renderinginfo, im1);
                            }

                            // Verzögerung einfügen, um Überlappungen bei der Bildgenerierung zu verhindern
                            await Task.Delay(waitTime);
                            images.Add(snag.Image1.FieldInfo.Intern, im1);
                        }
                    }

                    //Image2 kopieren
                    if (snag.Image2.Value != null)
                    {
                        if (await CurrentSpace.ExistsAsync(snag.Image2.Value.GetRelativePath()))
                        {
                            ImageInfo im2 = await ds.CloneLocalImageAsync(snag.Image2.Value);
                            ds.CreateStandardPreviewImages(im2, true);

                            List<SyncImage> sm = await store.GetImageWrappersAsync(this.CurrentSpace, new List<ImageInfo>() { snag.Image2.Value }, false);
                            if (sm != null && sm.Count > 0 && sm[0].Wrapper != null && sm[0].Wrapper.RenderingInfo != null)
                            {
                                RenderingInfo renderinginfo = sm[0].Wrapper.RenderingInfo;
                                await FileTreeImageViewModel.CloneIntoDatabaseAsync(this.context, ds, renderinginfo, im2);
                            }

                            // Verzögerung einfügen, um Überlappungen bei der Bildgenerierung zu verhindern
                            await Task.Delay(waitTime);
                            images.Add(snag.Image2.FieldInfo.Intern, im2);
                        }
                    }

                    //Image3 kopieren
                    if (snag.Image3.Value != null)
                    {
                        if (await CurrentSpace.ExistsAsync(snag.Image3.Value.GetRelativePath()))
                        {
                            ImageInfo im3 = await ds.CloneLocalImageAsync(snag.Image3.Value);
                            ds.CreateStandardPreviewImages(im3, true);

                            List<SyncImage> sm = await store.GetImageWrappersAsync(this.CurrentSpace, new List<ImageInfo>() { snag.Image3.Value }, false);
                            if (sm != null && sm.Count > 0 && sm[0].Wrapper != null && sm[0].Wrapper.RenderingInfo != null)
                            {
                                RenderingInfo renderinginfo = sm[0].Wrapper.RenderingInfo;
                                await FileTreeImageViewModel.CloneIntoDatabaseAsync(this.context, ds, renderinginfo, im3);
                            }

                            // Verzögerung einfügen, um Überlappungen bei der Bildgenerierung zu verhindern
                            await Task.Delay(waitTime);
                            images.Add(snag.Image3.FieldInfo.Intern, im3);
                        }
                    }

                    //Image4 kopieren
                    if (snag.Image4.Value != null)
                    {
                        if (await CurrentSpace.ExistsAsync(snag.Image4.Value.GetRelativePath()))
                        {
                            ImageInfo im4 = await ds.CloneLocalImageAsync(snag.Image4.Value);
                            ds.CreateStandardPreviewImages(im4, true);

                            List<SyncImage> sm = await store.GetImageWrappersAsync(this.CurrentSpace, new List<ImageInfo>() { snag.Image4.Value }, false);
                            if (sm != null && sm.Count > 0 && sm[0].Wrapper != null && sm[0].Wrapper.RenderingInfo != null)
                            {
                                RenderingInfo renderinginfo = sm[0].Wrapper.RenderingInfo;
                                await FileTreeImageViewModel.CloneIntoDatabaseAsync(this.context, ds, renderinginfo, im4);
                            }

                            images.Add(snag.Image4.FieldInfo.Intern, im4);
                        }
                    }
                }
            }

            // The duplicate goes through OpenNewSnag like a new snag, so it is inserted at the top
            // and opened for editing.
            SnagRecord newSnag = await snagManager.DuplicateAsync(snag, state, this.HPI, images);
            SnagEditViewModel vm = await OpenNewSnag(newSnag, null);

            dsrv.CloseWaitSpinner(pd);

            // state is dereferenced here, so it must be non-null. The camera opens only when
            // starting with a photo is configured and photos were not copied.
            if(Context.State.Duplicate_StartWithFoto && !state.Duplicate_Fotos)
            {
                vm.openCamera();
            }

            this.SelectedItem = (this.Snags != null && this.Snags.Count > 0) ? this.Snags[0] : null;
        }

        /// <summary>
        /// Forwards to the manager and returns its Task unchanged.
        /// </summary>
        private Task ApplyMostRecentValues(SnagRecord snag)
        {
            return this.snagManager.ApplyMostRecentValues(snag);
        }

        private Task ApplyPresetValues(SnagRecord snag, PresetItem preset)
        {
            return this.snagManager.ApplyPresetValues(snag, preset);
        }

        /// <summary>
        /// Set once from the constructor; it only controls whether feedback fields take part in the
        /// text search.
        /// </summary>
        private bool IsEnabledSnagFeedback = false;
        private HomePageInfo HPI;

        /// <summary>
        /// Assigned by the scan button and handed to the room picker as its result callback.
        /// </summary>
        private Action<string> SetRoomfilterValue;

        /// <summary>
        /// Empties the query, and the filter runs again; with the empty query, every item with a
        /// readable field matches.
        /// </summary>
        private void ClearSearch()
        {
            SearchText = "";
            ValueSearch_Changed();
        }
        
        private void DoSearch()
        {
            ValueSearch_Changed();
        }

        /// <value>
        /// The clear search command.
        /// </value>
        public ICommand ClearSearchCommand
        {
            // Each read returns a new command instance.
            get { return new MvxCommand(ClearSearch); }
        }

        /// <value>
        /// The do search command.
        /// </value>
        public ICommand DoSearchCommand
        {
            // Runs the same filter step on the current SearchText.
            get { return new MvxCommand(DoSearch); }
        }
    }
}
