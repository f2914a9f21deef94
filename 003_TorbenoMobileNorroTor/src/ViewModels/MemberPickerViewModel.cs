/*
 * Presents the users of MemberInfo as a selectable list that can be filtered by search text. Each
 * change to SearchText rebuilds Members from all users, keeping those whose name or role contains
 * the text, ignoring case. It then recolours the rows so the entry matching the stored member
 * identifier stands out. The constructor rejects invalid user info before storing anything.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
  public class MemberPickerViewModel : MemberPickerViewModelBase
  {
        
        private string _searchText;
        private UserInfo memberInfo;
        private int? MemberIdentifier;
        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                _searchText = value;
                NotifyOfPropertyChange(() => SearchText);
                this.ValueSearch_Changed();
            }
        }
        public MemberPickerViewModel(AppContext context, IFragmentNavigationService navigation, UserInfo memberInfo, int? memberIdentifier, Action<int?> setValue, string title)
            : base(context, navigation, memberInfo, memberIdentifier, setValue, title)
        {
            this._searchText = "";
            // Throws ArgumentException before any field is stored when the user info fails
            // IsValidUserInfo.
            if (!IsValidUserInfo(memberInfo)) { throw new ArgumentException("Invalid user info/list", "userInfo"); }
            this.memberInfo = memberInfo;
            // MemberIdentifier must be assigned before SearchText below, because the SearchText
            // setter runs ValueSearch_Changed, which colours rows by MemberIdentifier.
            this.MemberIdentifier = memberIdentifier;
            // Assigning through the setter fills Members with the full, unfiltered list during
            // construction.
            this.SearchText = "";
            // A separate property, searchText, holds only the localized label for the search
            // field; the filter text lives in SearchText.
            this.searchText = context.Tr("Search", "Suche", "Recherche");
            // A null or empty title falls back to "Option", followed by the localized word for
            // choose.
            Title = (string.IsNullOrEmpty(title) ? "Option" : title) + " " + context.Tr("choose", "auswählen", "choisir");
        }
        public string searchText { get; private set; }
        private void SetSelectedValue(int? memberIdentifier)
        {
            var members = MemberInfo.Users;
            Members = new BindableCollection<MemberSelectionListItemViewModel>(members.Select((r) => new MemberSelectionListItemViewModel(Navigation, r, SetValue)));
            ApplyRowColors(memberIdentifier);
        }

        /// <summary>
        /// A null identifier highlights the member with Id 0. For example, with identifier 5 the
        /// member whose Id is 5 gets "#444444" and every other row gets "#181C20".
        /// </summary>
        private void ApplyRowColors(int? memberIdentifier)
        {
            if (Members != null)
            {
                foreach (var m in Members)
                {
                    if ((memberIdentifier == null && m.Id == 0) || (memberIdentifier != null && m.Id == (int)memberIdentifier))
                    {
                        m.RowColor = "#444444";
                    }
                    else
                    {
                        m.RowColor = "#181C20";
                    }
                }
            }
        }

        private void menuItemReset_Click(object sender, EventArgs e)
    {
    }

    private void ValueSearch_Changed()
    {
        var members = MemberInfo.Users;
        if (!String.IsNullOrEmpty(SearchText))
        {
            // A user matches when the text occurs anywhere in Name or Role, ignoring case; for
            // example, "mei" matches a name that contains "Mei".
            var found = members.Where(m => m.Name.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                m.Role.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            Members = new BindableCollection<Tree3.MemberSelectionListItemViewModel>(found.Select((r) => new Tree3.MemberSelectionListItemViewModel(Navigation, r, SetValue)));
        }
        else
        {
            Members = new BindableCollection<Tree3.MemberSelectionListItemViewModel>(members.Select((r) => new Tree3.MemberSelectionListItemViewModel(Navigation, r, SetValue)));
        }
        ApplyRowColors(this.MemberIdentifier);
    }

  }

}
