/*
 * Lets the user attach one image to an ImageEditViewModel value by taking a camera photo, picking
 * a gallery picture, or deleting the current one, through three app bar buttons and two commands.
 * Each add path ends in Context.DataSource.AcquireImageTaskCompleted. That call stores the stream
 * under a fixed file name in the personal folder and returns an ImageInfo, which is written to
 * Vm.Value before navigating back. When the app state asks for GPS capture, EXIF coordinates and
 * dates are written onto the stored image through Context.CurrentSpace. Button states follow
 * Vm.Value: adding is possible only with no image, and deleting only with an image and
 * allowDelete.
 */
using Android;
using Android.App;
using Android.Content.PM;
using Android.Media;
using Android.Provider;
using Android.Widget;
using AndroidX.Core.Content;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.CrossCore.IoC;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.ViewModels.Tree3;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Torbeno.Mobile.NorroTor.ViewModels.Tree3
{
    public class ImageViewModel : FrameViewModelBase
    {
        private Visibility _HintTextVisibility;
        /// <summary>
        /// Bound visibility of the hint text; ImageUri's setter keeps it Collapsed while an image
        /// path is set and Visible otherwise.
        /// </summary>
        public Visibility HintTextVisibility
        {
            get { return _HintTextVisibility; }
            set
            {
                _HintTextVisibility = value;
                NotifyOfPropertyChange(() => HintTextVisibility);
            }
        }

        private string _ImageUri;
        /// <summary>
        /// Local file path of the shown image; setting it also updates HintTextVisibility, so
        /// clearing it to null brings the hint back.
        /// </summary>
        public string ImageUri
        {
            get { return _ImageUri; }
            set
            {
                _ImageUri = value;
                if (_ImageUri == null)
                    HintTextVisibility = Visibility.Visible;
                else
                    HintTextVisibility = Visibility.Collapsed;
                NotifyOfPropertyChange(() => ImageUri);
            }
        }

        /// <summary>
        /// Each label getter passes English, German and French variants to context.Tr, and the text
        /// is evaluated again on every read.
        /// </summary>
        public string HintText
        {
            get
            {
                return context.Tr("Please select an option on the top right corner of the screen.",
                                  "Bitte wählen Sie eine der Optionen in der rechten oberen Ecke des Bildschirms.",
                                  "Veuillez sélectionner une option dans le coin supérieur à droite de l'écran."
                                  );
            }
        }

        public string CameraText
        {
            get
            {
                return context.Tr("camera",
                                  "Kamera",
                                  "Caméra"
                                  );
            }
        }

        public string ChooserText
        {
            get
            {
                return context.Tr("photo gallery",
                                  "Vorhandene Bilder",
                                  "Images disponibles"
                                  );
            }
        }

        /// <summary>
        /// Kept as fields so SetEnabledPropertyOnButtons can change IsEnabled and rebuild
        /// ButtonsInternal after construction.
        /// </summary>
        ApplicationBarIconButton ButtonDeleteImage;
        ApplicationBarIconButton ButtonOpenCamera;
        ApplicationBarIconButton ButtonOpenPictureChooser;

        public ImageViewModel(AppContext context, IFragmentNavigationService navigation,
            ImageEditViewModel vm, bool allowDelete)
            : base(context, navigation)
        {
            Navigation = navigation;
            Vm = vm;
            this.allowDelete = allowDelete;

            // An existing image is shown by resolving its relative path against the current space
            // to a local file path.
            if (Vm.Value != null)
            {
                ImageInfo ii = Vm.Value;
                if (ii != null)
                {
                    ImageUri = Context.CurrentSpace.GetLocalUri(ii.GetRelativePath()).LocalPath;
                }
            }

            // The button labels and icon paths are fixed strings; only the title below goes
            // through Tr.
            var btnOpenCamera = new ApplicationBarIconButton(new Uri("Content/Icons/appbar.camera.png", UriKind.Relative)) { Text = "Kamera" };
            btnOpenCamera.Click += buttonOpenCamera_Click;
            ButtonOpenCamera = btnOpenCamera;

            var btnOpenPictureChooser = new ApplicationBarIconButton(new Uri("Content/Icons/appbar.folder.png", UriKind.Relative)) { Text = "Bilder" };
            btnOpenPictureChooser.Click += buttonOpenPictureChooser_Click;
            ButtonOpenPictureChooser = btnOpenPictureChooser;

            var btnDelete = new ApplicationBarIconButton(new Uri("Content/Icons/appbar.delete.png", UriKind.Relative)) { Text = "Löschen" };
            btnDelete.Click += buttonDeleteImage_Click;
            ButtonDeleteImage = btnDelete;

            // SetEnabledPropertyOnButtons replaces this collection right away with the same three
            // buttons in the same order: delete, camera, chooser.
            ButtonsInternal = new BindableCollection<ApplicationBarIconButton>(
                new ApplicationBarIconButton[] { btnDelete, btnOpenCamera, btnOpenPictureChooser });
            SetEnabledPropertyOnButtons();
            Title = context.Tr("Take a picture", "Bild erstellen", "Créer une image");
        }

        /// <summary>
        /// Enables camera and gallery only while Vm.Value is null, and delete only while it is set
        /// and allowDelete is true. For example, an existing image with allowDelete false leaves
        /// all three disabled. It then rebuilds ButtonsInternal and calls Navigation.Refresh.
        /// </summary>
        private void SetEnabledPropertyOnButtons()
        {
            ButtonOpenPictureChooser.IsEnabled = Vm.Value == null;
            ButtonOpenCamera.IsEnabled = Vm.Value == null;
            ButtonDeleteImage.IsEnabled = (Vm.Value != null) && allowDelete;
            ButtonsInternal = new BindableCollection<ApplicationBarIconButton>(
                new ApplicationBarIconButton[] { ButtonDeleteImage, ButtonOpenCamera, ButtonOpenPictureChooser });
            Navigation.Refresh();
        }

        /// <summary>
        /// Opens the gallery picker; a picked file path goes to taskChooser_CompletedPath, and
        /// cancelling does nothing.
        /// </summary>
        private void buttonOpenPictureChooser_Click(object sender, EventArgs e)
        {
            var task = new MvxPicturePathChooserTask();
            task.ChoosePicturePathFromLibrary(taskChooser_CompletedPath, () => { /* do nothing */ });
        }

        private async void taskChooser_Completed(Stream stream)
        {
            using (stream)
            {
                string filename = Path.Combine(Environment.GetFolderPath
                     (Environment.SpecialFolder.Personal), "poolarphoto.jpg");
                ImageInfo ii = await Context.DataSource.AcquireImageTaskCompleted(Context.State, stream, filename);
                Vm.Value = ii;
                Navigation.GoBack();
            }
        }

        /// <summary>
        /// Camera result. GoBack runs before the EXIF date is written.
        /// </summary>
        private async void taskChooser_CompletedTake(Stream stream)
        {
            // The camera stream is disposed only when this block ends, after the stored image has
            // been acquired and its EXIF data written.
            using (stream)
            {
                var picturesUri = MediaStore.Images.Media.ExternalContentUri;

                string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "poolarphoto.jpg");

                // Vm.Value is set before the GPS step, so the new image is assigned whether or not
                // coordinates get written.
                ImageInfo ii = await Context.DataSource.AcquireImageTaskCompleted(Context.State, stream, filename);
                Vm.Value = ii;
                if (Context.State.CaptureGpsData)
                {
                    // An empty message from the GPS check means the service is usable and
                    // coordinates are written to the stored image; otherwise the message is shown
                    // and no coordinates are written.
                    GPSServiceCheckResult resGps = Mvx.Resolve<IDialogService>().isGPSServiceAvailable(Context);
                    if (string.IsNullOrEmpty(resGps.Message))
                        await Context.CurrentSpace.SetExifGeoCoordinatesAsync(ii.GetRelativePath());
                    else
                        await MessageBox.ShowAsync(resGps.Message, "Geo-Koordinaten", "OK", "", true);
                }
                Navigation.GoBack();
                await Context.CurrentSpace.SetExifDateAsync(ii.GetRelativePath());
            }
        }

        /// <summary>
        /// Handles a gallery pick in order: read the date and, when GPS capture is on, the
        /// coordinates from the picked file's EXIF; copy the file into the data source; write both
        /// onto the stored copy; then set Vm.Value and go back.
        /// </summary>
        private async void taskChooser_CompletedPath(MvxPicturePathChooserTask.ChoserResponseParameters rp)
        {
            //Rückgabe ist der Dateipfad des ausgewählten Photos

            //Lese EXIF-Tags vom kleinen Bild aus
            string dt = "";
            // Any exception while opening or reading the EXIF data leaves dt empty, as does a
            // missing or whitespace-only date tag.
            try
            {
                using (Android.Media.ExifInterface exifIn = new Android.Media.ExifInterface(rp.Path))
                    dt = exifIn.GetAttribute(Android.Media.ExifInterface.TagDatetime);
            }
            catch (Exception ee) { }
            if (string.IsNullOrWhiteSpace(dt))
                dt = "";

            GeoCoordinateEXIF gcEXIF = null;
            if (Context.State.CaptureGpsData)
                gcEXIF = await Context.CurrentSpace.GetExifGeoCoordinatesAsync(rp.Path, true);

            string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "poolarphoto.jpg");

            // The picked file is opened read-only, shared for reading, and stays open until the
            // copy and the EXIF writes finish.
            using (Stream stream = new FileStream(rp.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                ImageInfo ii = await Context.DataSource.AcquireImageTaskCompleted(Context.State, stream, filename);
                // The date read from the source, possibly empty, and the coordinates read before
                // the copy, possibly null, are written to the stored image under its relative
                // path.
                await Context.CurrentSpace.SetExifDateAsync(ii.GetRelativePath(), dt);
                if (Context.State.CaptureGpsData)
                {
                    await Context.CurrentSpace.SetExifGeoCoordinatesAsync(ii.GetRelativePath(), gcEXIF);
                }
                Vm.Value = ii;
                Navigation.GoBack();
            }
        }

        /// <summary>
        /// On Android 6.0 (API level M) and later, both the media-access and the camera runtime
        /// permissions are checked before the camera opens. Each missing permission shows its own
        /// warning, which is not awaited, and keeps the camera closed. Below that level the camera
        /// opens without a check.
        /// </summary>
        private void buttonOpenCamera_Click(object sender, EventArgs e)
        {
            //The camera task will open the app camera window, allowing the user to take a photo.
            //After the user has taken the photo, the app camera window will close, and the user will be returned to the app.

            bool permissionGranted = true;
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
            {
                var activity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity;
                if (ContextCompat.CheckSelfPermission(activity, AppPermissions.MediaAccessPermission) != Permission.Granted)
                {
                    permissionGranted = false;
                    _ = MessageBox.Show("ACHTUNG! Ohne erteilte Speicher-Berechtigung kann die"
                        + " App nicht zuverlässig funktionieren." +
                        "Bitte gehen Sie zu den Einstellungen auf Ihrem Smartphone, wählen Sie torbenoPROJECT-App aus" +
                        " und erteilen Sie diese Berechtigung.");
                }
                if (ContextCompat.CheckSelfPermission(activity, Manifest.Permission.Camera) != Permission.Granted)
                {
                    permissionGranted = false;
                    _ = MessageBox.Show("ACHTUNG! Ohne erteilte Kamera-Berechtigung kann die App nicht"
                        + " zuverlässig funktionieren. Bitte gehen Sie zu den Einstellungen auf Ihrem Smartphone,"
                        + " wählen Sie torbenoPROJECT-App aus und erteilen Sie diese Berechtigung.");
                }
            }





            if (permissionGranted)
            {
                if (Context.State.CaptureGpsData)
                {
                    // Fire-and-forget: the position result is discarded, and the camera opens
                    // without waiting for it.
                    Task.Run(async () =>
                    {
                        //Versuch Koordinaten aufzufrischen um Wartezeit zu verkürzen
                        _ = await GeoCoordinateEditViewModel.GetCurrentGeoPosition();
                    });
                }

                var task = new MvxPictureCameraChooserTask();




                // Image size and JPEG quality come from the app state for the current space; the
                // result goes to taskChooser_CompletedTake, and cancelling does nothing.
                task.TakePicture(Context.State.GetCapturedImageSize(Context.CurrentSpace), Context.State.GetJpegQuality(Context.CurrentSpace), taskChooser_CompletedTake, () => { /* do nothing */ });
            }
        }

        /// <summary>
        /// After the user confirms with OK, the image is unassigned, the hint shows again via
        /// ImageUri, camera and gallery become enabled and delete disabled, and the view navigates
        /// back and refreshes. Any other answer leaves everything unchanged.
        /// </summary>
        private async void buttonDeleteImage_Click(object sender, EventArgs e)
        {
            if (await MessageBox.ShowAsync("Bitte bestätigen Sie das Löschen mit OK",
                "Bild löschen",
                "OK", "Abbrechen", true) == MessageBoxResult.OK)
            {
                Vm.Value = null;
                ImageUri = null;
                SetEnabledPropertyOnButtons();
                this.Navigation.GoBack(true);
                this.Navigation.Refresh();
            }
        }

        /// <summary>
        /// openCamera and openChooser run the click handlers with this as sender, so the bound
        /// commands and the app bar buttons share one path.
        /// </summary>
        public void openCamera()
        {
            buttonOpenCamera_Click(this, new EventArgs());
        }

        public void openChooser()
        {
            buttonOpenPictureChooser_Click(this, new EventArgs());
        }

        /// <summary>
        /// Each read of these command properties builds a new MvxCommand.
        /// </summary>
        public ICommand openChooserCommand
        {
            get
            {

                return new MvxCommand(openChooser);
            }
        }

        public ICommand openCameraCommand
        {
            get
            {
                return new MvxCommand(openCamera);
            }
        }

        /// <summary>
        /// Vm is the holder whose Value every completion and delete path updates; allowDelete gates
        /// only the delete button.
        /// </summary>
        private ImageEditViewModel Vm;
        private bool allowDelete;
        private IFragmentNavigationService Navigation;
    }
}
