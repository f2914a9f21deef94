/*
 * Runs the files module: on first activation it shows a wait spinner, loads the file tree and,
 * when the home info enables snags, the snag tree info, then tidies the stored file subscriptions
 * and last-viewed entries against that tree and pushes a FileTreeListViewModel as the top list. A
 * pending jump is held as a backslash path in Context.State.JumpToPath; JumpToPath rewinds the
 * navigation stack to the root list and then browses one path segment at a time. A "ShowMark"
 * request on Context.Bus.PointForNewSnag becomes such a path by searching a freshly loaded tree
 * for the file id. A finished sync reloads the home info and resets navigation. ProgressState is a
 * small bindable holder for a progress value and its percent text.
 */
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.ViewModels;
using PageFiles.Tree;
using Torbeno;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.NorroTor.Views;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    /// <summary>
    /// Setting Value also sets ValueString, so Value = 42 raises a change for ValueString and then
    /// for Value, and ValueString reads "42%"; the ValueString getter always builds its text from
    /// Value.
    /// </summary>
    public class ProgressState : PropertyChangedBase
    {
        private int _Minimum;
        /// <summary>
        /// The range defaults to 0..100, which matches the percent text built from Value.
        /// </summary>
        private int _Maximum = 100;
        public int Maximum { get { return this._Maximum; } set { _Maximum = value; NotifyOfPropertyChange(() => Maximum); } }
        public int Minimum { get { return this._Minimum; } set { _Minimum = value; NotifyOfPropertyChange(() => Minimum); } }
        private int _Value;
        private string _ValueStr = "";
        public int Value { get { return this._Value; } set { _Value = value; ValueString = _Value + "%"; NotifyOfPropertyChange(() => Value); } }
        public string ValueString { get { return this.Value + "%"; } set { _ValueStr = value; NotifyOfPropertyChange(() => ValueString); } }

    }

    public class FileTreeContainerViewModel : FrameScreen
    {
        private AppContext Context;
        private HomePageInfo HPI;
        /// <summary>
        /// Both picker delegates are only stored here and handed unchanged to each
        /// FileTreeListViewModel built in OnActivate.
        /// </summary>
        private RoomEditViewModel.GetPickerViewModelDelegate GetPickerViewModel;
        private TreeMemberEditViewModel.GetPickerViewModelDelegate GetMemberPickerViewModel;

        public string ModuleName //implements interface IContainerInterface
        {
            get
            {
                return Context.Tr("Files", "Dateien", "Fichiers");
            }
        }


        protected override async void OnActivate()
        {
            // A null Active means no child screen has been pushed yet, so loading runs on the
            // first activation or after ReActivate clears Active.
            if (this.Active == null)
            {
                IDialogService dserv = Mvx.Resolve<IDialogService>();
                ProgressDialog pd = dserv.ShowWaitSpinner("Daten werden geladen", "");

                var FileTreeInfo =
                   await RequireAsync(Context.DataSource.GetFileTree);


                Tree3Info TreeInfo = null;
                // Snag tree info is requested only when home info exists and enables the snag
                // module, and it is kept only if it has the field "Char049"; otherwise the list
                // gets null.
                if (HPI != null && HPI.ModulMaengel)
                    TreeInfo = await Context.DataSource.Snags.GetTreeInfo();
                if (TreeInfo != null && !TreeInfo.ContainsField("Char049"))
                    TreeInfo = null;
                // Both checks are async void and are not awaited, so the list below is built while
                // they may still be reading or writing their repositories.
                CheckAndCorrectFileNodeSubscriptions(FileTreeInfo);
                CheckLastViewedFiles(FileTreeInfo);
                var filelistvm = new FileTreeListViewModel(Context, Navigation, FileTreeInfo, HPI, TreeInfo, GetPickerViewModel, GetMemberPickerViewModel);
                Navigation.Go(filelistvm);
                // A jump or a mark to show set before the first opening is handled once the top list is shown.
                ActualiseCurrent();
                dserv.CloseWaitSpinner(pd);

            }


            // The base activation runs on every call, after the load when one happened.
            base.OnActivate();
        }

        /// <summary>
        /// Clears the whole navigation stack if a screen was shown, then nulls Active so OnActivate
        /// loads the tree again from the start.
        /// </summary>
        public void ReActivate()
        {
            if (Active != null)
            {
                Navigation.FullReset();
            }
            Active = null;
            OnActivate();
        }

        /// <summary>
        /// Steps back until the active screen is a list or one stack entry is left; i counts the
        /// steps and the loop stops after 21 GoBack calls.
        /// </summary>
        private void JumpToFirstLevel()
        {
            int i = 0;
            if (!(this.Navigation.Active is FileTreeListViewModel))
            {
                while (Navigation.GetNavStackCount > 1)
                {
                    if (Navigation.Active is FileTreeListViewModel)
                    {
                        break;
                    }
                    Navigation.GoBack(true);
                    i++;
                    if (i > 20)
                        break;
                }
            }
        }

        /// <summary>
        /// With a pending "ShowMark" request, it navigates to the marked file; otherwise it follows
        /// any pending JumpToPath once a child screen exists.
        /// </summary>
        public async void ActualiseCurrent()
        {
            if (Context.Bus.PointForNewSnag != null && Navigation.GetNavStackCount >= 1)
            {

                switch (Context.Bus.PointForNewSnag.Action)
                {
                    case "ShowMark":
                        var renderingInfo = Context.Bus.PointForNewSnag.Renderinginfo;
                        int? sourceFileId = renderingInfo != null ? renderingInfo.SourceFileId : null;
                        // The jump is skipped when the image view for that same file id is already
                        // active.
                        if (renderingInfo != null && sourceFileId.HasValue && (!(Navigation.Active is FileTreeImageViewModel) || ((FileTreeImageViewModel)Navigation.Active).NodeId != sourceFileId.Value))
                        {
                            var ds = Context.DataSource;
                            // The tree is loaded again on a worker thread instead of reusing the
                            // one loaded in OnActivate.
                            var res = await Task.Run(async () => await ds.GetFileTree());
                            if (res != null)
                            {

                                FileNode fn = CheckNodeRecursively(res, System.Convert.ToInt32(sourceFileId.Value));
                                if (fn != null)
                                {
                                    // The found file's FullName becomes the jump path, which
                                    // JumpToPath consumes right away.
                                    Context.State.JumpToPath = fn.FullName;
                                    JumpToPath(Navigation, Context);
                                }
                            }
                        }
                        break;
                }

            }
            else
            {
                if (Active != null)
                {
                    if (!string.IsNullOrWhiteSpace(Context.State.JumpToPath))
                    {
                        JumpToPath(Navigation, Context);
                    }
                }
            }
        }

        /// <summary>
        /// Handles a pending JumpToPath, and only when a screen is active and the path is not
        /// blank.
        /// </summary>
        public static void JumpToPath(IFragmentNavigationService navigation, AppContext context)
        {
            if (navigation.Active != null)
            {
                if (!string.IsNullOrWhiteSpace(context.State.JumpToPath))
                {
                    if (navigation.CanGoBack)
                    {
                        // Goes back until the stack has no earlier entry, so browsing always
                        // starts from the root list.
                        while (navigation.CanGoBack)
                        {
                            navigation.GoBack(true, false);
                        }
                    }

                    if (!navigation.CanGoBack)
                    {
                        if (navigation.Active is FileTreeListViewModel)
                        {
                            FileTreeListViewModel ftlv = (FileTreeListViewModel)navigation.Active;
                            // A jump only runs when the root list already has entries; otherwise
                            // the path stays pending.
                            if (ftlv.Files != null && ftlv.Files.Count > 0)
                            {

                                var path = context.State.JumpToPath;
                                // The path is cleared before browsing, so it is used once even
                                // when a segment matches nothing.
                                context.State.JumpToPath = "";
                                // "\Plans\Level 1\a.pdf" splits into "Plans", "Level 1" and
                                // "a.pdf"; each part is matched by exact Node.Name in whichever
                                // list is active after the previous Browse, and once a non-list
                                // screen is active the remaining parts are ignored.
                                var list = path.Split(new[] { "\\" }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
                                foreach (var part in list)
                                {
                                    if (navigation.Active is FileTreeListViewModel)
                                    {
                                        ftlv = (FileTreeListViewModel)navigation.Active;
                                        var targetListViewItem = ftlv.Files.FirstOrDefault(f => f.Node.Name == part);
                                        if (targetListViewItem != null)
                                        {
                                            targetListViewItem.Browse();
                                        }
                                    }
                                }
                            }
                        }
                    }


                }

            }
        }

        /// <summary>
        /// Depth-first search that checks a directory's own files before its subdirectories,
        /// returns the first file with the id in sorted order, and returns null when none matches.
        /// </summary>
        private FileNode CheckNodeRecursively(DirectoryNode node, int fid)
        {
            FileNode result = null;
            if (node.SortedFileChildren != null)
            {
                var FirstFile = node.SortedFileChildren.FirstOrDefault(f => f.Id == fid);
                if (FirstFile != null)
                    return FirstFile;
            }
            if (node.SortedDirectoryChildren != null)
                foreach (DirectoryNode sDN in node.SortedDirectoryChildren)
                {
                    result = CheckNodeRecursively(sDN, fid);
                    if (result != null)
                        return result;
                }
            return result;
        }

        public async Task<RootNode> CheckMissingData()
        {
            return await RequireAsync(Context.DataSource.GetFileTreeToCheck);
        }

        public FileTreeContainerViewModel(AppContext context, SyncViewModel sync, RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel, TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel, HomePageInfo hpi)
        {
            Context = context;
            // Each finished sync triggers sync_SyncExecuted for the lifetime of this view model.
            sync.SyncExecuted += sync_SyncExecuted;
            GetPickerViewModel = getPickerViewModel;
            GetMemberPickerViewModel = getMemberPickerViewModel;
            HPI = hpi;
        }

        async void sync_SyncExecuted(object arg1, System.EventArgs arg2)
        {
            // HPI is reloaded before navigation is reset, so any later build of the list uses the
            // new home info, including the snag flag.
            HPI = await Context.DataSource.GetHomeScreenInfo();
            Navigation.Reset();
        }

        public bool CanGoHome
        {
            get
            {
                // True when Navigation.DoBack() returns false; DoBack is called on every read of
                // this property.
                return !Navigation.DoBack();

            }
        }

        /// <summary>
        /// Rewrites subscriptions stored in an older path form (starting with "/" and containing a
        /// backslash and "/files/"), for example "/a/files/123.pdf\Plan.pdf", where the name is
        /// "Plan.pdf" and the id is 123 from "123.pdf".
        /// </summary>
        public async void CheckAndCorrectFileNodeSubscriptions(RootNode rn)
        {
            var fnsRep = Context.CurrentSpace.FileSubscriptions;
            var all = (await fnsRep.GetAllAsync()).ToList();
            var subscrs = all.Where(fs => fs.Path.StartsWith("/") && fs.Path.Contains("\\") && fs.Path.Contains("/files/"));
            if (subscrs.Count() > 0)
            {
                var files = ((DirectoryNode)rn).TraverseFiles();
                var wasCorrected = false;
                foreach (var fs in subscrs)
                {
                    // The name is everything after the first backslash.
                    string name = fs.Path.Substring(fs.Path.IndexOf("\\") + 1);
                    // The id text runs from the last "/files/" up to the first backslash after it;
                    // its extension is stripped before parsing.
                    string fidstr = fs.Path.Substring(fs.Path.LastIndexOf("/files/") + 7);

                    fidstr = fidstr.Substring(0, fidstr.IndexOf("\\"));

                    int fId = 0;

                    if (int.TryParse(System.IO.Path.GetFileNameWithoutExtension(fidstr), out fId))
                    {
                        int rId = fs.RootFolderId;
                        // A tree file matches only when its name (ignoring case), its root folder
                        // id and its id all agree with the old subscription.
                        var candidates = files.Where(f => f.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase) && f.RootFolderId == rId && f.Id == fId);
                        if (candidates.Count() > 0)
                        {
                            FileNode candidate = candidates.ToList()[0];
                            string name21 = candidate.FullName;

                            await fnsRep.DeleteAsync(fs);
                            wasCorrected = true;

                            // The old entry is always deleted, but a new one keyed by the file's
                            // FullName is added only if the same root does not already hold that
                            // path.
                            if (!all.Any(fs2 => fs2.Path.Equals(name21, System.StringComparison.OrdinalIgnoreCase) && fs2.RootFolderId == rId))
                                await fnsRep.InsertAsync(new FileNodeSubscription(rId, name21, false));
                        }
                    }
                }
                // Changes are persisted once, and only if at least one entry was replaced.
                if (wasCorrected)
                    await fnsRep.PersistChangesAsync();
            }

        }

        /// <summary>
        /// Deletes last-viewed entries whose Path is not the exact FullName of any file in the
        /// tree, persisting only when something was removed; any exception is logged instead of
        /// being rethrown.
        /// </summary>
        public async void CheckLastViewedFiles(RootNode rn)
        {
            try
            {
                if (rn != null)
                {
                    var lastViewedFilesRep = Context.CurrentSpace.LastViewedFiles;
                    var all = (await lastViewedFilesRep.GetAllAsync()).ToList();
                    if (all.Count > 0)
                    {
                        var files = ((DirectoryNode)rn).TraverseFiles();
                        // The lookup gives a fast membership test on FullName with case-sensitive
                        // string matching.
                        var filesLookup = files.ToLookup(f => f.FullName);
                        bool wasCorrected = false;
                        foreach (var fs in all)
                        {
                            if (!filesLookup.Contains(fs.Path))
                            {
                                await lastViewedFilesRep.DeleteAsync(fs);
                                wasCorrected = true;
                            }
                        }
                        if (wasCorrected)
                            await lastViewedFilesRep.PersistChangesAsync();
                    }
                }
            }
            catch (System.Exception e)
            {
                NLog.LogManager.GetLogger("general").Error(e, "[checkLastViewedFiles_Exception] Error:" + e.Message);
            }

        }




    }


}
