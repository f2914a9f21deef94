using Android.App;
using Android.Content;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.ViewModels;
using NLog;
using PageFiles.Tree;
using Torbeno;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Xamarin.Essentials;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    /// <summary>
    /// Screen model for one folder of the synced file tree: lists its children, filters by file
    /// name, cycles thumbnail sizes, toggles sync marking, deletes locally cached copies and jumps
    /// to recently viewed files.
    /// </summary>
    public class FileTreeListViewModel : FrameViewModelBase
    {
       
        /// <summary>
        /// Folder being shown; when null on activation it is replaced by the root fetched from the
        /// data source.
        /// </summary>
        private DirectoryNode Node;

       
        private  Tree3Info SnagTree;

        public string ViewName
        {
            get
            {
                return this._ViewName;
            }
            set
            {
                this._ViewName = value;
                this.NotifyOfPropertyChange(() => this.ViewName);
            }
        }

        private Visibility _HintTextVisibility;

        public Visibility HintTextVisibility
        {
            get
            {
                return this._HintTextVisibility;
            }
            set
            {
                this._HintTextVisibility = value;
                this.NotifyOfPropertyChange(() => this.HintTextVisibility);
            }
        }

        private FileTreeListItemViewModel _SelectedItem;
        public FileTreeListItemViewModel SelectedItem
        {
            get
            {
                return this._SelectedItem;
            }
            set
            {
                this._SelectedItem = value;
            }
        }

        int _lvScrollIndex;
        public int LVScrollIndex
        {
            get
            {
                return this._lvScrollIndex;
            }
            set
            {
                this._lvScrollIndex = value;
            }
        }

        private void ApplyRowColors()
        {
            // The selected row is matched by node name, so entries with equal names in different
            // folders of a search result all get the highlight.
            foreach (FileTreeListItemViewModel vm in FilesSearchBase)
            {
                if (SelectedItem != null && vm.Node.Name == SelectedItem.Node.Name)
                {
                    vm.RowBackgroundColor = "#444444";
                    continue;
                }
                vm.RowBackgroundColor = "#181C20";
                
            }

        }

        private BindableCollection<FileTreeListItemViewModel> _FilesSearchBase;
        public BindableCollection<FileTreeListItemViewModel> FilesSearchBase
        {
            get { return _FilesSearchBase; }
            set
            {
                if (_FilesSearchBase != value)
                {
                    _FilesSearchBase = value;
                    NotifyOfPropertyChange(() => FilesSearchBase);
                }
            }
        }


        private BindableCollection<FileTreeListItemViewModel> _Files;
        public BindableCollection<FileTreeListItemViewModel> Files
        {
            get
            {
                return _Files;
            }
            set
            {
                _Files = value;
                NotifyOfPropertyChange(() => Files);
            }
        }

        private readonly object Lock = new object();

        private Task ActivationTask;

        private string _ViewName = "Default";
        private bool _InSelectMode;
        public bool InSelectMode
        {
            get
            {
                return this._InSelectMode;
            }
            set
            {
                // While the list is still null the flag is left unchanged, so toggling before the
                // first load has no effect.
                if (FilesSearchBase != null)
                {
                    foreach (FileTreeListItemViewModel vm in FilesSearchBase)
                    {
                        vm.SyncVisibility = value ? Visibility.Visible : Visibility.Collapsed;
                    }
                    // The flag is stored only after every row's sync toggle visibility has been
                    // updated.
                    _InSelectMode = value;
                }
            }
        }

        HomePageInfo HPI;
        RoomEditViewModel.GetPickerViewModelDelegate GetPickerViewModel;
        TreeMemberEditViewModel.GetPickerViewModelDelegate GetMemberPickerViewModel;

        public FileTreeListViewModel(AppContext context, IFragmentNavigationService navigation,
            DirectoryNode node, HomePageInfo hpi, Tree3Info snagTree,
            RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel,
            TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel) : base(context, navigation)
        {
            HPI = hpi;
            GetPickerViewModel = getPickerViewModel;
            GetMemberPickerViewModel = getMemberPickerViewModel;
            Node = node;
            SnagTree = snagTree;
            // A view name saved in state wins over the "Default" initial value, so the chosen
            // thumbnail size survives navigation.
            if (State.FileTreeSiteViewName != null && State.FileTreeSiteViewName != "")
            {
                ViewName = State.FileTreeSiteViewName;
            }

            this.ButtonsInternal = new BindableCollection<ApplicationBarIconButton>();
            ApplicationBarIconButton buttonActivateSelectMode = new ApplicationBarIconButton();
            buttonActivateSelectMode.IconUri = new Uri("Content/Icons/edit.png", UriKind.Relative);
            buttonActivateSelectMode.Text =
                context.Tr("Sync-Marking", "Sync-Markierung", "Marquage pour synchronisation");

            buttonActivateSelectMode.ShowAsText = true;
        

            // The static event is subscribed to only once, so several instances of this screen do
            // not stack handlers on it.
            if (!MainPageViewModelBase.isSubscribedToGetTabCheck())                
            {
                MainPageViewModelBase.GetTabCheck += MainPageViewModelBase_GetTabCheck;
            }

            buttonActivateSelectMode.Click += buttonActivateSelectMode_Click;


            this.ButtonsInternal.Add(buttonActivateSelectMode);

            BindableCollection<ApplicationBarMenuItem> menuItems = new BindableCollection<ApplicationBarMenuItem>();
            ApplicationBarMenuItem saveMenuItem = new ApplicationBarMenuItem(context.Tr("Switch view", "Schalte Ansicht um", "Commuter perspective"));
            saveMenuItem.Click += menuItem_Click;
            menuItems.Add(saveMenuItem);

            
            ApplicationBarMenuItem saveMenuItem2 = new ApplicationBarMenuItem(context.Tr("Delete local files", "Lokale Dateien löschen", "Supprimer fichiers locaux"));
            saveMenuItem2.Click += menuItem2_Click;
            menuItems.Add(saveMenuItem2);
            

            ApplicationBarMenuItem saveMenuItem3= new ApplicationBarMenuItem(context.Tr("Jump to", "Springe zu", "Sauter sur"));
            saveMenuItem3.Click += MenuItem3_Click;
            
            menuItems.Add(saveMenuItem3);
            this.ItemsInternal = menuItems;
           

            if (Node is null || Node is RootNode)
            {
                 this.Title = context.Tr("Files", "Dateien", "Fichiers");

            }
            else
            {
                this.Title = Node.Name;
            }

            searchText = context.Tr("Search", "Suche", "Chercher");
            
            // Any ViewName change, even assigning the same value, recomputes thumbnail sizes for
            // the visible rows.
            this.PropertyChanged += FileTreeListViewModel_PropertyChanged;
        }

        private void FileTreeListViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewName))
            {
                // Runs in the background and returns at once; sizes are applied after this handler
                // has finished.
                SetThumbUrisAsync(Context.DataSource, this.FilesSearchBase);
            }
        }

        private void buttonActivateSelectMode_Click(object sender, System.EventArgs e)
        {
            this.ButtonsInternal.First().IconUri = new Uri("Content/Icons/edit.png", UriKind.Relative);

            this.InSelectMode = !this.InSelectMode;
        }


        private async void menuItem_Click(object sender, System.EventArgs e)
        {
            string nextViewName = "";
            // Reads the saved view name first so the cycle continues from the persisted size and
            // not from a stale field.
            if (State.FileTreeSiteViewName != null && State.FileTreeSiteViewName != "")
            {
                ViewName = State.FileTreeSiteViewName;
            }
            // Cycles Default, then Large, then ExtraLarge, then Default; any unknown name also
            // falls back to Default.
            if (ViewName == "Default")
            {
                nextViewName = "Large";
            }
            else if (ViewName == "Large")
            {
                nextViewName = "ExtraLarge";
            }
            else
            {
                nextViewName = "Default";
            }

            // Rows go into a new collection so the setter sees a different reference and raises
            // its change notification.
            BindableCollection<FileTreeListItemViewModel> tmp = new BindableCollection<FileTreeListItemViewModel>(FilesSearchBase);
            
            foreach (var t in tmp)
            {
                t.SiteViewName = nextViewName;
            }
            FilesSearchBase = tmp;
            this.ViewName = nextViewName;
            // The new view name is persisted before the state is saved so later screens start with
            // the same size.
            State.FileTreeSiteViewName = nextViewName;
            await State.Save();
        }

        private async void menuItem2_Click(object sender, System.EventArgs e)
        {
            IDialogService dserv = Mvx.Resolve<IDialogService>();
            ProgressDialog pg = dserv.ShowWaitSpinner("Datenbestand wird analysiert", "");
            // Candidates are gathered before the dialog so the confirmation can show the real
            // count of cached files.
            List<FileToProcess> FtP = await GetDeletionCandidatesAsync();
            dserv.CloseWaitSpinner(pg);
            int cnt = FtP.Count;
            var ans = await System.Windows.MessageBox.ShowAsync("Die Dateien in allen sichtbaren Ordnern und deren Unterordnern werden gelöscht. Insgesamt werden " + cnt.ToString() + " lokale Dateien gelöscht.", "Dateien löschen", "OK", "Abbrechen", true);
            if (ans == System.Windows.MessageBoxResult.OK)
            {
                pg = dserv.ShowWaitSpinner("Dateien werden gelöscht", "");
                await DeleteCandidatesAsync(FtP);
                dserv.CloseWaitSpinner(pg);
                // Assigning the same value raises the property change again, which recomputes
                // thumbnail sizes after deletion.
                ViewName = ViewName;
            }
        }

          
            /// <summary>
            /// Runs the deletion on a thread-pool thread so the spinner keeps animating.
            /// </summary>
            private Task DeleteCandidatesAsync(List<FileToProcess> candidates)
        {
            return Task.Run(() =>
            {
                return DeleteCandidates(candidates);
            });
        }

        private async Task DeleteCandidates(List<FileToProcess> candidates)
        {
            foreach (var fp in candidates)
            {
                foreach (var p in fp.Paths)
                {
                    await Context.CurrentSpace.DeleteFileAsync(p);

                }
            }
        }

        private Task<List<FileToProcess>> GetDeletionCandidatesAsync()
        {
            // The file list is built on the calling thread; only the existence checks move to the
            // background.
            var files = Node.TraverseFiles().ToList();
            var currSpace = this.Context.CurrentSpace;
            return Task.Run(async () =>
            {
                return await GetDeletionCandidates(files, currSpace);
            });
        }
        /// <summary>
        /// For each file, collects the cached paths that exist: the low-size PNG thumbnail, the
        /// file under its own extension, and for ".ifc" also a ".wexbim" file. Files with no
        /// existing path are left out, so an empty tree gives an empty list.
        /// </summary>
        public static async Task<List<FileToProcess>> GetDeletionCandidates(List<FileNode> files, Space currentSpace)
        {

            List<FileToProcess> FtP = new List<FileToProcess>();

            foreach (var fn in files)
            {
                var lpaths = new List<string>();

                var ii = new ImageInfo(false, fn.Id, ".png", ImageSize.Low);
                string low = ii.GetRelativePath();

                // Guards against two path kinds mapping to the same relative path, which would
                // list it twice.
                if (!lpaths.Contains(low))
                {
                    lpaths.Add(low);
                }

                var ext = Path.GetExtension(fn.Name);

                low = GetFileRelativePath(fn.Id, ext);
                if (!lpaths.Contains(low))
                {
                    lpaths.Add(low);
                }

                // Case-insensitive, so ".IFC" also adds the companion ".wexbim" path.
                if (ext.Equals(".ifc", StringComparison.OrdinalIgnoreCase))
                {
                    low = GetFileRelativePath(fn.Id, ".wexbim");

                    if (!lpaths.Contains(low))
                    {
                        lpaths.Add(low);
                    }
                }

                var finalPaths = new List<string>();
                foreach (var lp in lpaths)
                {
                    if (await currentSpace.ExistsAsync(lp))
                    {
                        finalPaths.Add(lp);
                    }
                }

                if (finalPaths.Count > 0)
                {
                    FtP.Add(new FileToProcess(fn.Id, finalPaths));
                }

            }
            return FtP;
        }

        /// <summary>
        /// Like GetDeletionCandidates but without the ".ifc" companion and without existence
        /// checks, so every file appears with both its thumbnail and file path.
        /// </summary>
        public static List<FileToProcess> GetFileTreePathsToPreserve(List<FileNode> files, Space currentSpace)
        {
            List<FileToProcess> FtP = new List<FileToProcess>();

            foreach (var fn in files)
            {
                var lpaths = new List<string>();

                
                var ii = new ImageInfo(false, fn.Id, ".png", ImageSize.Low);
                string low = ii.GetRelativePath();

                if (!lpaths.Contains(low))
                {
                    lpaths.Add(low);
                }

                var ext = Path.GetExtension(fn.Name);

                low = GetFileRelativePath(fn.Id, ext);
                if (!lpaths.Contains(low))
                {
                    lpaths.Add(low);
                }



                // Always true here, since the thumbnail path is added for every file.
                if (lpaths.Count > 0)
                {
                    FtP.Add(new FileToProcess(fn.Id, lpaths));
                }

            }
            return FtP;
        }

        public static string GetFileRelativePath(int id, string extension)
        {
            return DataSourceBase.GetFileSubpath(id, extension);

        }


        Task<FileInfo> GetFileInfoAsync(string relativePath)
        {
            return Task.Run(() =>
                {
                    return Context.CurrentSpace.GetFileInfoAsync(relativePath);
                });
        }

        Task DeleteFileAsync(string relativePath)
        {
            return Task.Run(() =>
            {
                return Context.CurrentSpace.DeleteFileAsync(relativePath);
            });
        }

        Task<bool> GetFileExistsAsync(string relativePath)
        {
            return Task.Run(() =>
                {
                    return Context.CurrentSpace.ExistsAsync(relativePath);
                });
        }


        public void SetThumbUrisAsync(ZaltenexDataSource ds, IList<FileTreeListItemViewModel> vms)
        {
            Task.Run(() =>
            {

                IList<FileTreeListItemViewModel> vmsToLoad;
                // Rows are copied under the lock so the loop works on a snapshot if the list is
                // replaced meanwhile.
                lock (Lock)
                {
                    vmsToLoad = vms.ToList(); 
                }

                foreach (var vm in vmsToLoad)
                {
                    SetThumbUri(vm); 
                }
            });
        }

        void SetThumbUri(FileTreeListItemViewModel vm)
        {
            // Default thumbnail size is 40; "Large" gives 100 and "ExtraLarge" gives 215.
            int thumbImageSize = 40;
            if (this.ViewName == "Large")
            {
                thumbImageSize = 100;
            }
            if (this.ViewName == "ExtraLarge")
            {
                thumbImageSize = 215;
            }
            vm.ThumbImageSize = thumbImageSize;
        }


       
        protected async Task OnActivateInternal()
        {
            this.HintTextVisibility = Visibility.Collapsed;

            // First activation of the top level has no node, so the whole tree is loaded from the
            // data source.
            if (this.Node == null)
            {

                var dataSource = this.Context.DataSource;
                this.IsWaiting = true;
                var root = await dataSource.GetFileTree();
                this.IsWaiting = false;

                this.Node = root;

            }

            if (this.Node != null)
            {

                this.Files = new BindableCollection<FileTreeListItemViewModel>();

                this.Files.AddRange(await this.GetItemViewModels());
                // The filter runs after the rows are loaded so an existing search term is applied
                // to the new folder contents.
                ValueSearch_Changed();
                ApplyRowColors();
            }
            else
            {
                this.HintTextVisibility = Visibility.Visible;
            }
            FileTreeContainerViewModel.JumpToPath(gcn, Context);
        }




        private async void MenuItem3_Click(object sender, EventArgs e)
        {


            // Newest first by Id; the dialog handler builds the same order so a clicked index
            // matches the same entry.
            List<FileNodeSubscription> lvf = (await context.CurrentSpace.LastViewedFiles.GetAllAsync()).ToList()
                .OrderByDescending(f => f.Id).ToList();
            string[] items = lvf.Select(t => t.getName()).ToArray();
            IDialogService dserv = Mvx.Resolve<IDialogService>();
            dserv.ShowListViewDialog(items, "Springe zu", HandlerDialogListViewClickOK);
        }
        
        private async void HandlerDialogListViewClickOK(object sender, DialogClickEventArgs e)
        {
            List<FileNodeSubscription> lvf = null;
            FileTreeListItemViewModel nextVm = null;
            try
            {
                lvf = (await context.CurrentSpace.LastViewedFiles.GetAllAsync()).ToList()
                .OrderByDescending(f => f.Id).ToList();
                // The dialog index is taken against a fresh query; if the list changed since the
                // dialog opened it may point elsewhere or go out of range, which the catch logs.
                FileNodeSubscription vf = lvf[e.Which];
                // Returns to the root of the navigation stack so the path is walked from the top.
                while (gcn.CanGoBack)
                {
                    gcn.GoBack(true);
                }
                ((Dialog)sender).Dismiss();
                if (gcn.Active is FileTreeListViewModel)
                {
                    foreach (var part in vf.getPathParts())
                    {
                        if (gcn.Active is FileTreeListViewModel)
                        {
                            // Each path part is searched in the screen active at that moment; a
                            // RootFolderId of 0 matches any root. A part that is not found is
                            // skipped and the walk continues at the current level.
                            nextVm = ((FileTreeListViewModel)gcn.Active).Files.FirstOrDefault(f => (f.Node.RootFolderId == vf.RootFolderId || f.Node.RootFolderId == 0) && f.Node.Name == part);
                            if (nextVm != null)
                            {
                                nextVm.Browse();
                                if (gcn.Active is FileTreeListViewModel nextScreen && nextScreen.ActivationTask != null)
                                {
                                    await nextScreen.ActivationTask;
                                }
                            }
                        }
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("general").Error(ex, "[jumpToLastViewedFile_Exception] Error:" + ex.Message);                
            }
        }

        protected override async void OnActivate()
        {
            
            ActivationTask = OnActivateInternal();
            await ActivationTask;
        }


        public void DoActivate()
        { this.OnActivate(); }
            

        private async Task<IEnumerable<FileTreeListItemViewModel>> GetItemViewModels()
        {
            var sorted = this.Node.SortedChildren.ToList();

            return await GetItemViewModels(sorted);
        }

        private async Task<IEnumerable<FileTreeListItemViewModel>> GetItemViewModels(List<PageFiles.Tree.Node> nodes)
        {
            
            
            List<FileTreeListItemViewModel> vms = new List<FileTreeListItemViewModel>();

            foreach (var n in nodes)
            {

                var n_State = await GetSyncIsChecked(this.Context, n);
                FileTreeListItemViewModel vm = new FileTreeListItemViewModel(this.Context, this.gcn, n, n_State, this,
                    HPI, SnagTree, GetPickerViewModel, GetMemberPickerViewModel);
                string vname = "Default";
                if (context.State.FileTreeSiteViewName != null)
                {
                    vname = context.State.FileTreeSiteViewName;
                }
                vm.SiteViewName = vname;
                vms.Add(vm);

            }

            return vms;
        }


        /// <summary>
        /// Returns true if the node itself is subscribed, null if only something under its path is,
        /// false otherwise; a directory with ForceSync is always true.
        /// </summary>
        private static async Task<bool?> GetSyncIsChecked(AppContext context, Node node)
        {



            var subscriptions = (await context.CurrentSpace.FileSubscriptions.GetAllAsync()).ToList();

            {
                bool? res;

                // SingleOrDefault throws if two subscriptions share the same root and path.
                if (subscriptions.SingleOrDefault(f => f.RootFolderId == node.RootFolderId && f.Path == node.FullName) != null)
                {
                    res = true;
                }
                else if (subscriptions.Where(f => f.RootFolderId == node.RootFolderId && f.Path.StartsWith(node.FullName + "\\")).Any())
                {
                    res = null;
                }
                else
                {
                    res = false;
                }

                if (node is DirectoryNode && ((DirectoryNode)node).ForceSync)
                {
                    res = true;
                }

                return res;

            }
        }


       

#region Search

        private string _searchText = "";
        public string SearchText{
            get { return _searchText; }
            set
            {
                _searchText = value;
                 this.NotifyOfPropertyChange(() => this.SearchText);               
            }
        } 

        public async void ValueSearch_Changed()
        {

            if (Files != null)
            {                        
                if (string.IsNullOrWhiteSpace(SearchText))
                {
                    FilesSearchBase = new BindableCollection<FileTreeListItemViewModel>(Files);
                }
                else
                {
                    // Search spans all files below this folder, not only its direct children, and
                    // ignores folders.
                    var sortedNodes = Node.TraverseFiles().Select(f => (PageFiles.Tree.Node)f).ToList();

                    sortedNodes = (from s in sortedNodes
                                   where !s.IsDirectory && (s.Name != null ? s.Name : "").IndexOf(SearchText,
                                        StringComparison.OrdinalIgnoreCase) >= 0
                                   select s).ToList();


                    var vms = await GetItemViewModels(sortedNodes);
                    FilesSearchBase = new BindableCollection<FileTreeListItemViewModel>(vms);
                    ApplyRowColors();
                }
            }
        }
        #endregion
        private void ClearSearch()
        {
            this.SearchText = "";
            this.ValueSearch_Changed();
        }

        private void DoSearch()
        {
            this.ValueSearch_Changed();
        }

        public string searchText { get; private set; }

        public ICommand ClearSearchCommand
        {
            get
            {
                return new MvxCommand(this.ClearSearch);
            }
        }
        public ICommand DoSearchCommand
        {
            get
            {
                return new MvxCommand(this.DoSearch);
            }
        }

        public delegate void OnDoTabCheck();
        public static event OnDoTabCheck DoTabCheck;
        public void TabCheck() { DoTabCheck(); }
        public int GetNavLevel()
        {
            
            return gcn.GetNavStackCount;
        }

        private bool TabChanged { get; set; }
        private void MainPageViewModelBase_GetTabCheck(object sender, bool e)
        {
            TabChanged = e;
        }

        public bool GetTabChangedVal()
        {
            return TabChanged;
        }
    }
}
