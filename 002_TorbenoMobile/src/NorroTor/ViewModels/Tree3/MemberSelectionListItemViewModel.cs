/*
 * Row view model for one user in a member picker, showing the user's id, name and role. Selecting
 * the row passes the chosen id to the callback given by the owner, then navigates back.
 */
using System;
using System.Windows.Input;
using Cirrious.MvvmCross.ViewModels;

namespace Torbeno.Mobile.NorroTor.ViewModels.Tree3
{
    public class MemberSelectionListItemViewModel : PropertyChangedBase
    {
        private Torbeno.UserItem Item;

        private IFragmentNavigationService Navigation;

        public int Id => Item.Id;
        public string Title => Item.Name;
        public string Role => Item.Role;

        public MemberSelectionListItemViewModel(
            IFragmentNavigationService navigation,
            Torbeno.UserItem item,
            Action<int?> setValue
        )
        {
            Item = item;
            Navigation = navigation;
            SetValue = setValue;
        }

        protected Action<int?> SetValue;

        /// <summary>
        /// An Id of 0 is passed as null, which lets a zero-id row clear the value. The value is set
        /// before GoBack, so the previous screen already has it when it returns.
        /// </summary>
        public void Select()
        {
            if (Id == 0)
                SetValue(null);
            else
                SetValue(Id);

            Navigation.GoBack();
        }

        /// <summary>
        /// Each read of the property creates a new command that wraps Select.
        /// </summary>
        public ICommand SelectCommand => new MvxCommand(Select);

        private string _RowColor;

        public string RowColor
        {
            get { return _RowColor; }
            set
            {
                _RowColor = value;
                this.NotifyOfPropertyChange(() => RowColor);
            }
        }
    }
}
