/*
 * Loads the tree base lists on every activation and shows one entry per list. Activating an entry
 * pushes a list screen for that list onto the fragment navigation. TreeBaseItemViewModel is the
 * bindable row, holding a name, a parent name and the action run when it is chosen.
 */
using Torbeno.Interface;
using Torbeno.Mobile.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class TreeBaseHomeViewModel : FrameViewModelBase
    {
        private IComposedNavigationService ComposedNavigation;
        private string _title;
        private BindableCollection<TreeBaseItemViewModel> _Modules;

        public BindableCollection<TreeBaseItemViewModel> Modules
        {
            get
            {
                return _Modules;
            }
            set
            {
                _Modules = value;
                NotifyOfPropertyChange(() => Modules);
            }
        }

        public TreeBaseHomeViewModel(AppContext context, IComposedNavigationService composedNavigation, IFragmentNavigationService fragmentNavigation) : base(context, fragmentNavigation)
        {
            ComposedNavigation = composedNavigation;
        }

        /// <summary>
        /// This is async void, so base.OnActivate runs only after loading finishes.
        /// </summary>
        protected override async void OnActivate()
        {
            await Initialize();
            base.OnActivate();
        }

        private async Task Initialize()
        {
            ZaltenexDataSource dataSource = Context.DataSource;
            IsWaiting = true;
            try
            {
                // A null result leaves Modules as it was.
                var lists = await dataSource.GetTreeBaseData(null);
                if (lists != null)
                {
                    InitializeLists(lists);
                }
            }
            finally
            {
                // The waiting flag is cleared even when loading throws.
                IsWaiting = false;
            }
        }

        private void InitializeLists(List<TreeBaseList> lists)
        {
            var list = new BindableCollection<TreeBaseItemViewModel>();
            foreach (TreeBaseList tbl in lists)
            {
                // Captured by the lambda below, so each entry opens its own list.
                var info = tbl;
                string n = tbl.LocalizedName;
                Action activate = () => gcn.Go(new TreeBaseListViewModel(Context, ComposedNavigation, gcn, info));

                list.Add(new TreeBaseItemViewModel(activate) { Name = n, ParentName = info.ParentName});

                // After the loop this holds the name of the last list.
                _title = n;
            }

            // The whole collection is swapped in one assignment, which raises one change
            // notification.
            Modules = list;
        }
    }

    public class TreeBaseItemViewModel : PropertyChangedBase
    {
        private Action ActivateModuleDelegate;

        private string _Name;
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
                NotifyOfPropertyChange(() => Name);
            }
        }

        private string _ParentName;
        public string ParentName
        {
            get
            {
                return _ParentName;
            }
            set
            {
                _ParentName = value;
                NotifyOfPropertyChange(() => ParentName);
            }
        }

        public TreeBaseItemViewModel(Action activate)
        {
            this.ActivateModuleDelegate = activate;
        }


        public void ActivateModule()
        {
            // Runs the action given to the constructor. A null action throws
            // NullReferenceException.
            this.ActivateModuleDelegate.Invoke();
        }
    }
}
