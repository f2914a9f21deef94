/*
 * View model behind a form that captures a photo and annotates it with a room, a responsible
 * member, free text, selectable tags and an optional plan marking. It wraps an AnnotatedPicture.
 * When that picture is a TemporaryAnnotatedPicture, setters and capture callbacks write straight
 * through to it; otherwise the form shows data but does not edit it. The room and member pickers
 * push their values in through PropertyChanged. Almost every change to this view model's own
 * properties re-raises as EditOccured. After construction, ActivateInterface must be called to
 * build the tag list and its Rx subscription, and Dispose ends that subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Android;
using Android.App;
using Android.Content.PM;
using Android.Locations;
using Android.Media;
using Android.OS;
using AndroidX.Core.Content;
using NLog;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.MvvmCross.ViewModels;
using Pair = Torbeno.Mobile.NorroTor.ViewModels.Tree3.Pair<int?>;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.ViewModels.Tree3;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using MessageBox = System.Windows.MessageBox;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class PictureShelfCaptureInterfaceViewModel : PropertyChangedBase, ICaptureViewModel, IDisposable
    {
        /// <summary>
        /// Raised by markingClick with the translated names of the files tab and the photos tab,
        /// just before jumping to the file tree. The event is static, so its handlers are shared by
        /// every instance.
        /// </summary>
        public delegate void OnGoToFiles(string FilesTabName, string sourceTabName);
        public static event OnGoToFiles GoToFiles;

        public string MarkingFieldDesc { get; set; } = "Verortung";

        #region Private Fields

        private readonly AppContext Context;
        private readonly PictureShelfState ShelfState;

        private readonly IFragmentNavigationService Navigation;
        /// <summary>
        /// Holds the merged subscription to the PropertyChanged events of the current tag items. It
        /// is replaced whenever the item set grows and disposed in Dispose.
        /// </summary>
        private IDisposable MiscTagsSubscription;

        private RoomEditViewModel _RoomPicker;
        private TreeMemberEditViewModel _MemberPicker;
        private int? _LiableMemberIdentifier;
        private string _RoomIdentifier;
        private string _Text;
        private BindableCollection<SelectableItem> _MiscTagValues;
        private Pair _SelectedLiableMemberId;
        private List<int?> _LiableMemberIds;
        private Pair _SelectedRoomPickerId;
        private List<Pair> _RoomPickerIds;
        private Visibility _SquareVisibility;
        private Visibility _ThumbImageVisibility;
        private Visibility _MiscTagHintVisibility;
        private Visibility _MiscTagGeneralVisibility;
        private Uri _ImageUri;

        private string geoDetectMsg = "";

        private Visibility _MarkingFieldVisibility;
        private Visibility _MarkingButtonsVisibility;
        private Visibility _MarkingSetBtnVisibility;

        #endregion


        /// <summary>
        /// EditOccured fires for most own-property changes and every tag toggle. MiscTagEditOccured
        /// fires only for tag toggles. ClickNew passes true from ClickNewEmptyBtn and false from
        /// ClickNewBtn.
        /// </summary>
        public event EventHandler<EventArgs> EditOccured;
        public event EventHandler<EventArgs> MiscTagEditOccured;
        public event EventHandler<bool> ClickNew;


        #region Public Properties

        public string Label => "Kein Bild aufgenommen";
        public Visibility GeoVisibility => Visibility.Collapsed;

        public string GeoCoordinate
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Turns an EXIF-style rational triple such as "48/1,30/1,3600/100" into decimal degrees.
        /// In that example, degrees 48, minutes 30 and seconds 36 give 48 + 30/60 + 36/3600 =
        /// 48.51. A reference of "S" or "W" negates the result. Any parse failure, missing part or
        /// null input lands in the catch and returns the empty string.
        /// </summary>
        private string convertRationalLatLonToFloatString(string rationalString, string ratRef)
        {
            const string NOT_VALID = "";

            // Formatting with en-US makes the output use a dot as the decimal separator, whatever
            // the device locale.
            var cultureInfo = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            try
            {

                string[] parts = rationalString.Split(",");
                string[] subparts = parts[0].Split("/");
                double degrees = (double.Parse(subparts[0].Trim()) / double.Parse(subparts[1].Trim()));
                subparts = parts[1].Split("/");
                double minutes = (double.Parse(subparts[0].Trim()) / double.Parse(subparts[1].Trim()));
                subparts = parts[2].Split("/");
                double minsec = (double.Parse(subparts[0].Trim()) / double.Parse(subparts[1].Trim()));

                double absResult = (degrees) + (minutes / 60) + (minsec / 3600);
                if (ratRef.Equals("S") || ratRef.Equals("W"))
                {
                    // südliche Breitengrade sind negativ,
                    // westliche Längengrade sind negativ
                    return (((float)(-absResult)).ToString(cultureInfo));
                }
                return ((float)absResult).ToString(cultureInfo);
            }
            catch (Exception)
            {}
            return NOT_VALID;
        }

        /// <summary>
        /// Each read of this property builds a new command object. The same holds for the other
        /// command properties below.
        /// </summary>
        public ICommand UpdateGCCommand => new MvxCommand(UpdateGeoCoordinatesDialog);

        /// <summary>
        /// Asks for confirmation first; on Abbrechen nothing changes. After OK, it writes geo
        /// coordinates into the image file's EXIF only when GPS capture is enabled and the GPS
        /// service check returns an empty message. The EXIF date is rewritten in every OK case. Any
        /// GPS message is shown only after both writes finish.
        /// </summary>
        private async void UpdateGeoCoordinatesDialog()
        {
            var res = await MessageBox.ShowAsync("Wollen Sie die Koordinaten aktualisieren?", "Standortkoordinaten",
                "OK", "Abbrechen", true);
            if (res == MessageBoxResult.OK)
            {
                geoDetectMsg = "Werden bestimmt...";
                NotifyOfPropertyChange(() => GeoCoordinate);

                GPSServiceCheckResult gpsCheck = null;
                var dserv = Mvx.Resolve<IDialogService>();
                // Resolves the stored image behind Picture, so the EXIF writes below target its
                // relative path.
                var ii = PictureShelfHomeViewModel.GetImageInfo(Picture);
                if (Context.State.CaptureGpsData)
                {
                    gpsCheck = dserv.isGPSServiceAvailable(Context);
                    if (string.IsNullOrEmpty(gpsCheck.Message))
                    {
                        await Context.CurrentSpace.SetExifGeoCoordinatesAsync(ii.GetRelativePath());
                    }
                }

                await Context.CurrentSpace.SetExifDateAsync(ii.GetRelativePath()); 

                if (gpsCheck != null && (!string.IsNullOrEmpty(gpsCheck.Message)))
                {
                    await MessageBox.ShowAsync(gpsCheck.Message, "Geo-Koordinaten", "OK", "", true);
                }

                NotifyOfPropertyChange(() => GeoCoordinate);
            }
        }



        public TreeMemberEditViewModel MemberPicker
        {
            get { return _MemberPicker; }
            set
            {
                _MemberPicker = value;
                NotifyOfPropertyChange(() => MemberPicker);
            }
        }

        /// <summary>
        /// Writes through to the editable picture, then notifies the two derived member properties.
        /// Because of the handler attached in the constructor, each of the three notifications
        /// raises EditOccured, so one assignment fires it three times.
        /// </summary>
        public int? LiableMemberIdentifier
        {
            get { return _LiableMemberIdentifier; }
            set
            {
                if (TemporaryPicture != null)
                {
                    TemporaryPicture.LiableMemberId = value;
                }
                _LiableMemberIdentifier = value;
                NotifyOfPropertyChange(() => LiableMemberIdentifier);
                NotifyOfPropertyChange(() => LiableMemberIds);
                NotifyOfPropertyChange(() => SelectedLiableMemberId);
            }
        }

        public RoomEditViewModel RoomPicker
        {
            get { return _RoomPicker; }
            set
            {
                _RoomPicker = value;
                NotifyOfPropertyChange(() => RoomPicker);
            }
        }

        /// <summary>
        /// Mirrors LiableMemberIdentifier for the room: it writes through to the editable picture
        /// and refreshes the derived room properties.
        /// </summary>
        public string RoomIdentifier
        {
            get { return _RoomIdentifier; }
            set
            {
                if (TemporaryPicture != null)
                {
                    TemporaryPicture.RoomIdentifier = value;
                }
                _RoomIdentifier = value;
                NotifyOfPropertyChange(() => RoomIdentifier);
                NotifyOfPropertyChange(() => RoomPickerIds);
                NotifyOfPropertyChange(() => SelectedRoomPickerId);
            }
        }

        /// <summary>
        /// Writes through only in edit mode. The constructor sets this property before the change
        /// handler is attached, so the initial copy does not count as an edit.
        /// </summary>
        public string Text
        {
            get { return _Text; }
            set
            {
                if (TemporaryPicture != null)
                {
                    TemporaryPicture.Text = value;
                }
                _Text = value;
                NotifyOfPropertyChange(() => Text);
            }
        }

        public BindableCollection<SelectableItem> MiscTagValues
        {
            get { return _MiscTagValues; }
            set
            {
                _MiscTagValues = value;
                NotifyOfPropertyChange(() => MiscTagValues);
            }
        }


        /// <summary>
        /// Computed from MemberPicker on every read, not from _LiableMemberIdentifier. It shows the
        /// member name, or the placeholder when the picker's Value is null. The int part is always
        /// 0. MemberPicker must be non-null here.
        /// </summary>
        public Pair SelectedLiableMemberId
        {
            get
            {
                if (MemberPicker.Value != null)
                {
                    return new Pair(MemberPicker.MemberName, 0);
                }
                else
                {
                    return new Pair("Keine Auswahl", 0);
                }
            }
        }


        /// <summary>
        /// A one-item list holding the current choice or the placeholder, rebuilt on every read. A
        /// bound spinner therefore only ever offers the current selection.
        /// </summary>
        public List<Pair> LiableMemberIds
        {
            get
            {
                if (MemberPicker.Value != null)
                {
                    return new List<Pair>() { new Pair(MemberPicker.MemberName, 0) };
                }
                else
                {
                    return new List<Pair>() { new Pair("Keine Auswahl", 0) };
                }
            }
        }

        /// <summary>
        /// Uses IsNullOrWhiteSpace, so a room value of only spaces shows the placeholder just like
        /// null.
        /// </summary>
        public Pair SelectedRoomPickerId
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(RoomPicker.Value))
                {
                    return new Pair(RoomPicker.Value, 0);
                }
                else
                {
                    return new Pair("Keine Auswahl", 0);
                }
            }
        }

        public List<Pair> RoomPickerIds
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(RoomPicker.Value))
                {
                    return new List<Pair>() { new Pair(RoomPicker.Value, 0) };
                }
                else
                {
                    return new List<Pair>() { new Pair("Keine Auswahl", 0) };
                }
            }
        }

        public Visibility SquareVisibility
        {
            get { return _SquareVisibility; }
            set
            {
                _SquareVisibility = value;
                NotifyOfPropertyChange(() => SquareVisibility);
            }
        }


        public Visibility ThumbImageVisibility
        {
            get { return _ThumbImageVisibility; }
            set
            {
                _ThumbImageVisibility = value;
                NotifyOfPropertyChange(() => ThumbImageVisibility);
            }
        }


        public Visibility MiscTagHintVisibility
        {
            get { return _MiscTagHintVisibility; }
            set
            {
                _MiscTagHintVisibility = value;
                NotifyOfPropertyChange(() => MiscTagHintVisibility);
            }
        }

        /// <summary>
        /// Recomputed on every read from the reduced-interface flag. When it is collapsed, reading
        /// it also collapses MiscTagHintVisibility. That read has a side effect: a change
        /// notification and an EditOccured.
        /// </summary>
        public Visibility MiscTagGeneralVisibility
        {
            get
            {
                _MiscTagGeneralVisibility =
                    UseReducedAnnoPicInterfaceInApp ? Visibility.Collapsed : Visibility.Visible;
                if (_MiscTagGeneralVisibility == Visibility.Collapsed)
                {
                    MiscTagHintVisibility = Visibility.Collapsed;
                }
                return _MiscTagGeneralVisibility;
            }
        }

        /// <summary>
        /// Keeps the thumbnail and the placeholder square mutually exclusive. A null URI hides the
        /// thumbnail and shows the square; any URI does the reverse. Only the last three
        /// notifications raise EditOccured, because the visibility ones are excluded in the change
        /// handler.
        /// </summary>
        public Uri ImageUri
        {
            get { return _ImageUri; }
            set
            {
                _ImageUri = value;
                ThumbImageVisibility = value == null ? Visibility.Collapsed : Visibility.Visible;
                SquareVisibility = ThumbImageVisibility == Visibility.Collapsed
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                NotifyOfPropertyChange(() => ImageUri);
                NotifyOfPropertyChange(() => GeoVisibility);
                NotifyOfPropertyChange(() => GeoCoordinate);
            }
        }

        public Visibility MarkingFieldVisibility
        {
            get { return _MarkingFieldVisibility; }
            set
            {
                _MarkingFieldVisibility = value;
                NotifyOfPropertyChange(() => MarkingFieldVisibility);
            }
        }

        /// <summary>
        /// This property, SignUri and BtnMarkingSetName are derived from Picture.Marking and have
        /// no backing fields. The marking commands therefore notify all three by hand after
        /// changing the marking.
        /// </summary>
        public string MarkingFileName
        {
            get
            {
                if (Picture.Marking != null)
                {
                    return ("gesetzt");
                }
                else
                {
                    return ("keine");
                }
            }
        }

        public string SignUri
        {
            get
            {
                if (Picture.Marking != null)
                {
                    return ("/Content/Icons/haeckchenGruen.png");
                }
                return null;
            }
        }

        public string BtnMarkingSetName
        {
            get
            {
                if (Picture.Marking != null)
                {
                    return ("Ändern");
                }
                return ("Hinzufügen");
            }
        }

        public Visibility MarkingButtonsVisibility
        {
            get { return _MarkingButtonsVisibility; }
            set
            {
                _MarkingButtonsVisibility = value;
                NotifyOfPropertyChange(() => MarkingButtonsVisibility);
            }
        }
        public Visibility MarkingSetBtnVisibility
        {
            get { return _MarkingSetBtnVisibility; }
            set
            {
                _MarkingSetBtnVisibility = value;
                NotifyOfPropertyChange(() => MarkingSetBtnVisibility);
            }
        }

        /// <summary>
        /// True only when the constructor received a TemporaryAnnotatedPicture. Capture callbacks,
        /// RemoveImage and the marking commands dereference TemporaryPicture and need this to be
        /// true.
        /// </summary>
        public bool IsEditEnabled => TemporaryPicture != null;

        /// <summary>
        /// When set, TemporaryPicture is the same object as Picture, so writes through it are
        /// visible through Picture as well.
        /// </summary>
        public TemporaryAnnotatedPicture TemporaryPicture { get; protected set; }
        public AnnotatedPicture Picture { get; set; }

        public bool UseReducedAnnoPicInterfaceInApp { get; protected set; }

        #endregion

        /// <summary>
        /// Both pickers must be non-null, since their events are subscribed directly.
        /// Picture-related fields are set before Text and ImageUri, so the write-through targets
        /// exist. The own PropertyChanged handler is attached last, so nothing assigned here raises
        /// EditOccured.
        /// </summary>
        public PictureShelfCaptureInterfaceViewModel(
            AppContext context,
            IFragmentNavigationService navigation,
            PictureShelfState shelfState,
            AnnotatedPicture picture,
            List<Pair> liableMemberIds,
            Pair liableMember,
            RoomEditViewModel roomPicker,
            TreeMemberEditViewModel memberPicker,
            Uri imageUri,
            bool ReducedAnnoPicInterface
        )
        {
            Context = context;
            TemporaryPicture = picture as TemporaryAnnotatedPicture;
            Picture = picture;
            Navigation = navigation;
            ShelfState = shelfState;
            UseReducedAnnoPicInterfaceInApp = ReducedAnnoPicInterface;
            RoomPicker = roomPicker;
            MemberPicker = memberPicker;
            Text = picture.Text;
            ImageUri = imageUri;

            RoomPicker.PropertyChanged += RoomPicker_PropertyChanged;
            MemberPicker.PropertyChanged += MemberPicker_PropertyChanged;

            PropertyChanged += PictureShelfCaptureInterfaceViewModel_PropertyChanged;
        }

        /// <summary>
        /// Seeds RoomIdentifier from the room picker. It then builds one item per shelf-wide tag
        /// value, preselected when the picture already carries it and enabled only in edit mode.
        /// The collection is assigned before subscribing and before the hint update, because both
        /// read it. CollectionChanged is hooked last so that the initial fill does not pass through
        /// the add handler.
        /// </summary>
        public void ActivateInterface()
        {
            RoomIdentifier = RoomPicker.Value;

            var values = ShelfState.MiscTagValues.Select
            (s => new SelectableItem
            {
                IsSelected = Picture.SelectedMiscTagValues.Contains(s),
                Content = s,
                IsEnabled = IsEditEnabled
            });

            MiscTagValues = new BindableCollection<SelectableItem>(values);
            SubscribeToMiscTagChanges();

            SetMiscTagHintVisibility();

            MiscTagValues.CollectionChanged += MiscTagValues_CollectionChanged;
        }

        /// <summary>
        /// Every own property change except the two image-area visibilities counts as an edit. That
        /// includes MiscTagHintVisibility and the marking visibilities set by
        /// SetMiscTagHintVisibility.
        /// </summary>
        private void PictureShelfCaptureInterfaceViewModel_PropertyChanged
            (object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName) {
                case "ThumbImageVisibility":
                case "SquareVisibility":
                break;
                default:
                    OnEditOccured();
                    break;
            }

            
        }

        /// <summary>
        /// The delegate is copied to a local first, so an unsubscribe between the null check and
        /// the call cannot leave a null reference. OnClickNew and OnEditMiscTagOccured follow the
        /// same pattern.
        /// </summary>
        private void OnEditOccured()
        {
            var handler = EditOccured;
            handler?.Invoke(this, EventArgs.Empty);
        }

        private void OnClickNew(bool empty)
        {
            var handler = ClickNew;
            handler?.Invoke(this, empty);
        }

        private void OnEditMiscTagOccured()
        {
            var handler = MiscTagEditOccured;
            handler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The tag hint shows only when the tag list is empty. The three marking visibilities are
        /// set after the asynchronous plan query completes. The marking field needs an active plan
        /// and an existing marking. The change/delete buttons additionally need edit mode. The set
        /// button needs edit mode, an active plan and no marking, so it and the change/delete
        /// buttons are never both visible. Callers do not await this method.
        /// </summary>
        private async void SetMiscTagHintVisibility()
        {
            var miscTagsAreAvailable = MiscTagValues.Count > 0;
            MiscTagHintVisibility = miscTagsAreAvailable ? Visibility.Collapsed : Visibility.Visible;

            bool planIsActive = await Context.DataSource.IsLocationPinpointingOnPlanActiveAsync();
            MarkingFieldVisibility = (planIsActive && Picture.Marking != null) ? Visibility.Visible : Visibility.Collapsed;
            MarkingButtonsVisibility = (IsEditEnabled && planIsActive && Picture.Marking != null) ? Visibility.Visible : Visibility.Collapsed;
            MarkingSetBtnVisibility = (IsEditEnabled && planIsActive && Picture.Marking == null) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Unlike the visibilities above, this ignores whether a marking already exists; it needs
        /// only edit mode and an active plan.
        /// </summary>
        public async Task<bool> MarkingBtnIsVisible()
        {
            bool planIsActive = await Context.DataSource.IsLocationPinpointingOnPlanActiveAsync();
            return (IsEditEnabled && planIsActive);
        }

        /// <summary>
        /// Only Add actions are handled; removals and resets are ignored. It resubscribes first,
        /// because the merged observable only covers the items present when it was built. Newly
        /// added items that are already selected are then copied into the picture's tag values.
        /// </summary>
        private void MiscTagValues_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                SubscribeToMiscTagChanges();

                foreach (SelectableItem item in e.NewItems.Cast<SelectableItem>())
                {
                    if (item.IsSelected)
                    {
                        Picture.SelectedMiscTagValues.Add(item.Content);
                    }
                }

                SetMiscTagHintVisibility();
                OnEditOccured();
            }
        }

        /// <summary>
        /// Disposes the previous subscription and builds one observable per current item from its
        /// PropertyChanged event, found by name. The merge enumerates the items when it is
        /// subscribed. Any property change on an item reapplies that item's selection state:
        /// selected adds its Content to the picture's tags, unselected removes it. Both edit events
        /// are then raised.
        /// </summary>
        private void SubscribeToMiscTagChanges()
        {
            if (MiscTagsSubscription != null)
            {
                MiscTagsSubscription.Dispose();
            }

            var changing = MiscTagValues.Select
            (item => Observable.FromEventPattern<
                PropertyChangedEventArgs>(item, "PropertyChanged")
            );

            var merged = Observable.Merge(changing);

            MiscTagsSubscription = merged.Subscribe
            (
                evt =>
                {
                    var item = (SelectableItem)evt.Sender;
                    var val = item.Content;

                    if (item.IsSelected)
                    {
                        Picture.SelectedMiscTagValues.Add(val);
                    }
                    else
                    {
                        Picture.SelectedMiscTagValues.Remove(val);
                    }

                    OnEditOccured();
                    OnEditMiscTagOccured();
                }
            );
        }

        /// <summary>
        /// Any property change on the picker, whatever its name, copies the picker's Value into
        /// RoomIdentifier. The sender is cast, so only the room picker may be wired here.
        /// </summary>
        private void RoomPicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var rep = (RoomEditViewModel) sender;
            RoomIdentifier = rep.Value;
        }

        /// <summary>
        /// Same pattern for the member picker, which feeds LiableMemberIdentifier.
        /// </summary>
        private void MemberPicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var rep = (TreeMemberEditViewModel)sender;
            LiableMemberIdentifier = rep.Value;
        }

        /// <summary>
        /// A null ImageInfo clears the image, which through the ImageUri setter shows the
        /// placeholder square.
        /// </summary>
        private void SetImageUri(ImageInfo ii)
        {
            ImageUri = ii != null ? Context.CurrentSpace.GetLocalUri(ii.GetPreviewRelativePath(215)) : null;
        }

        /// <summary>
        /// On Android 6 and later, it checks the media permission and the camera permission
        /// separately, so both warnings can appear. It does not request permissions; it only
        /// explains how to grant them. When GPS capture is on, a position fetch starts on a
        /// background task without being awaited, so the camera opens at once. Image size and JPEG
        /// quality come from the state for the current space. The cancel callback does nothing.
        /// </summary>
        public void TakePictureFromCamera()
        {
            var hasPermissions = true;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                var act = Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity;
                if (ContextCompat.CheckSelfPermission(act, Torbeno.AppPermissions.MediaAccessPermission) != Permission.Granted)
                {
                    hasPermissions = false;
                    MessageBox.Show(
                        "ACHTUNG! Ohne erteilte Speicher-Berechtigung kann die App nicht zuverlässig funktionieren." +
                        "Bitte gehen Sie zu den Einstellungen auf Ihrem Smartphone, wählen Sie torbenoPROJECT-App aus und erteilen Sie diese Berechtigung.");
                }

                if (ContextCompat.CheckSelfPermission(act, Manifest.Permission.Camera) != Permission.Granted)
                {
                    hasPermissions = false;
                    MessageBox.Show(
                        "ACHTUNG! Ohne erteilte Kamera-Berechtigung kann die App nicht zuverlässig funktionieren. " +
                        "Bitte gehen Sie zu den Einstellungen auf Ihrem Smartphone, wählen Sie torbenoPROJECT-App aus und erteilen Sie diese Berechtigung.");
                }
            }

            if (hasPermissions)
            {
                if (Context.State.CaptureGpsData)
                {
                    Task.Run(async () =>
                    {
                        await GeoCoordinateEditViewModel.GetCurrentGeoPosition();
                    });
                }

                MvxPictureCameraChooserTask taskChooser = new MvxPictureCameraChooserTask();

                taskChooser.TakePicture
                (
                    Context.State.GetCapturedImageSize(Context.CurrentSpace),
                    Context.State.GetJpegQuality(Context.CurrentSpace),
                    taskChooser_CompletedTake,
                    () => { }
                );
            }
        }

        /// <summary>
        /// Stores the stream through the data source under a fixed name in the personal folder. The
        /// recorded extension is therefore always ".jpg", from Path.GetExtension on
        /// "poolarphoto.jpg". No EXIF data is written here.
        /// </summary>
        private async void taskChooser_Completed(System.IO.Stream stream)
        {
            using (stream)
            {
                var externalPicturesPath =
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

                var filename =
                    Path.Combine(externalPicturesPath, "poolarphoto.jpg");

                var ii = await Context.DataSource.AcquireImageTaskCompleted(
                    Context.State, stream, filename
                );

                TemporaryPicture.LocalPictureId = ii.Id;
                TemporaryPicture.PictureExtension = Path.GetExtension(filename);
                SetImageUri(ii);
            }

        }


        /// <summary>
        /// The wait spinner covers storing the image and the EXIF writes, and the stream is
        /// disposed at the end of the using block. Geo coordinates are written only when GPS
        /// capture is on and the service check message is empty; the date is written in every case.
        /// Any GPS message is shown after the spinner closes, so it is not hidden behind it.
        /// </summary>
        private async void taskChooser_CompletedTake(System.IO.Stream stream)
        {
            GPSServiceCheckResult gpsCheck = null;

            var dserv = Mvx.Resolve<IDialogService>();
            var pd = dserv.ShowWaitSpinner("Das Bild wird gespeichert", "");

            using (stream)
            {

                var externalPicturesPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

                var filename = Path.Combine(externalPicturesPath, "poolarphoto.jpg");

                var ii = await Context.DataSource.AcquireImageTaskCompleted(
                    Context.State, stream, filename
                );

                if (Context.State.CaptureGpsData)
                {

                    gpsCheck = dserv.isGPSServiceAvailable(Context);
                    if (string.IsNullOrEmpty(gpsCheck.Message))
                    {
                        await Context.CurrentSpace.SetExifGeoCoordinatesAsync(ii.GetRelativePath());
                    }
                }

                await Context.CurrentSpace.SetExifDateAsync(ii.GetRelativePath());

                TemporaryPicture.LocalPictureId = ii.Id;
                TemporaryPicture.PictureExtension = Path.GetExtension(filename);
                SetImageUri(ii);
            }
            
            dserv.CloseWaitSpinner(pd);

            if (gpsCheck != null && (!string.IsNullOrEmpty(gpsCheck.Message)))
            {
                await MessageBox.ShowAsync(gpsCheck.Message, "Geo-Koordinaten", "OK", "",
                    true);
            }
        }



        /// <summary>
        /// Reads the picked file's original EXIF datetime before copying it. Any failure, including
        /// a null response, is swallowed, and a blank value becomes the empty string passed to
        /// SetExifDateAsync. Source geo coordinates are read only when GPS capture is on, and may
        /// stay null when passed on. The copy carries the original date and coordinates instead of
        /// fresh ones.
        /// </summary>
        private async void taskChooser_CompletedPath(MvxPicturePathChooserTask.ChoserResponseParameters rp)
        {
            var dserv = Mvx.Resolve<IDialogService>();
            var pd = dserv.ShowWaitSpinner("Das Bild wird gespeichert", "");

            var dt = "";

            try
            {
                using (var ex = new ExifInterface(rp.Path))
                {
                    dt = ex.GetAttribute(ExifInterface.TagDatetime);
                }
            }
            catch (Exception) {}

            if (string.IsNullOrWhiteSpace(dt))
            {
                dt = "";
            }

            GeoCoordinateEXIF gcEXIF = null;
            if (Context.State.CaptureGpsData && rp != null && !string.IsNullOrEmpty(rp.Path))
            {
                gcEXIF = await Context.CurrentSpace.GetExifGeoCoordinatesAsync(rp.Path, true);
            }

            var externalPicturesPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            var filename = Path.Combine(externalPicturesPath, "poolarphoto.jpg");

            // Stays true when there is no response or no path. In that case nothing is stored, and
            // after the spinner closes a warning is logged and an error dialog is shown.
            bool pfadInvalid = true;

            if (rp != null && !string.IsNullOrEmpty(rp.Path))
            {
                pfadInvalid = false;

                using (FileStream stream =
                    new FileStream(rp.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var ii = await Context.DataSource.AcquireImageTaskCompleted(
                        Context.State, stream, filename
                    );

                    await Context.CurrentSpace.SetExifDateAsync(ii.GetRelativePath(), dt);

                    if (Context.State.CaptureGpsData)
                    {
                        await Context.CurrentSpace.SetExifGeoCoordinatesAsync(ii.GetRelativePath(), gcEXIF);
                    }

                    TemporaryPicture.LocalPictureId = ii.Id;
                    TemporaryPicture.PictureExtension = Path.GetExtension(filename);
                    SetImageUri(ii);
                }
            }

            dserv.CloseWaitSpinner(pd);

            if (pfadInvalid)
            {
                var logger = NLog.LogManager.GetLogger("general");
                logger.Warn("[taskChooser_CompletedPath] Das Bild ist ungültig.");
                await MessageBox.ShowAsync("Das Bild ist ungültig.", "Fehler", "OK", "",
                    true);
            }

        }

        /// <summary>
        /// Picking from the library checks only the media permission, not the camera permission.
        /// The chosen file path is handled by taskChooser_CompletedPath.
        /// </summary>
        public void TakePictureFromLibrary()
        {
            var hasPermissions = true;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.M &&
                ContextCompat.CheckSelfPermission
                    (Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity, Torbeno.AppPermissions.MediaAccessPermission) !=
                Permission.Granted)
            {
                hasPermissions = false;
                MessageBox.Show(
                    "ACHTUNG! Ohne erteilte Speicher-Berechtigung kann die App nicht zuverlässig funktionieren." +
                    "Bitte gehen Sie zu den Einstellungen auf Ihrem Smartphone, wählen Sie torbenoPROJECT-App aus und erteilen Sie diese Berechtigung.");
            }

            if (hasPermissions)
            {
                var taskChooser = new MvxPicturePathChooserTask();

                taskChooser.ChoosePicturePathFromLibrary(taskChooser_CompletedPath, () => { });
            }
        }

        /// <summary>
        /// Opens the full image view for the image resolved from Picture.
        /// </summary>
        public void ImageTap()
        {
            var ii = PictureShelfHomeViewModel.GetImageInfo(Picture);
            Navigation.Go(new PictureShelfImageViewModel(Context, Navigation, ii, Picture));
        }

        public void ClickNewBtn()
        {
            OnClickNew(false);
        }

        public void ClickNewEmptyBtn()
        {
            OnClickNew(true);
        }

        public ICommand ImageTapCommand => new MvxCommand(ImageTap);
        public ICommand TakePictureFromCameraCommand => new MvxCommand(TakePictureFromCamera);
        
        public ICommand ClickNewCommand => new MvxCommand(ClickNewBtn);
        public ICommand ClickNewEmptyCommand => new MvxCommand(ClickNewEmptyBtn);
        public ICommand SpinClick => new MvxCommand(spinClick);

        /// <summary>
        /// Opens the room picker's editor with no argument. The chosen value comes back through
        /// RoomPicker_PropertyChanged into RoomIdentifier. spinFirmaClick does the same for the
        /// member picker.
        /// </summary>
        public void spinClick()
        {
            object arg = null;
            RoomPicker.Edit(arg);
        }

        public ICommand SpinFirmaClick => new MvxCommand(spinFirmaClick);

        public void spinFirmaClick()
        {
            object arg = null;
            MemberPicker.Edit(arg);
        }

        public ICommand MarkingCommand => new MvxCommand(markingClick);

        /// <summary>
        /// Tells listeners to switch to the files tab, then awaits the bus jump from the picture
        /// container to the file tree. The result's rendering info becomes the marking, followed by
        /// the derived-property notifications and a visibility refresh. If the jump is cancelled,
        /// the bus jump is cancelled as well and the marking stays unchanged.
        /// </summary>
        public async void markingClick()
        {
            try
            {
                GoToFiles.Invoke(Context.Tr("Files", "Dateien", "Fichiers"), Context.Tr("Photos", "Fotos", "Photos"));

                var result = await Context.Bus.JumpToAsync<PictureShelfContainerViewModel, FileTreeContainerViewModel>();
                TemporaryPicture.Marking = result.Renderinginfo;
                NotifyOfPropertyChange(() => MarkingFileName);
                NotifyOfPropertyChange(() => SignUri);
                NotifyOfPropertyChange(() => BtnMarkingSetName);                
                SetMiscTagHintVisibility();
            }
            catch (TaskCanceledException)
            {
                Context.Bus.Cancel<PictureShelfContainerViewModel, FileTreeContainerViewModel>();
            }
        }

        public ICommand MarkingDeleteCommand => new MvxCommand(markingDeleteClick);

        /// <summary>
        /// Clears the marking only after OK, then refreshes the same derived properties and
        /// visibilities as markingClick.
        /// </summary>
        public async void markingDeleteClick()
        {
            try
            {
                var res = await MessageBox.ShowAsync("Verortung entfernen?", "Verortung",
                    "OK", "Abbrechen", true);
                if (res == MessageBoxResult.OK)
                {
                    TemporaryPicture.Marking = null;

                    NotifyOfPropertyChange(() => MarkingFileName);
                    NotifyOfPropertyChange(() => SignUri);
                    NotifyOfPropertyChange(() => BtnMarkingSetName);
                    SetMiscTagHintVisibility();
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// The add-tag screen calls back with the entered text. Blank input is dropped; other input
        /// is trimmed, so "  Riss " becomes "Riss". The new item is always selected and enabled,
        /// regardless of IsEditEnabled. Adding it goes through MiscTagValues_CollectionChanged,
        /// which resubscribes, copies it into the picture's tags, refreshes the hint and raises
        /// EditOccured.
        /// </summary>
        public void AddMiscTag()
        {
            Navigation.Go
            (
                new PictureShelfAddMiscTagViewModel
                (
                    Context,
                    Navigation,
                    ShelfState,
                    s =>
                    {
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            MiscTagValues.Add(new SelectableItem
                            {
                                IsSelected = true,
                                Content = s.Trim(),
                                IsEnabled = true
                            });
                        }
                    }
                )
            );
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted; disposing only ends the tag subscription.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (MiscTagsSubscription != null)
            {
                MiscTagsSubscription.Dispose();
            }
        }

        /// <summary>
        /// Setting picker values to null reaches RoomIdentifier and LiableMemberIdentifier if the
        /// pickers raise PropertyChanged for Value. Clearing each IsSelected flows through the tag
        /// subscription, which removes that tag from the picture.
        /// </summary>
        public void Reset()
        {
            RoomPicker.Value = null;
            MemberPicker.Value = null;
            Text = null;

            foreach (var selectable in MiscTagValues) {
                selectable.IsSelected = false;
            }
        }

        /// <summary>
        /// Hides the thumbnail and shows the square through the ImageUri setter, then drops the
        /// stored image id. It needs an editable picture.
        /// </summary>
        public void RemoveImage()
        {
            ImageUri = null;
            TemporaryPicture.LocalPictureId = null;
        }
    }
}
