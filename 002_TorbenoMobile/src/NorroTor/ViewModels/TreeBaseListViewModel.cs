/*
 * Shows the records of one tree base list. The first activation wraps each record dictionary in a
 * TreeBaseItemInfo and a list item view model, and later activations with an empty list show a
 * message instead. TabChangedData is a small holder for a tab name.
 */
using Torbeno.Mobile.Data;
using System;
using System.Linq;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class TreeBaseListViewModel : FrameViewModelBase
    {
        private IComposedNavigationService ComposedNavigation;

        public string ViewName
        {
            get
            {
                return _ViewName;
            }
            set
            {
                _ViewName = value;
                NotifyOfPropertyChange(() => ViewName);
            }
        }

        private readonly object Lock = new object();
        /// <summary>
        /// ViewName stays "Default" until it is set.
        /// </summary>
        private string _ViewName = "Default";

        private readonly Torbeno.Interface.TreeBaseList tbl;

        private System.Windows.Visibility _HintTextVisibility;
        public System.Windows.Visibility HintTextVisibility
        {
            get
            {
                return _HintTextVisibility;
            }
            set
            {
                _HintTextVisibility = value;
                NotifyOfPropertyChange(() => HintTextVisibility);
            }
        }

        private BindableCollection<TreeBaseListItemViewModel> _Snags;
        public BindableCollection<TreeBaseListItemViewModel> Snags
        {
            get
            {
                return _Snags;
            }
            set
            {
                // A change notification fires only when a different collection instance is
                // assigned.
                if (_Snags != value)
                {
                    _Snags = value;
                    NotifyOfPropertyChange(() => Snags);
                }
            }
        }

        public TreeBaseListViewModel(AppContext context, IComposedNavigationService composedNavigation, IFragmentNavigationService fragmentNavigation, Torbeno.Interface.TreeBaseList tbl)
            : base(context, fragmentNavigation)
        {
            ComposedNavigation = composedNavigation;
            this.tbl = tbl;
        }

        protected override void OnActivate()
        {
            // Items are built once. The empty-list message appears only on a later activation,
            // never on the first.
            if (Snags == null)
            {
                Initialize();
            }
            else if (Snags.Count == 0)
            {
                System.Windows.MessageBox.Show("Es werden keine Einträge angezeigt. Entweder sind die Filtereinstellungen zu restriktiv oder es wurden noch keine Einträge erstellt und synchronisiert.");
            }
            base.OnActivate();
        }

        private void Initialize()
        {
            ZaltenexDataSource dataSource = Context.DataSource;
            // The hint is hidden before loading and is not shown again here.
            HintTextVisibility = System.Windows.Visibility.Collapsed;
            IsWaiting = true;
            try
            {
                // Every record gets the first type of the list definition as its TypeInfo, and
                // First throws when the definition has no types. Select is lazy, so the list items
                // are created by the BindableCollection constructor while IsWaiting is still true.
                var snags = tbl.Items.Select(o => { TreeBaseItemInfo tbvm = new TreeBaseItemInfo() { Values = o, TypeInfo = tbl.Definition.Types.First().Value }; return GetSnagListItemViewModel(tbvm); });
                Snags = new BindableCollection<TreeBaseListItemViewModel>(snags);                
            }
            finally
            {
                IsWaiting = false;
            }
        }

        private TreeBaseListItemViewModel GetSnagListItemViewModel(TreeBaseItemInfo snag)
        {            
            // Each item gets both navigations and this list as its parent.
            return new TreeBaseListItemViewModel(Context, ComposedNavigation, gcn, this, snag);
        }        
    }

    public class TabChangedData
    {
        private string _tabName;
        public TabChangedData(string tabname)
        {
            TabName = tabname;
        }
        public string TabName
        {
            get
            {
                return _tabName;
            }
            set
            {
                _tabName = value;
            }
        }

    }
}
