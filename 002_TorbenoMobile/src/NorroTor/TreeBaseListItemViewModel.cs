/*
 * Bindable list row for one TreeBaseItemInfo. The item's Name serves as both short and long name
 * and its Num as the internal id. The row color starts from the context's phone background color.
 * Edit builds a TreeBaseEditViewModel for the item and opens it through fragment navigation.
 */
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Torbeno.Mobile.NorroTor
{
    public class TreeBaseListItemViewModel : PropertyChangedBase, IDisposable
    {
        TreeBaseEditViewModel EditViewModel;

        TreeBaseListViewModel _Parent;

        AppContext Context;
        IFragmentNavigationService FragmentNavigation;
        IComposedNavigationService Navigation;

        string _RowColor;
        Uri _ThumbUri;
        /// <summary>
        /// Read-only source for every displayed value; it is handed unchanged to the editor in
        /// Edit.
        /// </summary>
        readonly TreeBaseItemInfo info;

        public TreeBaseListViewModel Parent { get { return _Parent; } set { _Parent = value; NotifyOfPropertyChange(() => Parent); } }

        public string RowColor { get { return _RowColor; } set { _RowColor = value; NotifyOfPropertyChange(() => RowColor); } }

        public Uri ThumbUri { get { return _ThumbUri; } set { _ThumbUri = value; NotifyOfPropertyChange(() => ThumbUri); } }

        public string NameShort
        {
            get
            {
                return info.Name;
            }
        }
        public string NameLong
        {
            get
            {
                return info.Name;
            }
        }

        public static int? ToInt(string s)
        {
            if (int.TryParse(s, out var i)) return i;
            return null;
        }

        public string InternalId { get { return info.Num; } }

        public TreeBaseListItemViewModel(AppContext context,
            IComposedNavigationService navigation, 
            IFragmentNavigationService fragmentNavigation,
            TreeBaseListViewModel parentViewModel,
            TreeBaseItemInfo info)
        {
            Context = context;
            FragmentNavigation = fragmentNavigation;
            Navigation = navigation;
            Parent = parentViewModel;
            RowColor = Context.PhoneBackgroundColor;
            this.info = info;
        }
		bool Navigating;
        /// <summary>
        /// Edit is synchronous, so the Navigating flag is true only while Go runs and blocks only
        /// calls that re-enter Edit during that time.
        /// </summary>
        public void Edit()
        {
            if (Navigating) return;
            Navigating = true;
            EditViewModel = new TreeBaseEditViewModel(Context, FragmentNavigation, info);
            
            FragmentNavigation.Go(EditViewModel);
            Navigating = false;
        }

		/// <summary>
		/// Sets RowColor to the string form of dark gray, then waits one second without setting it
		/// back.
		/// </summary>
		public async Task FlashRow() { RowColor = System.Windows.Media.Colors.DarkGray.ToString(); await Task.Delay(1000); }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The thumbnail is cleared on every call; the finalizer is suppressed only when disposing
        /// is true, as it is from Dispose().
        /// </summary>
        private void Dispose(bool disposing)
        {
            ThumbUri = null;

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
    }
}
