using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using static Torbeno.Tree3Info;

namespace Torbeno.Mobile.ViewModels.SnagList
{
    /// <summary>
    /// Wraps one filterable field: its option pairs, how to read the key from a record, and how to
    /// compare a chosen key with that record key.
    /// </summary>
    public class FilterInfo<TRecord, TKey> : FilterInfoBase
    {
        private Func<TRecord, TKey, TKey, bool> Include;
        private Func<TRecord, TKey> KeySelector;

        public FilterInfo(string name, IList<Pair<TKey>> pairs, Func<TRecord, TKey> keySelector, Func<TRecord, TKey, TKey, bool> include)
        {
            Include = include;
            KeySelector = keySelector;
            Pairs = pairs.Select(p => (PairBase)p).ToList();
            Name = name;
        }

        public FilterInfo(string name, string type, IList<Pair<TKey>> pairs, Func<TRecord, TKey> keySelector, Func<TRecord, TKey, TKey, bool> include)
        {
            Include = include;
            KeySelector = keySelector;
            Pairs = pairs.Select(p => (PairBase)p).ToList();
            Name = name;
            Type = type;
        }

        /// <summary>
        /// Builds one filter per selected pair in Value. If nothing is selected, the list is empty.
        /// </summary>
        public override List<FilterBase> GetFilter()
        {

            List<FilterBase> filterBases = new List<FilterBase>();
            if (Value != null)
            {
                foreach (var p in Value)
                {
                    // Cast to TKey before the type check, so a pair whose key type differs from
                    // TKey throws here.
                    TKey val = (TKey)p.KeyValue;
                    // Month filters carry DateTime.MinValue as the no-selection value. It still
                    // yields a filter, but with a default key, so the include function gets null
                    // rather than a month.
                    if (p is Pair<DateTime?> pdt)
                    {
                        var dt = (DateTime?)p.KeyValue;
                        if (dt.HasValue && dt.Value == DateTime.MinValue)
                        {
                            // The include delegate receives the filter key first and the record's
                            // own key second.
                            Filter2<TRecord, TKey> f = new Filter2<TRecord, TKey>(default, (TRecord item, TKey v) => Include(item, v, KeySelector(item)));
                            filterBases.Add(f);
                        }
                        else if (val != null)
                        {
                            Filter2<TRecord, TKey> f = new Filter2<TRecord, TKey>(val, (TRecord item, TKey v) => Include(item, v, KeySelector(item)));
                            filterBases.Add(f);
                        }
                    }
                    else if (val != null)
                    {
                        Filter2<TRecord, TKey> f = new Filter2<TRecord, TKey>(val, (TRecord item, TKey v) => Include(item, v, KeySelector(item)));
                        filterBases.Add(f);
                    }

                }
            }

            return filterBases;
        }
    }

    public class FiltersChangedEventArgs : EventArgs
    {
        public IList<FilterInfoBase> Filters { get; protected set; }

        public FiltersChangedEventArgs(IList<FilterInfoBase> filters)
        {
            Filters = filters;
        }
    }

    /// <summary>
    /// Filter panel for the diary list. Any item change, or the reset button, calls onChange with
    /// the current filters.
    /// </summary>
    public class DiaryFilterListViewModel : FrameViewModelBase
    {
        protected BindableCollection<FilterInfoBase> Filters;
        private IList<DiaryRecord> Diary;

        private readonly Func<IList<FilterInfoBase>, Task> onChange;

        private BindableCollection<FilterListItemViewModel> _FilterItems;
        public BindableCollection<FilterListItemViewModel> FilterItems
        {
            get { return _FilterItems; }
            set
            {
                _FilterItems = value;
                NotifyOfPropertyChange(() => FilterItems);
            }
        }

        private BindableCollection<Field> _FilterableFields;
        public BindableCollection<Field> FilterableFields
        {
            get { return _FilterableFields; }
            set
            {
                _FilterableFields = value;
                NotifyOfPropertyChange(() => FilterableFields);
            }
        }


        private static HashSet<T> GetSet<T>(IEnumerable<object> items)
        {
            HashSet<T> set = new HashSet<T>();
            foreach (var item in items) set.Add((T)item);
            return set;
        }

        public static IList<Pair<int?>> GetPairs(Tree3Value<int?> tv)
        {
            return tv.FieldInfo.GetIntegerOptions();
        }

        public static IList<Pair<String>> GetPairs(Tree3Value<String> tv)
        {
            return tv.FieldInfo.GetStringOptions();
        }

        public DiaryFilterListViewModel(AppContext context, Tree3Info treeInfo, IList<DiaryRecord> diary, IList<FilterInfoBase> filters, Func<IList<FilterInfoBase>, Task> onChange, IFragmentNavigationService navigation) : base(context, navigation)
        {
            // Diary is kept so that a reset can rebuild the default filters from the same records.
            this.Diary = diary;
            // The call runs before onChange is assigned, which is fine because no item change can
            // fire until the items exist.
            InitializeList(diary, filters);
            this.onChange = onChange;

            ButtonsInternal = new BindableCollection<ApplicationBarIconButton>();
            var button = new ApplicationBarIconButton
            {
                IconUri = new Uri("Content/Icons/appbar.delete.png", UriKind.Relative),
                Text = context.Catalog.GetString("Zurücksetzen")
            };

            button.Click += buttonResetFilters_Click;
            ButtonsInternal.Add(button);

            Title = "Filter";
        }

        void InitializeList(IList<DiaryRecord> diary, IList<FilterInfoBase> filters)
        {

            // With an empty diary nothing is built, so Filters and FilterItems stay unset and
            // reset does nothing.
            var sampleItem = diary.FirstOrDefault();
            if (sampleItem != null)
            {

                // Filters passed in by the caller take precedence over defaults built from the
                // first record.
                Filters = new BindableCollection<FilterInfoBase>(filters ?? GetFilters(sampleItem, diary));

                var items = Filters.Select(f => new FilterListItemViewModel(f, null, null, null, context: context)).ToList();

                int i = 0;
                foreach (var vm in items)
                {
                    // The first item hides its spinner and shows the hint. GetFilters always puts
                    // the fixed type filter first.
                    if (i == 0)
                    {
                        vm.SpinnerVisibility = Visibility.Collapsed;
                    }
                    else
                    {
                        vm.SpinnerVisibility = Visibility.Visible;
                    }
    
                    vm.PropertyChanged += vm_PropertyChanged;
                    i++;
                }

                FilterItems = new BindableCollection<FilterListItemViewModel>(items);
            }
        }

        /// <summary>
        /// async void: an exception from onChange is not returned to the event source.
        /// </summary>
        async void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            await onChange(Filters);
        }

        async void buttonResetFilters_Click(object sender, EventArgs e)
        {
            // Clears the filters, tells the caller with null, then rebuilds the defaults from
            // Diary.
            if (Filters != null)
            {
                Filters = null;
                await onChange(null);
                InitializeList(Diary, null);
            }
        }

        /// <summary>
        /// Options and labels come from the first record's field info. The field access rules are
        /// also read only from that record, so every record is taken to share the same fields.
        /// </summary>
        public IList<FilterInfoBase> GetFilters(DiaryRecord sample, IList<DiaryRecord> diary)
        {

            // Only null is checked; diary is used as given.
            if (sample == null) throw new ArgumentNullException("sample");

            // Groups dated records by the first day of their month, newest first; records with no
            // date add no option. Example: dates 2023-03-14 and 2023-03-02 give a single option
            // "2023-03".
            var yearmonthOptions = diary.Select(diaryRec => diaryRec.Date.Value).Where(ndt => ndt.HasValue).Select(ndt => ndt.Value).Select(dt => new DateTime(dt.Year, dt.Month, 1)).Distinct().OrderByDescending(dt=>dt).Select(dt => new Pair<DateTime?>(dt.ToString("yyyy-MM", CultureInfo.CurrentCulture), new DateTime?(dt))).ToList();

            // The DateTime.MinValue option stands for no selection and is handled apart from real
            // months in FilterInfo.GetFilter.
            yearmonthOptions.Add(new Pair<DateTime?>("Keine Auswahl", new DateTime?(DateTime.MinValue)));

            var filterDate = new FilterInfo<DiaryRecord, DateTime?>(sample.Date.Label, yearmonthOptions, (diaryRec) => diaryRec.Date.Value, (_, a1, a2) => FilterBase.DefaultFilterDateTime(a1, a2)); ;
            var pairs = GetPairs(sample.Type);
            // GetPairs builds a fresh option list on each call, so Add changes only this filter's
            // options.
            pairs.Add(new Pair<Int32?>("Keine Auswahl", new int?(0)));
            var filterType = new FilterInfo<DiaryRecord, Int32?>(sample.Type.Label, pairs, (diaryRec) => diaryRec.Type.Value, (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2));

            var pairscreator = GetPairs(sample.Creator);
            pairscreator.Add(new Pair<Int32?>("Keine Auswahl", new int?(0)));
            var filterCreator = new FilterInfo<DiaryRecord, Int32?>(sample.Creator.Label, pairscreator, (diaryRec) => diaryRec.Creator.Value, (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2));

            var pairsresponsible = GetPairs(sample.LiableMemberId);
            pairsresponsible.Add(new Pair<Int32?>("Keine Auswahl", new int?(0)));
            var filterResponsible = new FilterInfo<DiaryRecord, Int32?>(sample.LiableMemberId.Label, pairsresponsible, (diaryRec) => diaryRec.LiableMemberId.Value, (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2));
            // String filters get no "Keine Auswahl" entry, unlike the integer ones.
            var filterElement = new FilterInfo<DiaryRecord, String>(sample.BuildingElement.Label, GetPairs(sample.BuildingElement), (diaryRec) => diaryRec.BuildingElement.Value, (_, a1, a2) => FilterBase.DefaultFilterStringArray(a1, a2));
            var filterLevel = new FilterInfo<DiaryRecord, String>(sample.Level.Label, GetPairs(sample.Level), (diaryRec) => diaryRec.Level.Value, (_, a1, a2) => FilterBase.DefaultFilterStringArray(a1, a2));
            var filterArea = new FilterInfo<DiaryRecord, String>(sample.Area.Label, GetPairs(sample.Area), (diaryRec) => diaryRec.Area.Value, (_, a1, a2) => FilterBase.DefaultFilterStringArray(a1, a2));
            // Synced false counts as "geändert" and true as "nicht geändert".
            var filterSync = new FilterInfo<DiaryRecord, Boolean?>("Änderungen", new[]
            {
                new Pair<Boolean?>("geändert", new bool?(false)),
                new Pair<Boolean?>("nicht geändert", new bool?(true))
            }, (diaryRec) => new bool?(diaryRec.Synced), (_, a1, a2) => FilterBase.DefaultFilterBoolean(a1, a2));

            var pairsFilterType = GetPairs(sample.Type);
            pairsFilterType.Add(new Pair<Int32?>("Keine Auswahl", new int?(0)));

            // Added whatever the field access; it stands first, where the hint is shown in place of
            // its filter.
            var filterTypeNotRemovable = new FilterInfo<DiaryRecord, Int32?>(sample.Type.Label, pairsFilterType, (diaryRec) => diaryRec.Type.Value, (_, a1, a2) => FilterBase.DefaultFilterInt(a1, a2)); ;

            List<FilterInfoBase> filters = new List<FilterInfoBase>();

            filters.Add(filterTypeNotRemovable);

            // Filters for read-only fields are left out. The change-state filter is always added.
            if (sample.Date.FieldInfo.Access != Field.AccEnum.ReadOnly) filters.Add(filterDate);
            if (sample.Type.FieldInfo.Access != Field.AccEnum.ReadOnly) filters.Add(filterType);
            if (sample.Creator.FieldInfo.Access != Field.AccEnum.ReadOnly) filters.Add(filterCreator);
            if (sample.LiableMemberId.FieldInfo.Access != Field.AccEnum.ReadOnly) filters.Add(filterResponsible);
            if (sample.BuildingElement.FieldInfo.Access != Field.AccEnum.ReadOnly) filters.Add(filterElement);
            if (sample.Level.FieldInfo.Access != Field.AccEnum.ReadOnly) filters.Add(filterLevel);
            if (sample.Area.FieldInfo.Access != Field.AccEnum.ReadOnly) filters.Add(filterArea);
            filters.Add(filterSync);

            return filters;
        }
    }
}
