/*
 * Loads the data the photo screen needs and opens it as the first page of its own navigation
 * frame. On activation with nothing active, it fetches home page info, room info (or an empty
 * picker RoomInfo), users info and the picture shelf. It then derives a name-ordered member list
 * and hands everything to a new PictureShelfHomeViewModel. ReActivate resets the frame and repeats
 * that load, and each completed sync on the given SyncViewModel resets the frame.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Cirrious.MvvmCross.ViewModels;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class PictureShelfContainerViewModel : FrameScreen
    {
        AppContext Context;
        /// <summary>
        /// Handed to the home view model as its composed navigation, while page changes inside this
        /// screen go through the inherited Navigation.
        /// </summary>
        IComposedNavigationService PrimaryNavigation;
        /// <summary>
        /// Both picker factories are only stored here and passed through unchanged to the home view
        /// model.
        /// </summary>
        Tree3.RoomEditViewModel.GetPickerViewModelDelegate GetPickerViewModel;
        Tree3.TreeMemberEditViewModel.GetPickerViewModelDelegate GetMemberPickerViewModel;

        public string ModuleName
        {
            get
            {
                return Context.Tr("Photos", "Fotos", "Photos");
            }
        }

        /// <summary>
        /// Loading runs only while Active is null, so activating with a page already shown just
        /// calls the base. Because the method awaits first, base.OnActivate runs only after all
        /// loads finish.
        /// </summary>
        protected async override void OnActivate()
        {
            if (Active == null)
            {
                var dserv = Cirrious.CrossCore.Mvx.Resolve<Core.IDialogService>();
                var pd = dserv.ShowWaitSpinner("Daten werden geladen", "");

                var ds = Context.DataSource;

                HomePageInfo hpi = await GetHomePageInfo();

                // Rooms are fetched only when home page info exists and ModulMaengel is set.
                // Otherwise an empty RoomInfo with picker selection is used, so the home view
                // model still receives a non-null value.
                RoomInfo roomInfo = hpi != null && hpi.ModulMaengel ? await this.RequireAsync(ds.Snags.GetRoomsInfo) : new RoomInfo()
                {
                    Rooms = new RoomItem[0],
                    PickerItems = new RoomPic[0],
                    SelectType = "picker"
                };
                var ui = await this.RequireAsync(ds.GetUsersInfo);
                var ps = await this.RequireAsync(ds.GetPictureShelf);
                // If any of the three results is null, no page is opened, but the spinner below is
                // still closed.
                if (ps != null && roomInfo != null && ui != null)
                {
                    var users = ui.Users.ToList();
                    var pscm = ps.AnnoPicMembersInfo;
                    System.Collections.Generic.List<UserItem> members;
                    // There are three cases. Without AnnoPicMembersInfo, users of Type 1, 2 or 7
                    // are used. An empty AnnoPicMembersInfo gives no members. Otherwise members
                    // come from its entries, whose first element is read as the id and second as
                    // the name.
                    if (pscm != null)
                    {
                        if (pscm.Count() <= 0)
                        {
                            members = new System.Collections.Generic.List<UserItem>();
                        }
                        else
                        {
                            // Example: users with ids 3 and 5 and entries [5,A], [9,B], [0,C] give
                            // mIds {5,9,0} and out-of-list ids {9,0}. User 5 is kept, entry 9
                            // becomes a new IsFirma item named B, and entry 0 is dropped by the
                            // positive-id check.
                            var mIds = new System.Collections.Generic.HashSet<int>(ps.AnnoPicMembersInfo.Select(p => Convert.ToInt32(p[0])));
                            var userIds = new System.Collections.Generic.HashSet<int>(users.Select(u => u.Id));
                            var userIdsOutOfList = new System.Collections.Generic.HashSet<int>(mIds.Where(m => !userIds.Contains(m)));
                            members = users.Where(u => mIds.Contains(u.Id)).ToList();
                            var un = ps.AnnoPicMembersInfo.Where(l =>
                                userIdsOutOfList.Contains(Convert.ToInt32(l[0])) && Convert.ToInt32(l[0]) > 0).ToList();

                            foreach (var pm in un)
                            {
                                members.Insert(0, new UserItem()
                                {
                                    Id = Convert.ToInt32(pm[0]),
                                    Level = 0,
                                    Name = pm[1],
                                    Role = "",
                                    ShortName = pm[1],
                                    IsFirma = true
                                });
                            };
                            members = members.OrderBy(u => u.Name).ToList();
                        }
                    }
                    else
                    {
                        members = users.Where(
                            u => new int[] { 1, 2, 7 }.Contains(u.Type)).OrderBy(u => u.Name).ToList();
                    }
                    // Sorting again by name here covers all three branches, so the home view model
                    // always receives a name-ordered list.
                    members = members.OrderBy(u => u.Name).ToList();
                    var vm = new PictureShelfHomeViewModel(
                        Context, this.Navigation,
                        roomInfo, members,
                        GetPickerViewModel, GetMemberPickerViewModel, PrimaryNavigation);
                    this.Navigation.Go(vm);
                }
                dserv.CloseWaitSpinner(pd);
            }
            base.OnActivate();
        }
        /// <summary>
        /// Clears the frame only if a page is active, then nulls Active so that OnActivate takes
        /// the full loading path again.
        /// </summary>
        public void ReActivate()
        {
            var root = this.Navigation;
            if (Active != null)
            {
                root.FullReset();
            }
            this.Active = null;
            this.OnActivate();
        }

        /// <summary>
        /// Returns the picture shelf response from the data source through RequireAsync without
        /// changing anything on this view model.
        /// </summary>
        public async Task<PictureShelfSyncResponse> CheckMissingData()
        {
            return await this.RequireAsync(Context.DataSource.GetPictureShelf);
        }

        public PictureShelfContainerViewModel(
            AppContext context,
            IComposedNavigationService navigation,
            SyncViewModel sync,
            Tree3.RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel,
            Tree3.TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel)
        {
            this.Context = context;
            this.PrimaryNavigation = navigation;
            GetPickerViewModel = getPickerViewModel;
            GetMemberPickerViewModel = getMemberPickerViewModel;

            // Any sync executed through this SyncViewModel resets the frame via sync_SyncExecuted.
            sync.SyncExecuted += sync_SyncExecuted;
        }

        private void sync_SyncExecuted(object arg1, EventArgs arg2)
        {
            Navigation.Reset();
        }

        async Task<HomePageInfo> GetHomePageInfo()
        {
            return await Context.DataSource.GetHomeScreenInfo();
        }
    }
}
