/*
 * Builds the photo shelf list page. On activation it merges remote shelf pictures with local
 * unsynced ones and collects misc tags into the shared PictureShelfState. For each picture it
 * creates a thumbnail item plus a capture-interface view model with room and liable-member
 * pickers. Tapping a thumbnail opens a PictureShelfSlideContainerViewModel over the same pictures,
 * state and capture view models, and the add button opens one that starts at the camera.
 * ShelfState is built once from the constructor's room info and members and shared with every page
 * opened from here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cirrious.MvvmCross.ViewModels;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class PictureShelfHomeViewModel 
        : FrameViewModelBase
    {
        private readonly PictureShelfState ShelfState;
        /// <summary>
        /// Null until the first OnActivate completes; buttonAdd_Click passes it along in whatever
        /// state it has.
        /// </summary>
        private AnnotatedPictures AnnotatedPictures;
        private IComposedNavigationService ComposedNavigation;
        private BindableCollection<PictureShelfGroupItemViewModel> _PicItems;
        public BindableCollection<PictureShelfGroupViewModel> Groups { get; protected set; }

        public BindableCollection<PictureShelfGroupItemViewModel> PicItems
        {
            get
            {
                return _PicItems;
            }
            set
            {
                _PicItems = value;
                NotifyOfPropertyChange(() => PicItems);
            }
        }
        /// <summary>
        /// Liable-member choices, replaced on each activation. The first entry is always the
        /// no-selection pair with a null key.
        /// </summary>
        List<Mobile.NorroTor.ViewModels.Tree3.Pair<int?>> LiableMemberIds =
            new List<Mobile.NorroTor.ViewModels.Tree3.Pair<int?>>();
        /// <summary>
        /// Replaced only when activation finds at least one picture, so it keeps the previous list
        /// when the shelf becomes empty.
        /// </summary>
        private List<PictureShelfCaptureInterfaceViewModel> apsPictures = new List<PictureShelfCaptureInterfaceViewModel>();

        public PictureShelfHomeViewModel(
            AppContext context,
            IFragmentNavigationService navigation,
            RoomInfo roomInfo, ICollection<UserItem> members,
            Tree3.RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel,
            Tree3.TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel,
            IComposedNavigationService composedNavigation
            ) : base(context, navigation)
        {
            ComposedNavigation = composedNavigation;
            ShelfState = new PictureShelfState(
                roomInfo, members,
                getPickerViewModel, getMemberPickerViewModel
            );
            var addButton = new ApplicationBarIconButton(new Uri("Content/Icons/addSnag.png", UriKind.Relative))
            {
                Text = "Neu"
            };
            // The add button is the only app bar button, and its click starts the camera flow in a
            // new slide container.
            addButton.Click += buttonAdd_Click;
            base.ButtonsInternal = new BindableCollection<ApplicationBarIconButton>
            {
                addButton
            };

            this.PicItems = new BindableCollection<PictureShelfGroupItemViewModel>();
            this.Title = context.Tr("Photos", "Fotos", "Photos");
        }

        /// <summary>
        /// The scroll position properties are plain storage with no change notification.
        /// </summary>
        int _lvScrollIndex;
        public int LVScrollIndex
        {
            get
            {
                return _lvScrollIndex;
            }
            set
            {
                _lvScrollIndex = value;
            }
        }
        int _lvScroll_X;
        public int LVScroll_X
        {
            get
            {
                return _lvScroll_X;
            }
            set
            {
                _lvScroll_X = value;
            }
        }
        int _lvScroll_Y;
        public int LVScroll_Y
        {
            get
            {
                return _lvScroll_Y;
            }
            set
            {
                _lvScroll_Y = value;
            }
        }
        protected async override void OnActivate()
        {
            var dserv = Cirrious.CrossCore.Mvx.Resolve<Core.IDialogService>();
            var pd = dserv.ShowWaitSpinner("Vorschaubilder werden vorbereitet", "");

            // Unlike the container, base activation runs before loading, right after the spinner
            // appears.
            base.OnActivate();
            
            var ps = await Context.DataSource.GetPictureShelf();
            // A missing shelf or item list yields no remote pictures instead of failing.
            var remotePictures = (ps != null && ps.AllItems != null ? ps.AllItems : new List<PermanentAnnotatedPicture>()).Cast<AnnotatedPicture>();
            var twmIps = await Context.CurrentSpace.UnsyncedPictures.GetAllAsync();
            var localPictures = twmIps.Cast<AnnotatedPicture>();
            var pictures = remotePictures.ToList();
            // Each local picture is inserted at the front, so locals come before remotes in
            // reverse of their fetched order: locals a, b, c and remote r give c, b, a, r.
            foreach (var translatedWMIP in localPictures)
            {
                pictures.Insert(0, translatedWMIP);
            }
            
            if (ps != null)
            {
                ShelfState.AddMiscTags(ps.MiscTagValues); 
            }
            // Tags come both from the shelf's own tag values and from every picture's selected
            // tags; the state drops blanks and duplicates.
            ShelfState.AddMiscTags(pictures.SelectMany(p => p.SelectedMiscTagValues));

            var aps = new AnnotatedPictures(pictures);

            // This local shadows the field until it is stored on the next line, and it puts the
            // no-selection pair ahead of the member pairs.
            var LiableMemberIds = new List<Mobile.NorroTor.ViewModels.Tree3.Pair<int?>>(
                new Mobile.NorroTor.ViewModels.Tree3.Pair<int?>[] {
                    new Tree3.Pair<int?>("Keine Auswahl", null)
                }.Union(from m in ShelfState.Members select new Mobile.NorroTor.ViewModels.Tree3.Pair<int?>(m.Name, m.Id)));

            this.LiableMemberIds = LiableMemberIds;
            var apspictures = new List<PictureShelfCaptureInterfaceViewModel>();
            if (aps.Count > 0)
            {

                var images = new BindableCollection<PictureShelfGroupItemViewModel>();
                foreach (var ap in aps)
                {
                    var ii = GetImageInfo(ap);
                    Uri uri = ii != null ? Context.CurrentSpace.GetLocalUri(ii.GetPreviewRelativePath(215)) : null;
                    // A picture whose LiableMemberId is null or matches no member gets the first,
                    // no-selection pair. SingleOrDefault throws if two pairs share that key, so
                    // member ids must be unique here.
                    var SelectedLiableMemberId = LiableMemberIds.SingleOrDefault(
                        p => p.Key == ap.LiableMemberId
                    ) ?? LiableMemberIds.First();

                    // The room picker starts at the picture's room identifier and is disabled when
                    // the shelf's RoomInfo fails IsValidRoomInfo.
                    var RoomPicker = new Mobile.NorroTor.ViewModels.Tree3.RoomEditViewModel(
                                                Navigation,
                                                "Raum",
                                                ShelfState.RoomInfo,
                                                ap.RoomIdentifier,
                                                ShelfState.GetPickerViewModel
                                            )
                    {
                        IsEnabled = RoomPickerViewModelBase.IsValidRoomInfo(ShelfState.RoomInfo)
                    };

                    // The picker's member list is rebuilt for each picture as a sorted copy with a
                    // no-selection item of Id 0 in front, whereas the pair list uses a null key
                    // for the same choice.
                    var members_ = ShelfState.Members.ToList();
                    members_ = members_.OrderBy(u => u.Name).ToList();
                    members_.Insert(0, new UserItem
                    {
                        Id = 0,
                        Level = 0,
                        Name = "Keine Auswahl",
                        Role = "",
                        ShortName = "Keine Auswahl",
                        IsFirma = true
                    });
                    var uinfo = new UserInfo() { Users = members_.ToArray() };
                    // The edit-access field and the member picker both start at the selected
                    // pair's key, and the picker is disabled when the built UserInfo fails
                    // IsValidUserInfo.
                    var LiableMemberId = new Tree3Value<int?>(new Tree3Info.Field { Access = Tree3Info.Field.AccEnum.Edit }, SelectedLiableMemberId.Key);
                    var LiableMemberIdVm = new Tree3.TreeMemberEditViewModel(context, LiableMemberId, Navigation, uinfo, ShelfState.GetMemberPickerViewModel, SelectedLiableMemberId == null ? "Firma" : SelectedLiableMemberId.Title)
                        {
                            Value = SelectedLiableMemberId.Key,
                            IsEnabled = MemberPickerViewModelBase.IsValidUserInfo(uinfo)
                        };

                    // The reduced-interface setting is awaited anew for every picture.
                    apspictures.Add(new PictureShelfCaptureInterfaceViewModel(
                        Context, Navigation, ShelfState, ap, this.LiableMemberIds,
                        SelectedLiableMemberId, RoomPicker, LiableMemberIdVm, uri,
                        await Context.DataSource.UseReducedAnnoPicInterfaceInAppAsync()
                    ));
                    // Items are created without a navigate callback; it is assigned below once the
                    // callback exists.
                    var item = new PictureShelfGroupItemViewModel(Context, null, ap, ii, SelectedLiableMemberId, RoomPicker);
                    images.Add(item);
                }
                apsPictures = apspictures;
                // Opens the slide container at the tapped picture, sharing the same pictures,
                // state, liable-member choices and capture view models.
                Action<AnnotatedPicture> navigate = async (annotatedPicture) =>
                {
                    var vm = new PictureShelfSlideContainerViewModel(Context, Navigation, ShelfState, aps, annotatedPicture, ComposedNavigation, LiableMemberIds, apspictures, await Context.DataSource.UseReducedAnnoPicInterfaceInAppAsync());
                    Navigation.Go(vm);
                };
                // Assigning a fresh collection raises the PicItems change before the items are
                // added to it.
                PicItems = new BindableCollection<PictureShelfGroupItemViewModel>();
                foreach (var item in images.AsQueryable())
                {
                    item.Navigate = navigate;
                    PicItems.Add(item);
                }
            } else
            {
                PicItems = new BindableCollection<PictureShelfGroupItemViewModel>();
            }
            this.AnnotatedPictures = aps;
            dserv.CloseWaitSpinner(pd);
        }

        /// <summary>
        /// Runs the full activation load only when the flag is true; false does nothing.
        /// </summary>
        public void DoActivate(bool activate)
        {
            if (activate)
            {
                OnActivate();
            }
        }

        /// <summary>
        /// Temporary pictures map to their local picture id with the flag true, or to null when
        /// they have no local id. Permanent pictures map to their file id with the flag false, and
        /// any other type gives null.
        /// </summary>
        public static ImageInfo GetImageInfo(AnnotatedPicture p)
        {
            if (p is TemporaryAnnotatedPicture)
            {
                var tmp = (TemporaryAnnotatedPicture)p;
                return tmp.LocalPictureId.HasValue ?
                    new ImageInfo(true, tmp.LocalPictureId.Value, tmp.PictureExtension, ImageSize.None)
                    : null;
            }
            if (p is PermanentAnnotatedPicture)
            {
                var perm = (PermanentAnnotatedPicture)p;
                return new ImageInfo(false, perm.PictureFileId, perm.PictureExtension, ImageSize.None);
            }
            return null;
        }

        /// <summary>
        /// Opens the slide container with no starting picture and, only after navigating to it,
        /// asks it to take a picture from the camera.
        /// </summary>
        private async void buttonAdd_Click(object sender, EventArgs e)
        {
            var vm = new PictureShelfSlideContainerViewModel(Context, Navigation, ShelfState, AnnotatedPictures, null, ComposedNavigation, LiableMemberIds, apsPictures, await Context.DataSource.UseReducedAnnoPicInterfaceInAppAsync());
            Navigation.Go(vm);
            vm.TakePictureFromCamera();
        }
    }
}
