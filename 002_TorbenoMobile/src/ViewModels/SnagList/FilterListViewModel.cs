using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using static Torbeno.Tree3Info;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using ServiceStack.Text;

namespace Torbeno.Mobile.ViewModels.SnagList
{
    /// <summary>
    /// Screen that builds and edits the defect list filters; each edit is reported to the owner
    /// through onChange.
    /// </summary>
    public class FilterListViewModel : NorroTor.ViewModels.FrameViewModelBase
    {
        protected BindableCollection<FilterInfoBase> Filters;

        IList<SnagRecord> Snags;
        private readonly Func<IList<FilterInfoBase>, Task> onChange;

        private BindableCollection<FilterListItemViewModel> _FilterItems;
        private BindableCollection<Field> _FilterableFields;

        RoomInfo RoomInfo;
        RoomEditViewModel.GetPickerViewModelDelegate GetViewModel;

        public BindableCollection<FilterListItemViewModel> FilterItems
        {
            get => _FilterItems;
            set
            {
                _FilterItems = value;
                NotifyOfPropertyChange(() => FilterItems);
            }
        }

        public BindableCollection<Field> FilterableFields
        {
            get => _FilterableFields;
            set
            {
                _FilterableFields = value;
                NotifyOfPropertyChange(() => FilterableFields);
            }
        }

        /// <summary>
        /// Casts each item to T; an item of another type throws InvalidCastException, and
        /// duplicates collapse into one entry.
        /// </summary>
        static HashSet<T> GetSet<T>(IEnumerable<object> items)
        {
            HashSet<T> set = new HashSet<T>();
            foreach (var item in items)
            {
                set.Add((T)item);
            }
            return set;
        }

        public static IList<Pair<int?>> GetPairs(Tree3Value<int?> tv)
        {
            return Tree3Extensions.GetIntegerOptions(tv.FieldInfo);
        }

        public static IList<Pair<string>> GetPairs(Tree3Value<string> tv)
        {
            return tv.FieldInfo.GetStringOptions();
        }

        public bool IsEnabledSnagFeedback { get; protected set; }
        /// <summary>
        /// When filters is null, a fresh set is derived from the first snag; when snags is empty,
        /// Filters and FilterItems stay unset and the screen shows no filters.
        /// </summary>
        public FilterListViewModel(AppContext context, Tree3Info treeInfo, IList<SnagRecord> snags
            , IList<FilterInfoBase> filters
            , Func<IList<FilterInfoBase>, Task> onChange
            , IFragmentNavigationService navigation
            , RoomInfo roomInfo
            , RoomEditViewModel.GetPickerViewModelDelegate getViewModel
            , bool isEnabledSnagFeedback)
            : base(context, navigation)
        {
            IsEnabledSnagFeedback= isEnabledSnagFeedback;

            this.RoomInfo = roomInfo;
            GetViewModel = getViewModel;

            Snags = snags;
            // Runs before onChange is assigned, so a property change raised while the item view
            // models are built would find onChange still null.
            InitializeList(snags, filters);

            this.onChange = onChange;

            ButtonsInternal = new BindableCollection<ApplicationBarIconButton>();


            var buttonOk = new ApplicationBarIconButton {
                IconUri = new Uri("Content/Icons/check.png", UriKind.Relative),
                Text = context.Tr("Apply", "Übernehmen", "Appliquer")
            };
            buttonOk.Click += buttonDoneFilters_Click;
            ButtonsInternal.Add(buttonOk);

            var buttonClear = new ApplicationBarIconButton {
                IconUri = new Uri("Content/Icons/appbar.delete.png", UriKind.Relative),
                Text = context.Tr("Reset", "Zurücksetzen", "Clair")
            };
            buttonClear.Click += buttonResetFilters_Click;
            ButtonsInternal.Add(buttonClear);

            Title = context.Tr("Filter", "Filter", "Filtre");
        }

        /// <summary>
        /// Existing filters are reused as given; only a null list makes GetFilters build new ones
        /// from the first snag as the sample.
        /// </summary>
        private void InitializeList(IList<SnagRecord> snags, IList<FilterInfoBase> filters)
        {
            var sample = snags.FirstOrDefault();

            if (sample != null) {
                Filters = new BindableCollection<FilterInfoBase>(filters ?? GetFilters(sample, snags));

                var list = Filters.Select(f => {
                    return new FilterListItemViewModel(f, gcn, RoomInfo, GetViewModel, context);
                }).ToList();

                int i = 0;
                foreach (var vm in list) {
                    // Only the first filter hides its spinner and shows the hint; every later one
                    // shows it.
                    if (i == 0) {
                        vm.SpinnerVisibility = Visibility.Collapsed;
                    }
                    else {
                        vm.SpinnerVisibility = Visibility.Visible;
                    }
                    // Every property change on any filter item reapplies the whole filter set, so
                    // the list refreshes on each edit without pressing Apply.
                    vm.PropertyChanged += vm_PropertyChanged;
                    i++;
                }

                FilterItems = new BindableCollection<FilterListItemViewModel>(list);
            }
        }

        /// <summary>
        /// async void: an exception thrown by onChange is not returned to the caller and surfaces
        /// on the synchronization context.
        /// </summary>
        async void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            await onChange(Filters);
        }

        async void buttonResetFilters_Click(object sender, EventArgs e)
        {
            // Reset first tells the owner that there are no filters (null), then rebuilds defaults
            // from the stored snags, so the old selections are dropped.
            if (Filters != null) {
                Filters = null;
                await onChange(null);
                InitializeList(Snags, null);
            }
        }

        /// <summary>
        /// Apply only navigates back; the filters were already applied on every change.
        /// </summary>
        async void buttonDoneFilters_Click(object sender, EventArgs e)
        {
            gcn.GoBack();
        }

        /// <summary>
        /// Builds one filter per field the sample snag exposes. Pick lists come from the sample's
        /// field definitions, but deadline months come from all snags.
        /// </summary>
        public IList<FilterInfoBase> GetFilters(SnagRecord sample, IList<SnagRecord> snags)
        {
            if (sample == null) { throw new ArgumentNullException(nameof(sample)); }

            var picValueStatus = GetPairs(sample.Status);
            // The "Not selected" entry uses 0, which DefaultFilterInt matches only against snags
            // whose value is 0; snags with a null value never match.
            picValueStatus.Add(new Pair<int?>(context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), 0));
            var filterStatus = new FilterInfo<SnagRecord, int?>(sample.Status.Label
                , picValueStatus
                , snag => snag.Status.Value
                , (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2));

            var picValueType = GetPairs(sample.Type);
            picValueType.Add(new Pair<int?>(context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), 0));
            var filterType = new FilterInfo<SnagRecord, int?>(sample.Type.Label
                , picValueType
                , snag => snag.Type.Value
                , (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2));

            // Placeholder room filter with a single empty choice; it is replaced below, and it is
            // added to the list only under the same condition that replaces it.
            FilterInfoBase filterRoom = new FilterInfo<SnagRecord, string>("Raum", new List<Pair<string>>() { new Pair<string>("", "") },
                snag => "",
                (_, a1, a2) => FilterBase.DefaultFilterString(a1, a2));

            if (sample.RoomId.FieldInfo.Access != Field.AccEnum.Prohibited && RoomPickerViewModelBase.IsValidRoomInfo(RoomInfo)) {
                var values = RoomInfo.Rooms.Select(r => new Pair<string>(r.FullName2, r.FullName2)).ToList();
                filterRoom = new FilterInfo<SnagRecord, string>("Raum", "Raum", values,
                    snag => snag.RoomId.Value,
                    (_, a1, a2) => FilterBase.DefaultFilterString(a1, a2));
            }

            var picValueLiable = GetPairs(sample.LiableMemberId);
            picValueLiable.Add(new Pair<int?>(context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), 0));
            var filterLiable = new FilterInfo<SnagRecord, int?>(sample.LiableMemberId.Label
                , picValueLiable
                , snag => snag.LiableMemberId.Value
                , (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2));

            var filterFloor = new FilterInfo<SnagRecord, string>(sample.Floor.Label
                , GetPairs(sample.Floor)
                , snag => snag.Floor.Value
                , (_, a1, a2) => FilterBase.DefaultFilterString(a1, a2));

            var filterPart = new FilterInfo<SnagRecord, string>(sample.Part.Label
                , GetPairs(sample.Part)
                , snag => snag.Part.Value
                , (_, a1, a2) => FilterBase.DefaultFilterString(a1, a2));

            var filterRoomType = new FilterInfo<SnagRecord, string>(sample.RoomType.Label
                , GetPairs(sample.RoomType)
                , snag => snag.RoomType.Value
                , (_, a1, a2) => FilterBase.DefaultFilterString(a1, a2));

            // Deadlines are reduced to the first of their month, made unique and sorted newest
            // first; for example 2024-03-17 and 2024-03-02 both become one entry "2024-03".
            var valuesDates = snags
                .Select(snag => snag.CurrentDeadline.Value)
                .Where(ndt => ndt.HasValue)
                .Select(ndt => ndt.Value)
                .Select(dt => new DateTime(dt.Year, dt.Month, 1))
                .Distinct()
                .OrderByDescending(dt => dt)
                .Select(dt => {

                    DateTime? ndt = dt;

                    return new Pair<DateTime?>(dt.ToString("yyyy-MM", CultureInfo.CurrentCulture), ndt);
                }).ToList();

            // DateTime.MinValue stands for no selection: GetFilter turns it into a null filter key,
            // which matches only snags without a deadline.
            valuesDates.Add(new Pair<DateTime?>(context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), DateTime.MinValue));

            var filterDeadline = new FilterInfo<SnagRecord, DateTime?>(sample.CurrentDeadline.Label
                , valuesDates
                , snag => snag.CurrentDeadline.Value
                , (_, a1, a2) => FilterBase.DefaultFilterDateTime(a1, a2));

            // The bool is compared with snag.Synced, so "geändert" (changed) selects unsynced
            // snags (false).
            Pair<bool?>[] pairsSetLMId = new Pair<bool?>[]
            {
                new Pair<bool?>("geändert", false),
                new Pair<bool?>("nicht geändert", true)
            };
            var filterVisibility = new FilterInfo<SnagRecord, bool?>(context.Tr("Changes", "Änderungen", "Changements")
                , pairsSetLMId
                , snag => snag.Synced
                , (_, a1, a2) => FilterBase.DefaultFilterBoolean(a1, a2));


            // A second status filter is always added first. The first row shows the hint in place
            // of its filter, so status is offered once, and not at all when its access is Prohibited.
            var picValueStatus2 = GetPairs(sample.Status);
            picValueStatus2.Add(new Pair<int?>(context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), 0));
            var filterStatus2 = new FilterInfo<SnagRecord, int?>(sample.Status.Label
                , picValueStatus2
                , snag => snag.Status.Value
                , (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2));

            // The order of additions sets the order on screen, and so which filter has its spinner
            // hidden.
            List<FilterInfoBase> filters = new List<FilterInfoBase>();
            filters.Add(filterStatus2);
            if (sample.Status.FieldInfo.Access != Field.AccEnum.Prohibited) {
                filters.Add(filterStatus);
            }

            if (sample.Type.FieldInfo.Access != Field.AccEnum.Prohibited) {
                filters.Add(filterType);
            }

            // Priority, creator, cost category and trade are offered only if the record's field
            // set contains the named column.
            if (sample.FieldExists("Char020")) {
                if (sample.Priority.FieldInfo.Access != Field.AccEnum.Prohibited) {
                    var picValuePriority = GetPairs(sample.Priority);
                    picValuePriority.Add(new Pair<int?>(context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), 0));
                    var filterPriority = new FilterInfo<SnagRecord, int?>(sample.Priority.Label
                        , picValuePriority
                        , snag => snag.Priority.Value
                        , (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2));
                    filters.Add(filterPriority);
                }
            }

            if (sample.RoomId.FieldInfo.Access != Field.AccEnum.Prohibited && RoomPickerViewModelBase.IsValidRoomInfo(RoomInfo)) {
                filters.Add(filterRoom);
            }

            if (sample.LiableMemberId.FieldInfo.Access != Field.AccEnum.Prohibited) {
                filters.Add(filterLiable);
            }

            if (sample.FieldExists("Int002")) {
                if (sample.CreatorMemberId.FieldInfo.Access != Field.AccEnum.Prohibited) {
                    var picValueCreator = GetPairs(sample.CreatorMemberId);
                    picValueCreator.Add(new Pair<int?>(context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), 0));
                    var filterCreator = new FilterInfo<SnagRecord, int?>(sample.CreatorMemberId.Label
                        , picValueCreator
                        , snag => snag.CreatorMemberId.Value
                        , (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2));
                    filters.Add(filterCreator);
                }
            }

            if (sample.Floor.FieldInfo.Access != Field.AccEnum.Prohibited) {
                filters.Add(filterFloor);
            }

            if (sample.Part.FieldInfo.Access != Field.AccEnum.Prohibited) {
                filters.Add(filterPart);
            }

            if (sample.RoomType.FieldInfo.Access != Field.AccEnum.Prohibited) {
                filters.Add(filterRoomType);
            }

            if (sample.InitialDeadline.FieldInfo.Access != Field.AccEnum.Prohibited) {
                filters.Add(filterDeadline);
            }

            filters.Add(filterVisibility);

            // Feedback is controlled by the feature flag and the field's IsFilterField, not by
            // Access.
            if (IsEnabledSnagFeedback && sample.FeedbackTyp.FieldInfo.IsFilterField) {
                var valuesFeedbackTyp = GetPairs(sample.FeedbackTyp);
                valuesFeedbackTyp.Add(new Pair<int?>(context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), 0));
                var filterFeedbackTyp = new FilterInfo<SnagRecord, int?>(
                    sample.FeedbackTyp.Label,
                    valuesFeedbackTyp, (viewModel) => { return viewModel.FeedbackTyp.Value; },
                    (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2)
                );
                
                filters.Add(filterFeedbackTyp);

                      
            }
            if (sample.FieldExists("Char021")) {
                if (sample.CostsCats.FieldInfo.Access != Field.AccEnum.Prohibited) {
                    var picCostsCats = GetPairs(sample.CostsCats);
                    picCostsCats.Add(new Pair<int?>(context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), 0));
                    var filterCostsCats = new FilterInfo<SnagRecord, int?>(sample.CostsCats.Label
                        , picCostsCats
                        , snag => snag.CostsCats.Value
                        , (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2));
                    filters.Add(filterCostsCats);
                }
            }
            if (sample.FieldExists("Char140")) {
                if (sample.Gewerk.FieldInfo.Access != Field.AccEnum.Prohibited) {
                    var picGewerk = GetPairs(sample.Gewerk);
                    picGewerk.Add(new Pair<int?>(context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), 0));
                    var filterGewerk = new FilterInfo<SnagRecord, int?>(sample.Gewerk.Label
                        , picGewerk
                        , snag => snag.Gewerk.Value
                        , (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2));
                    filters.Add(filterGewerk);
                }
            }

            return filters;
        }
    }
}
