/*
 * Shows the current user's diary records as a list grouped by date, and handles adding, copying,
 * duplicating, deleting, filtering and resetting records. On first activation, Initialize loads
 * the tree info. Assigning it through TreeInfo rebuilds the menu. Initialize then loads the
 * current records, hooks SaveAsync to each record's ModifiedAsync, and lets InitializeList filter
 * the records and wrap them in DiaryListItemViewModel instances. Setting DiaryItems to a new
 * collection regroups it into DiaryItemsGroups, and thumbnails are then worked out on a background
 * task. A sync, a reset or a delete goes through OnDisruptiveDataChange, which resets the manager,
 * reloads user info, drops the filters and runs Initialize again.
 */
using Torbeno.Mobile.Data;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.ViewModels;
using Torbeno.Mobile.ViewModels.SnagList;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;
using Cirrious.CrossCore;
using System.Collections;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.SyncJobs;
using System.Collections.ObjectModel;
using Android.Content;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class DiaryListViewModel : FrameViewModelBase
    {
        /// <summary>
        /// Only taken in SetThumbUrisAsync, around the copy of the item list made on the background
        /// task.
        /// </summary>
        private readonly object Lock = new object();
        /// <summary>
        /// Read directly by the thumbnail task in SetThumbUrisAsync, so that task sees whatever
        /// tree info was last assigned.
        /// </summary>
        private Tree3Info treeInfo;
        private UserInfo ui;
        private DiaryManager diaryManager;
        private IComposedNavigationService ComposedNavigation;
        private Tree3.RoomEditViewModel.GetPickerViewModelDelegate GetPickerViewModel;
        private HomePageInfo HPI;

        private Visibility _HintTextVisibility;
        private IDialogService dserv = Mvx.Resolve<IDialogService>();
        private string _ViewName = "Default";
        private BindableCollection<DiaryListItemViewModel> _diaryItems;
        private BindableCollection<string> _SortItems;
        private string _SelectedSortValue;
        private int _lvScrollIndex;
        private DiaryListItemViewModel _SelectedItem;

        private Stopwatch SW = new Stopwatch();
        /// <summary>
        /// Filter definitions last returned by the filter screen, handed back to it on the next
        /// open; null means no filtering, and OnDisruptiveDataChange clears it.
        /// </summary>
        private IList<FilterInfoBase> Filters;

        /// <summary>
        /// The setter rebuilds the menu because the add button and the reset item depend on
        /// UserCanAddItems, then calls gcn.Refresh so the new menu is picked up.
        /// </summary>
        private Tree3Info TreeInfo
        {
            get { return treeInfo; }
            set
            {
                treeInfo = value;
                BuildMenu();
                gcn.Refresh();
            }
        }

        public string ViewName
        {
            get { return _ViewName; }
            set
            {
                _ViewName = value;
                NotifyOfPropertyChange(() => ViewName);
            }
        }
        public Visibility HintTextVisibility
        {
            get { return _HintTextVisibility; }
            set
            {
                _HintTextVisibility = value;
                NotifyOfPropertyChange(() => HintTextVisibility);
            }
        }

        /// <summary>
        /// Regrouping happens only when a different collection reference is assigned, and before
        /// the change notification, so DiaryItemsGroups already matches when listeners react.
        /// Insert or AddRange on the existing collection does not pass through here, which is why
        /// DuplicateRecord and AddDiaryItems call ActualiseGroups themselves.
        /// </summary>
        public BindableCollection<DiaryListItemViewModel> DiaryItems
        {
            get { return _diaryItems; }
            set
            {
                if (_diaryItems != value)
                {
                    _diaryItems = value;
                    ActualiseGroups();
                    NotifyOfPropertyChange(() => DiaryItems);
                }
            }
        }
        private ObservableCollection<DateGroup<DiaryListItemViewModel>> _diaryItemsGroups;
        public ObservableCollection<DateGroup<DiaryListItemViewModel>> DiaryItemsGroups
        {
            get { return _diaryItemsGroups; }
            set
            {
                if (_diaryItemsGroups != value)
                {
                    _diaryItemsGroups = value;
                    NotifyOfPropertyChange(() => DiaryItemsGroups);
                }
            }
        }
        /// <summary>
        /// Sorts newest date first, then by Synced, Type and Creator, and groups by the full Date
        /// value; a missing date is grouped under DateTime.MinValue, which therefore comes last.
        /// GroupBy keeps first-occurrence order, so with items dated on day D, day D-1 and none,
        /// the groups come out as D, D-1, MinValue, each keeping the inner sort. The whole
        /// collection is replaced, so the view gets one property change instead of per-item events.
        /// </summary>
        private async void ActualiseGroups()
        {
            var newGroups = DiaryItems
            .OrderByDescending(u => u.Date).ThenBy(a => a.DiaryRec.Synced).ThenBy(a => a.Type).ThenBy(a => a.Creator)
            .Select(g => new { DiaryRec = g, Date = g.Date })
            .GroupBy(o => o.Date.HasValue ? o.Date.Value : DateTime.MinValue, k => k.DiaryRec)
            .Select(g => new DateGroup<DiaryListItemViewModel>(g.Key, g, copyGroup))
            .ToList();

            DiaryItemsGroups = new ObservableCollection<DateGroup<DiaryListItemViewModel>>(newGroups);
        }
        /// <summary>
        /// Callback given to each DateGroup; only the group's records created by HPI.MemberId are
        /// passed to the copy screen, with the last constructor flag false, as in the copy-last-day
        /// path of HandlerDialogListViewClickOK.
        /// </summary>
        private void copyGroup(DateTime grpKey, IEnumerable<DiaryListItemViewModel> items)
        {
            IsWaiting = true;
            try
            {
                var filteredDVM = items.Where(i => i.DiaryRec.Creator.Value == HPI.MemberId);
                DiaryCopyListViewModel dvm = new DiaryCopyListViewModel(Context, ComposedNavigation, gcn, HPI, filteredDVM.ToList(), this, false);
                gcn.Go(dvm);
            }
            finally
            {
                IsWaiting = false;
            }
        }
        public BindableCollection<string> SortItems
        {
            get { return _SortItems; }
            set
            {
                _SortItems = value;
                NotifyOfPropertyChange(() => SortItems);
            }
        }
        public string SelectedSortValue
        {
            get { return _SelectedSortValue; }
            set
            {
                _SelectedSortValue = value;
                NotifyOfPropertyChange(() => SelectedSortValue);
            }
        }
        /// <summary>
        /// Plain storage for the view's scroll position; no change notification is raised.
        /// </summary>
        public int LVScrollIndex
        {
            get { return _lvScrollIndex; }
            set { _lvScrollIndex = value; }
        }


        /// <summary>
        /// BuildMenu runs here while TreeInfo is still null, so only the filter item exists until
        /// Initialize assigns TreeInfo. The subscription to its own PropertyChanged lets a ViewName
        /// change recompute thumbnails, and SyncExecuted triggers a full reload.
        /// </summary>
        public DiaryListViewModel(AppContext context,
            IComposedNavigationService composedNavigation,
            IFragmentNavigationService fragmentNavigation,
            Tree3.RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel,
            SyncViewModel sync,
            HomePageInfo hpi,
            UserInfo usrInfo) : base(context, fragmentNavigation)
        {
            this.ui = usrInfo;
            this.HPI = hpi;
            this.ComposedNavigation = composedNavigation;
            GetPickerViewModel = getPickerViewModel;
            this.diaryManager = context.DataSource.Diary.Manager;
            base.PropertyChanged += DiaryListViewModel_PropertyChanged;
            BuildMenu();
            sync.SyncExecuted += OnSyncExecuted;

            // A saved view name is applied only when it is neither null nor empty; otherwise
            // ViewName keeps "Default".
            if (Context.State.DiarySiteViewName != null && Context.State.DiarySiteViewName != "")
            {
                string viewValue = Context.State.DiarySiteViewName;
                this.ViewName = viewValue;
            }

            Title = "Bautagebuch";
        }

        /// <summary>
        /// Each call builds new button and menu collections instead of changing the old ones. The
        /// filter item is always present, while the add button and the reset item appear only when
        /// TreeInfo is set and UserCanAddItems is true.
        /// </summary>
        private void BuildMenu()
        {
            string iconName = "Content/Icons/add.png";
            iconName = "Content/Icons/addSnag.png";
            var addButton = new ApplicationBarIconButton()
            {
                IconUri = new Uri(iconName, UriKind.Relative),
                Text = context.Catalog.GetString("Neuer Eintrag...")
            };
            addButton.Click += addButton_Click;
            ButtonsInternal = new BindableCollection<ApplicationBarIconButton>();
            if (TreeInfo != null && TreeInfo.UserCanAddItems)
            {
                ButtonsInternal.Add(addButton);
            }

            var mi = new BindableCollection<ApplicationBarMenuItem>();
            var menuItemFilter = new ApplicationBarMenuItem("Filter...");
            menuItemFilter.Click += menuItemFilter_Click;
            mi.Add(menuItemFilter);
            var menuItemReset = new ApplicationBarMenuItem("Alle Änderungen verwerfen...");
            menuItemReset.Click += menuItemReset_Click;
            if (TreeInfo != null && TreeInfo.UserCanAddItems)
            {
                mi.Add(menuItemReset);
            }

            ItemsInternal = mi;
        }

        /// <summary>
        /// A finished sync may change any record, so the whole list is reloaded rather than
        /// patched.
        /// </summary>
        private async void OnSyncExecuted(object sender, EventArgs e)
        {
            await OnDisruptiveDataChange(sender, e);
        }
        /// <summary>
        /// The prompt text is passed in three languages to context.Tr. Only OK resets the manager
        /// and reloads the list; cancelling changes nothing.
        /// </summary>
        private async void menuItemReset_Click(object sender, EventArgs e)
        {
            var messageBoxResult = await MessageBox.ShowAsync(context.Tr(
                "All changes will be reverted. Please confirm with OK",
                "Alle Änderungen werden verworfen. Bitte bestätigen Sie mit OK",
                "Toutes les modifications sont abandonnées. Veuillez confirmer avec OK."),
                "", "OK", context.Tr("Cancel", "Abbrechen", "Annuler"));

            if (messageBoxResult == MessageBoxResult.OK)
            {
                await diaryManager.ResetAsync();
                await OnDisruptiveDataChange(sender, e);
            }
        }
        /// <summary>
        /// true runs the normal activation. false recolours the rows, which also regroups, then
        /// shows the empty-list message if nothing is listed.
        /// </summary>
        public void DoActivate(bool activate)
        {
            if (activate)
            {
                OnActivate();
            }
            else
            {
                ApplyRowColors();
                CheckDiaryItems();
            }
        }

        /// <summary>
        /// A null DiaryItems means the list is not loaded yet, so the message appears only for a
        /// loaded list with zero entries.
        /// </summary>
        private async void CheckDiaryItems()
        {
            if (DiaryItems != null && DiaryItems.Count == 0)
            {
                await MessageBox.ShowAsync("Es werden keine Einträge angezeigt. Entweder sind die Filtereinstellungen zu restriktiv oder es wurden noch keine Einträge erstellt und synchronisiert.",
                        "Filtereinstellungen", "OK", "");
            }
        }

        public DiaryListItemViewModel SelectedItem
        {
            get { return _SelectedItem; }
            set
            {
                _SelectedItem = value;
            }
        }
        private void ApplyRowColors() { ApplyRowColors(false); }
        /// <summary>
        /// The row whose DiaryRec is the same object as SelectedItem.DiaryRec gets the lighter
        /// colour and every other row the dark one. afterInitCall true skips the regrouping;
        /// OnActivate passes true, while DoActivate's path passes false and regroups.
        /// </summary>
        private void ApplyRowColors(bool afterInitCall)
        {
            if (DiaryItems != null)
            {
                foreach (var vm in DiaryItems)
                {
                    if (SelectedItem != null && vm.DiaryRec == SelectedItem.DiaryRec)
                    {
                        vm.RowColor = "#444444";
                    }
                    else
                    {
                        vm.RowColor = "#181C20";
                    }
                }

                if (!afterInitCall)
                {
                    ActualiseGroups();
                }
            }
        }

        /// <summary>
        /// The manager is fetched again from the data source before Reset, so a replaced manager is
        /// picked up. GetUserInfo throws AppException when no user info exists. Filters are cleared
        /// before Initialize(null), so the reloaded list is unfiltered.
        /// </summary>
        private async Task OnDisruptiveDataChange(object arg1, System.EventArgs arg2)
        {
            diaryManager = Context.DataSource.Diary.Manager;
            diaryManager.Reset();
            ui = await GetUserInfo(Context.DataSource);
            Filters = null;
            await Initialize(null);
        }

        /// <summary>
        /// The filter screen gets all current records, the previous filter definitions and
        /// FiltersChangedAsync, through which it reports the new selection.
        /// </summary>
        private async void menuItemFilter_Click(object sender, System.EventArgs e)
        {
            IsWaiting = true;

            try
            {
                var recs = (await this.diaryManager.GetCurrentDiary()).ToList();

                var vm = new DiaryFilterListViewModel(Context, TreeInfo, recs, Filters, FiltersChangedAsync, gcn);


                gcn.Go(vm);
            }
            finally
            {
                IsWaiting = false;
            }
        }
        /// <summary>
        /// Each FilterInfoBase becomes one list of FilterBase, and null or empty lists are dropped;
        /// for example three definitions, one of them unset, give a list of two lists. A null input
        /// yields null, which InitializeList treats as no filtering.
        /// </summary>
        private Task FiltersChangedAsync(IList<FilterInfoBase> newFilters)
        {
            Filters = newFilters;
            var filters = Filters != null ? Filters.Select(fi => fi.GetFilter()).Where(f => f != null && f.Count > 0).ToList() : null;
            return Initialize(filters);
        }
        /// <summary>
        /// The IsWaiting check ignores taps while earlier work is running. Options come from the
        /// field with Intern "Char001". Id -1 is appended and Id -2 inserted at the front, so field
        /// options with Ids 3 and 5 give the order -2, 3, 5, -1.
        /// </summary>
        private async void addButton_Click(object sender, System.EventArgs e)
        {
            if (IsWaiting == false)
            {
                IsWaiting = true;
                try
                {
                    var options = Tree3Extensions.GetOptions((await Context.DataSource.Diary.GetTreeInfo()).Fields.Single(f => f.Intern == "Char001"));
                    var newOption = new Pair();
                    newOption.Id = -1;
                    newOption.Title = "Kopiere letzten Tag";
                    options.Add(newOption);
                    newOption = new Pair();
                    newOption.Id = -2;
                    newOption.Title = "Kompletten Tag hinzufügen";
                    options.Insert(0, newOption);
                    Mvx.Resolve<IDialogService>().ShowListViewDialog(options.Select(t => t.Title).ToArray(), "Neuer Eintrag", HandlerDialogListViewClickOK);
                }
                finally
                {
                    IsWaiting = false;
                }
            }
        }
        /// <summary>
        /// The option list is rebuilt in exactly the order used in addButton_Click, because e.Which
        /// is only an index into the shown titles; any change to one order must be made in both
        /// methods.
        /// </summary>
        private async void HandlerDialogListViewClickOK(object sender, Android.Content.DialogClickEventArgs e)
        {
            var charField = (await Context.DataSource.Diary.GetTreeInfo()).Fields.Single(f => f.Intern == "Char001");
            var options = Tree3Extensions.GetOptions(charField);
            var newOption = new Pair();
            newOption.Id = -1;
            newOption.Title = "Kopiere letzten Tag";
            options.Add(newOption);
            newOption = new Pair();
            newOption.Id = -2;
            newOption.Title = "Kompletten Tag hinzufügen";
            options.Insert(0, newOption);
            var whichButton = options[e.Which].Id;
            (sender as Android.App.Dialog).Dismiss();

            IsWaiting = true;
            try
            {
                // Copy last day uses the group with the greatest key, reduced to the current
                // member's own records; if no group exists, nothing happens.
                if (whichButton == -1)
                {
                    var grp = DiaryItemsGroups.OrderByDescending(g => g.Key).FirstOrDefault();
                    if (grp != null)
                    {
                        var filteredDVM = grp.ToList().Where(i => i.DiaryRec.Creator.Value == HPI.MemberId);
                        DiaryCopyListViewModel dvm = new DiaryCopyListViewModel(Context, ComposedNavigation, gcn, HPI, filteredDVM.ToList(), this, false);
                        gcn.Go(dvm);
                    }
                }
                else if (whichButton == -2)
                {
                    // Complete day creates one new record per option of the field, passing false
                    // as the last CreateNew argument, and opens the copy screen with the last flag
                    // true; a field without options opens nothing.
                    var tList = Tree3Extensions.GetOptions(charField);
                    var DL = new List<DiaryListItemViewModel>();
                    foreach (var v in tList)
                    {
                        var dr = await diaryManager.CreateNew(null, v.Id, HPI.MemberId, null, false);
                        var vm = GetDiaryListItemViewModel(TreeInfo, ui, dr);
                        DL.Add(vm);
                    }
                    if (DL.Count > 0)
                    {
                        DiaryCopyListViewModel dvm = new DiaryCopyListViewModel(Context, ComposedNavigation, gcn, HPI, DL, this, true);
                        gcn.Go(dvm);
                    }
                }
                else
                {
                    // Any real option creates a single record of that type, with true as the last
                    // CreateNew argument, and opens it straight in the editor.
                    var dr = await diaryManager.CreateNew(null, whichButton, HPI.MemberId, null, true);
                    await OpenNewDiaryItem(dr);
                }
            }
            finally
            {
                IsWaiting = false;
            }
        }

        /// <summary>
        /// SaveAsync is hooked before the editor opens so edits are saved. The new item goes to the
        /// top of DiaryItems without regrouping here; DuplicateRecord regroups after this returns.
        /// </summary>
        private async Task OpenNewDiaryItem(DiaryRecord diaryRec)
        {
            diaryRec.ModifiedAsync += SaveAsync;
            var vm = GetDiaryListItemViewModel(TreeInfo, ui, diaryRec);
            DiaryItems.Insert(0, vm);

            gcn.Go(new DiaryEditViewModel(Context, gcn, diaryRec, vm.FlashRow, DeleteLocalRecord, DuplicateRecord, ApplyMostRecentValues, this.TreeInfo, this, HPI, await Context.DataSource.IsExtendendBTBPicFieldsEnabledAsync()));
        }

        /// <summary>
        /// Only the first activation loads data; later activations keep the list and just re-check
        /// for emptiness. The wait spinner spans the load, the recolouring and the base activation.
        /// </summary>
        protected override async void OnActivate()
        {
            var pd = dserv.ShowWaitSpinner("Daten werden geladen", "");
            if (DiaryItems == null)
            {
                await Initialize(null);
            }
            else
            {
                CheckDiaryItems();
            }

            ApplyRowColors(true);

            base.OnActivate();
            dserv.CloseWaitSpinner(pd);
        }

        /// <summary>
        /// TreeInfo is assigned through the property, so the menu is rebuilt before records load.
        /// Without tree info, the hint is shown and the current list is left unchanged.
        /// </summary>
        private async Task Initialize(List<List<FilterBase>> filters)
        {
            var ds = Context.DataSource;
            var diary = ds.Diary;

            HintTextVisibility = Visibility.Collapsed;
            IsWaiting = true;
            this.TreeInfo = await diary.GetTreeInfo();
            try
            {
                var records = (await this.diaryManager.GetCurrentDiary()).ToList();
                foreach (var diaryRec in records)
                {
                    // Removing before adding keeps a single SaveAsync handler per record when
                    // Initialize runs again on the same record objects, so one change is not saved
                    // twice.
                    diaryRec.ModifiedAsync -= SaveAsync;
                    diaryRec.ModifiedAsync += SaveAsync;
                }
                if (TreeInfo != null)
                {
                    await InitializeList(ds, diary, records, filters);
                }
                else
                {
                    HintTextVisibility = Visibility.Visible;
                }
            }
            finally
            {
                IsWaiting = false;
            }
        }
        /// <summary>
        /// Handler for a record's ModifiedAsync; the sender is the changed DiaryRecord, and it is
        /// saved through the current manager.
        /// </summary>
        private async Task SaveAsync(object sender, EventArgs e)
        {
            var diaryRec = (DiaryRecord)sender;
            DiaryItems.FirstOrDefault(vm => vm.DiaryRec == diaryRec);

            await diaryManager.SaveAsync(diaryRec);
        }
        /// <summary>
        /// Last filter set given to InitializeList; only written there.
        /// </summary>
        private List<List<FilterBase>> filtersActual { get; set; } = null;
        /// <summary>
        /// Uses the current SelectedSortValue as the sort argument.
        /// </summary>
        private async Task InitializeList(ZaltenexDataSource ds, DiaryDataSource diary, IList<DiaryRecord> records, List<List<FilterBase>> filters)
        {
            await InitializeList(ds, diary, records, filters, this.SelectedSortValue);
        }
        private async Task InitializeList(ZaltenexDataSource ds, DiaryDataSource diary, IList<DiaryRecord> records, List<List<FilterBase>> filters, string sortVal)
        {
            if (records == null) throw new ArgumentNullException(nameof(records));

            filtersActual = filters;
            IList<DiaryRecord> filtered = null;
            // A record is kept when every inner list has at least one filter that includes it:
            // lists combine with AND, filters inside a list with OR. For [[A, B], [C]] a record
            // passes when (A or B) and C. Null or empty filters keep all records.
            if (filters != null && filters.Count > 0)
            {
                filtered = records
                    .Where(diaryRec => !filters.Any(fs => !fs.Any(f => f.Include(diaryRec))))
                    .ToList();
            }
            filtered = filtered ?? records;

            // Without a user list, only the settings warning is shown and DiaryItems keeps its
            // previous value.
            if (ui.Users == null)
            {
                SpaceInfoSyncJob.ShowSettingsWarning();
            }
            else
            {
                // A new collection is built every time so the DiaryItems setter sees a new
                // reference and regroups.
                var bindableCollection = new BindableCollection<DiaryListItemViewModel>(filtered.Select(diaryRec => GetDiaryListItemViewModel(TreeInfo, ui, diaryRec)).ToList());
                DiaryItems = bindableCollection;
            }

            SetThumbUrisAsync(Context.DataSource, DiaryItems);
        }

        /// <summary>
        /// The preview size depends on ViewName, so a view change recomputes every thumbnail.
        /// </summary>
        private void DiaryListViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ViewName")
            {
                SetThumbUrisAsync(Context.DataSource, DiaryItems);
            }
        }

        /// <summary>
        /// Turns a missing user info into an AppException instead of passing null on.
        /// </summary>
        private static async Task<UserInfo> GetUserInfo(ZaltenexDataSource ds)
        {
            var current = await ds.GetUsersInfo();
            if (current == null) throw new AppException("Member info is missing");
            return current;
        }

        /// <summary>
        /// Returns at once; the work runs in Task.Run and is not awaited, so the caller neither
        /// waits for it nor sees its exceptions. The list is copied under Lock and then walked
        /// outside it.
        /// </summary>
        public void SetThumbUrisAsync(ZaltenexDataSource ds, IList<DiaryListItemViewModel> vms)
        {
            Task.Run(async () =>
            {
                var isExtendendBTBPicFieldsEnabled = await Context.DataSource.IsExtendendBTBPicFieldsEnabledAsync();
                IList<DiaryListItemViewModel> vmList;
                lock (Lock)
                {
                    vmList = vms.ToList();
                }
                foreach (var vm in vmList)
                {
                    var diaryRec = vm.DiaryRec;
                    // The mapping is matched by TypeId against the record's Type value as a
                    // string; without a mapping, no field is treated as hidden.
                    var mapping = treeInfo.FieldTypeMappings.Where(m => m.TypeId == diaryRec.Type.Value.ToString()).FirstOrDefault();
                    List<string> hiddenFields = new List<string>();
                    if (mapping != null) hiddenFields = mapping.HiddenFields.ToList();
                    SetThumbUri(vm, isExtendendBTBPicFieldsEnabled, hiddenFields);
                }
            });
        }
        /// <summary>
        /// Candidates are Image1 to Image4, plus Image5 to Image12 when extended fields are
        /// enabled. A field is skipped when its access is NoAccess or its Intern name is hidden.
        /// The first value, in field order, that is non-null with Id above 0 wins: if Image1 is
        /// empty, Image2 is hidden and Image3 has Id 7, Image3 is used.
        /// </summary>
        private void SetThumbUri(DiaryListItemViewModel vm, bool isExtendendBTBPicFieldsEnabled, List<string> hiddenFields)
        {
            DiaryRecord diaryRec = vm.DiaryRec;
            ImageInfo ii = diaryRec.Image1.Value;
            List<Tree3Value<ImageInfo>> tiv = new List<Tree3Value<ImageInfo>>();
            if (diaryRec.Image1.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image1.FieldInfo.Intern))) tiv.Add(diaryRec.Image1);
            if (diaryRec.Image2.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image2.FieldInfo.Intern))) tiv.Add(diaryRec.Image2);
            if (diaryRec.Image3.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image3.FieldInfo.Intern))) tiv.Add(diaryRec.Image3);
            if (diaryRec.Image4.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image4.FieldInfo.Intern))) tiv.Add(diaryRec.Image4);
            if (isExtendendBTBPicFieldsEnabled)
            {
                if (diaryRec.Image5.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image5.FieldInfo.Intern))) tiv.Add(diaryRec.Image5);
                if (diaryRec.Image6.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image6.FieldInfo.Intern))) tiv.Add(diaryRec.Image6);
                if (diaryRec.Image7.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image7.FieldInfo.Intern))) tiv.Add(diaryRec.Image7);
                if (diaryRec.Image8.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image8.FieldInfo.Intern))) tiv.Add(diaryRec.Image8);
                if (diaryRec.Image9.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image9.FieldInfo.Intern))) tiv.Add(diaryRec.Image9);
                if (diaryRec.Image10.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image10.FieldInfo.Intern))) tiv.Add(diaryRec.Image10);
                if (diaryRec.Image11.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image11.FieldInfo.Intern))) tiv.Add(diaryRec.Image11);
                if (diaryRec.Image12.FieldInfo.Access != Tree3Info.Field.AccEnum.NoAccess && !hiddenFields.Any(f => f.Equals(diaryRec.Image12.FieldInfo.Intern))) tiv.Add(diaryRec.Image12);
            }
            ii = tiv.Select(iv => iv.Value).Where(i => (i != null && i.Id > 0)).FirstOrDefault();

            if (ii != null && ii.Id > 0)
            {
                // The preview is 40 in the "Default" view and 100 otherwise. ThumbUri is only
                // reassigned when the path differs, so an unchanged thumbnail does not raise a
                // change.
                var newUri = Context.CurrentSpace.GetLocalUri(ii.GetPreviewRelativePath(ViewName == "Default" ? 40 : 100));
                if (newUri != null)
                {
                    if (vm.ThumbUri == null || newUri.AbsolutePath != vm.ThumbUri.AbsolutePath)
                    {
                        vm.ThumbUri = newUri;
                    }
                }
            }
        }
        /// <summary>
        /// Throws on null user info or tree info. The item gets the delete, duplicate and apply
        /// callbacks and a lambda for ViewName, so it reads the view name when it needs it.
        /// </summary>
        private DiaryListItemViewModel GetDiaryListItemViewModel(Tree3Info ti, UserInfo mi,
                    DiaryRecord diaryRec)
        {
            if (mi == null) throw new ArgumentNullException(nameof(mi));
            if (ti == null) throw new ArgumentNullException(nameof(ti));

            return new DiaryListItemViewModel(Context, ComposedNavigation, gcn,
                      this, diaryRec, mi, new Uri[0],
                      DeleteLocalRecord,
                      DuplicateRecord,
                      ApplyMostRecentValues, () => ViewName, TreeInfo, HPI);
        }
        /// <summary>
        /// After deleting, the whole list is reloaded rather than removing one row.
        /// </summary>
        private async Task DeleteLocalRecord(DiaryRecord diaryRec)
        {
            await diaryManager.DeleteAsync(diaryRec);
            await OnDisruptiveDataChange(null, new EventArgs());
        }
        /// <summary>
        /// Opens the editor for the copy, then regroups, because OpenNewDiaryItem only inserted
        /// into DiaryItems.
        /// </summary>
        private async Task DuplicateRecord(DiaryRecord diaryRec)
        {
            var newDiaryRec = await diaryManager.DuplicateAsync(diaryRec, HPI);
            await OpenNewDiaryItem(newDiaryRec);
            ActualiseGroups();
        }
        private Task ApplyMostRecentValues(DiaryRecord diaryRec)
        {
            return diaryManager.ApplyMostRecentValues(diaryRec);
        }

        /// <summary>
        /// Each source item is duplicated CountToCreate times with the given date and the current
        /// member, so source counts of 2 and 0 make two records. New records get SaveAsync hooked.
        /// They go into the group whose key has the same calendar day as the first new record, or
        /// into a new group at the front, and ActualiseGroups then rebuilds all groups from
        /// DiaryItems.
        /// </summary>
        public async Task AddDiaryItems(List<DiaryListItemViewModel> DVM, DateTime date)
        {
            var pd = dserv.ShowWaitSpinner("Daten werden geladen", "");
            var newItems = new List<DiaryListItemViewModel>();
            foreach (var diaryRec in DVM)
            {
                for (var i = 0; i < diaryRec.CountToCreate; i++)
                {
                    var dr = await diaryManager.DuplicateAsync(diaryRec.DiaryRec, diaryRec.DiaryRec.Type.Value, HPI.MemberId, date);
                    dr.ModifiedAsync += SaveAsync;
                    newItems.Add(GetDiaryListItemViewModel(TreeInfo, ui, dr));
                }
            }
            if (newItems.Count > 0)
            {
                DiaryItems.AddRange(newItems);
                DateTime? recDate = newItems[0].DiaryRec.Date.Value;
                var grp = DiaryItemsGroups.FirstOrDefault(g => g.Key.Date == recDate.Value.Date);
                if (grp != null)
                {
                    grp.AddRange(newItems);
                }
                else
                {
                    var ng = new DateGroup<DiaryListItemViewModel>(recDate.Value, newItems, copyGroup);
                    DiaryItemsGroups.Insert(0, ng);
                }

                ActualiseGroups();
            }
            dserv.CloseWaitSpinner(pd);
        }
    }
}
