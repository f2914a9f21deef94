/*
 * Groups the users of a UserInfo under their header entries and filters those groups by search
 * text. OnActivate turns the flat user array into one Group per header name, each holding
 * MemberListItemViewModel rows and the space's tab color, and stores the groups in Members.
 * ValueSearch_Changed then derives MemberSearchBase from Members, either as the same collection or
 * as a filtered copy; setting SearchText, ClearSearch and DoSearch all rerun it. The other generic
 * classes are list-based containers that keep a key next to their items for grouped binding.
 */
using System;
using System.Windows.Input;
using Torbeno;
using Torbeno.Mobile.NorroTor.ViewModels;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using Cirrious.MvvmCross.ViewModels;
using AngleSharp.Html;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    /// <summary>
    /// Group3 with a string key; the color is passed straight through.
    /// </summary>
    public class Group<T> : Group3<string, T>
    {
        public Group(string key, IEnumerable<T> items, string color) : base(key, items, color)
        { }
    }

    /// <summary>
    /// A group keyed by date that can show its calendar week and date and hand its items to a
    /// callback.
    /// </summary>
    public class DateGroup<T> : Group2<DateTime, T>
    {
        private Action<DateTime, IEnumerable<T>> _copyItems;
        public string CalendarWeek
        {
            get
            {
                var dtfi = System.Globalization.DateTimeFormatInfo.CurrentInfo;
                var cal = dtfi.Calendar;
                // The week number follows the current culture's calendar, week rule and first day
                // of week, so one date can give different numbers under different cultures.
                return "KW " + cal.GetWeekOfYear(Key, dtfi.CalendarWeekRule, dtfi.FirstDayOfWeek).ToString();
            }
        }

        public string KeyAsDateString
        {
            get
            {
                // DateTime.MinValue is shown as an empty string rather than as a date.
                if (Key == DateTime.MinValue) return "";
                else return Key.ToString("dd.MM.yyyy");
            }
        }

        public DateGroup(DateTime key, IEnumerable<T> items, Action<DateTime, IEnumerable<T>> copyItems) : base(key, items)
        {
            _copyItems = copyItems;
        }

        public void Copy()
        {
            // The callback receives the key together with a snapshot list of the current items.
            _copyItems(Key, this.ToList());
        }

        public ICommand CopyCommand
        {
            get { return new MvxCommand(Copy); }
        }
    }

    /// <summary>
    /// The items are copied into the list at construction; the key is read-only afterwards.
    /// </summary>
    public class Group2<TKey, T> : List<T>
    {
        public TKey Key { get; private set; }

        public Group2(TKey key, IEnumerable<T> items) : base(items)
        {
            Key = key;
        }
    }

    public class Group3<TKey, T> : List<T>
    {
        public TKey Key { get; private set; }
        /// <summary>
        /// The constructor always overwrites this initializer, so Color is whatever the caller
        /// passes, null included.
        /// </summary>
        public string Color { get; set; } = "#FF8800";

        public Group3(TKey key, IEnumerable<T> items, string color) : base(items)
        {
            Key = key;
            Color = color;
        }
    }

    public class MemberListViewModel : FrameViewModelBase
    {
        private UserInfo ui ;
        /// <summary>
        /// Holds all groups. When the search is empty, MemberSearchBase is this same instance.
        /// </summary>
        private ObservableCollection<Group<MemberListItemViewModel>> _Members;
        private AppContext Context;
        private ObservableCollection<Group<MemberListItemViewModel>> _MemberSearchBase;

        public ObservableCollection<Group<MemberListItemViewModel>> Members
        {
            get { return _Members; }
            set
            {
                _Members = value;
                NotifyOfPropertyChange(() => Members);
            }
        }

        public ObservableCollection<Group<MemberListItemViewModel>> MemberSearchBase
        {
            get { return _MemberSearchBase; }
            set
            {
                _MemberSearchBase = value;
                NotifyOfPropertyChange(() => MemberSearchBase);
            }
        }

        public MemberListViewModel(
            AppContext context,
            IFragmentNavigationService navigation,
            UserInfo Ui)
            : base(context, navigation, context.Tr("Members", "Mitglieder", "Membres" ))
        {
            ui = Ui;
            Context = context;
        }

        protected override void OnActivate()
        {
            if (ui != null && ui.Users != null) {
                var color = Context.CurrentSpace.GetTabHostSelectedBackgroundColor();
                // Each user's header is the nearest earlier user with Level 0, because
                // Reverse().Skip(Length - i) drops the user at i and every later one. For Levels
                // [0,1,1,0,1] at i=2, the reversed indexes are 4,3,2,1,0; skipping three leaves
                // 1,0, and index 0 is the header. Level-0 users, and users with no earlier header,
                // get null and are removed by the Where. Groups are keyed by header name, with
                // blank names becoming "#", sorted by key, and all given the same color.
                var b = ui.Users.Select((u, i) => new
                            { u = u, headerUser = u.Level > 0 ? ui.Users.Reverse().Skip(ui.Users.Length - i).FirstOrDefault(u2 => u2.Level == 0) : null })
                            .Where(u => u.headerUser != null).GroupBy(o => o?.headerUser != null ? (string.IsNullOrWhiteSpace(o.headerUser.Name) ? "#" : o.headerUser.Name) : "#", o => new MemberListItemViewModel(Context, this.gcn, o.u))
                            .OrderBy(g => g.Key).Select(g => new Group<MemberListItemViewModel>(g.Key, g, color)).ToList();

                Members = new ObservableCollection<Group<MemberListItemViewModel>>(b);

                // Reapplies any pending search text to the newly built groups.
                ValueSearch_Changed();
            }
            base.OnActivate();
        }

        private string _searchText = "";
        public string SearchText { 
            get => _searchText; 
            set
            {
                _searchText = value;
                NotifyOfPropertyChange(() => SearchText);

                ValueSearch_Changed();
            }
        }


        public void Detail(MemberListItemViewModel mdvm)
        {
            this.gcn.Go(new MemberDetailViewModel(context, this.gcn, mdvm.UserHtml));
        }

        public ICommand DetailCommand
        {
            get { return new MvxCommand<MemberListItemViewModel>(Detail); }
        }

        public void GoToStart()
        {
            ShowViewModel<MembersContainerViewModel>();
        }

        private void ClearSearch()
        {
            SearchText = "";

            ValueSearch_Changed();
        }

        private void DoSearch()
        {
            ValueSearch_Changed();
        }

        public ICommand ClearSearchCommand
        {
            get
            {
                return new MvxCommand(ClearSearch);
            }

        }

        public ICommand DoSearchCommand
        {
            get
            {
                return new MvxCommand(DoSearch);
            }
        }

        /// <summary>
        /// Does nothing until OnActivate has set Members. With search text, it builds a new group
        /// for each original group, keeping key and color but only the matching rows, and drops
        /// groups with no match; groups A (2 matches) and B (none) give just A. Members itself is
        /// never changed.
        /// </summary>
        private void ValueSearch_Changed()
        {
            if (Members != null)
            {
                if (!string.IsNullOrEmpty(SearchText))
                {
                    IEnumerable<MemberListItemViewModel> baseSelect = Members.SelectMany(m => m.Select(d => d));
                    List<Group<MemberListItemViewModel>> res = new List<Group<MemberListItemViewModel>>();
                    foreach(var g in Members)
                    {
                        var key = g.Key;
                        var col = g.Color;
                        var members = g.Where(m => m.isMatch(SearchText));
                        if (members.Count() > 0)
                            res.Add(new Group<MemberListItemViewModel>(key, members, col));
                    }
                    MemberSearchBase = new ObservableCollection<Group<MemberListItemViewModel>>(res);
                }
                else
                {
                    MemberSearchBase = Members;
                }
            }
        }
    }
 
    /// <summary>
    /// Exposes an IGrouping through a List type. Enumeration is delegated to the wrapped grouping.
    /// Equality and hashing use only Key, so two wrappers with equal keys compare equal whatever
    /// their items.
    /// </summary>
    public class PublicGrouping<TKey, TElement>
            : List<TElement>, IGrouping<TKey, TElement>
        {
            private readonly IGrouping<TKey, TElement> _internalGrouping;

            public PublicGrouping(IGrouping<TKey, TElement> internalGrouping)
            {
                _internalGrouping = internalGrouping;
            }

            public override bool Equals(object obj)
            {
                if (obj is PublicGrouping<TKey, TElement> other)
                    return this.Key.Equals(other.Key);
                return false;
            }

            public override int GetHashCode()
            {
                return this.Key.GetHashCode();
            }

            public TKey Key
            {
                get
                {
                    return _internalGrouping.Key;
                }
            }

            public IEnumerator<TElement>
                   GetEnumerator()
            {
                return _internalGrouping.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return _internalGrouping.GetEnumerator();
            }
        }
}
