/*
 * Fragments for the picture shelf screens and a QR code scanner screen. PictureShelfHomeView saves
 * the first visible group row into its view model's LVScrollIndex on pause and scrolls back to it
 * on resume. The slide container and tag fragments steer the soft keyboard, and the tag fragment
 * hides it when its button is clicked. QRCodeScanView drives one ZXing MobileBarcodeScanner per
 * created view: it checks the camera permission, shows a custom overlay with flash and cancel
 * buttons, and scans for QR codes only. It hands the text to its view model by Mode and makes the
 * scan button visible again on every outcome; the first creation starts a scan by itself, and
 * later scans come from the button.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Views;
using Android.OS;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;

using ZXing;
using ZXing.Mobile;

using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Binding.Droid.Views;
using Cirrious.MvvmCross.Droid;
using System.Resources;
using DeapExtensions.Binding.Droid.Views;
using Android.Views.InputMethods;
using System.Windows;


using Cirrious.CrossCore.Droid.Platform;

using System.Net.NetworkInformation;

using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
    //---------------------------------------
    [Activity(Label = "NorroTor", Exported = true)]
    public class PictureShelfHomeView : Cirrious.MvvmCross.Droid.Fragging.Fragments.MvxFragment
    {
        /// <summary>
        /// Root kept from OnCreateView; the null checks in OnPause and OnResume skip the list when
        /// the view was never created.
        /// </summary>
        View thisView;
        int index;
        int index_Y; // y-Wert entspricht Scrollposition im Bild (genauer: in der Gruppe)
        int index_X; // x-Wert entspricht Gruppenindex (erstes sichtbares Element)

        /// <summary>
        /// erstmaliges Aufbauen des Fragments
        /// </summary>
        /// <param name="inflater"></param>
        /// <param name="container"></param>
        /// <param name="savedInstanceState"></param>
        /// <returns></returns>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            thisView = this.BindingInflate(Resource.Layout.PictureShelfHomeView, null);

            return thisView;
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnViewStateRestored(Bundle savedInstanceState)
        {
            base.OnViewStateRestored(savedInstanceState);

            // Stops at the first stack frame whose text names OnBackPressed; NoInlining keeps this
            // method's own frame on that stack.
            foreach (StackFrame f in new StackTrace().GetFrames())
            {
                if (f.ToString().Contains("OnBackPressed"))
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Wird aufgerufen, bevor die Activity (von dem Fragment) in den Hintergrund wechselt; dementsprechend werden auch die Scrollwerte
        /// herausgequeriet und sichergestellt
        /// </summary>
        public override void OnPause()
        {
            if (thisView != null)
            {
                SnagExListView LV = thisView.FindViewById<SnagExListView>(Resource.Id.listViewGroups);

                // Index of the top visible group row, e.g. 5 when groups 0 to 4 are scrolled away;
                // the view model holds it while the fragment view is gone.
                index = LV.FirstVisiblePosition;
                PictureShelfHomeViewModel vm = (PictureShelfHomeViewModel)this.ViewModel;
                vm.LVScrollIndex = index;
            }
            base.OnPause();
        }
        /// <summary>
        /// Stellt den Wert der ListView-Scrollposition wieder her, wenn der (Main)Context wiederkehrt; siehe auch OnCreateView
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            if (thisView != null)
            {
                PictureShelfHomeViewModel vm = (PictureShelfHomeViewModel)this.ViewModel;

                index = vm.LVScrollIndex;

                SnagExListView LV = thisView.FindViewById<SnagExListView>(Resource.Id.listViewGroups);
                // Empty lists are left alone; a stored index at or past Count, e.g. 8 with 8 rows,
                // scrolls to the first row instead.
                if (LV.Count > 0)
                {
                    if (LV.Count > index)
                        LV.SetSelectionFromTop(index, 0);
                    else
                        LV.SetSelectionFromTop(0, 0);
                }
            }
        }
    }
    //---------------------------------------
    [Activity(Label = "NorroTor", Exported = true)]
    public class PictureShelfGroupView : Cirrious.MvvmCross.Droid.Fragging.Fragments.MvxFragment
    {
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            // The bound layout is returned without keeping a reference, since no other member of
            // this fragment uses it.
            return this.BindingInflate(Resource.Layout.PictureShelfGroupView, null);
        }
    }
    //---------------------------------------
    [Activity(Label = "NorroTor", Exported = true)]
    public class PictureShelfSlideContainerView : Cirrious.MvvmCross.Droid.Fragging.Fragments.MvxFragment
    {
        EditText myEditText1;

        LinearLayout LL;

        MvxSpinner SP;

        View v;

        ScrollView SV;

        /// <summary>
        /// Flag read by the selection and focus-change handlers; while it is true, the selection
        /// handler returns at once.
        /// </summary>
        private bool prevent;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            v = this.BindingInflate(Resource.Layout.PictureShelfSlideContainerView, null);

            // StateHidden is set on the activity window, so the keyboard is kept closed for the
            // whole window when it gains focus, not just for this fragment.
            Activity.Window.SetSoftInputMode(SoftInput.StateHidden);

            return v;
        }

        /// <summary>
        /// Runs the same rebind as OnResume.
        /// </summary>
        void HandleResetOccured(object sender, EventArgs e)
        {
            rebind();
        }

        void HandleClick(object sender, EventArgs e)
        {
        }

        void HandleItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (prevent)
                return;
        }

        void HandleMiscTagEditOccured(object sender, EventArgs e)
        {
        }

        void HandleFocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (!e.HasFocus && !prevent)
            {
                prevent = true;

                prevent = false;
            }
        }

        void HideSoftKB()
        {
        }

        /// <summary>
        /// Focus is requested for v only when the activity has no focused view; ShowSoftInput then
        /// targets v with no extra flags.
        /// </summary>
        void ShowSoftKB(View v)
        {
            var context = v.Context;
            InputMethodManager imm = (InputMethodManager)context.GetSystemService(Context.InputMethodService);
            View view = Activity.CurrentFocus;
            if (view == null)
                v.RequestFocus();

            IBinder token = Activity.CurrentFocus.WindowToken;
            imm.ShowSoftInput(v, 0);
        }

        public override void OnResume()
        {
            base.OnResume();

            rebind();
        }

        /// <summary>
        /// Bindes neu; wird aufgerufen nach erstem CreatView sowie, wenn Context wieder gewählt wird
        /// </summary>
        private void rebind()
        {
        }
    }
    //---------------------------------------
    [Activity(Label = "NorroTor", Exported = true)]
    public class PictureShelfAddMiscTagView : Cirrious.MvvmCross.Droid.Fragging.Fragments.MvxFragment
    {
        EditText myEditText1;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            View v = this.BindingInflate(Resource.Layout.PictureShelfAddMiscTagView, null);

            Button btn = v.FindViewById<Button>(Resource.Id.btn_one);
            // The click only hides the keyboard; the field is kept so that its window token can be
            // used then.
            btn.Click += new EventHandler(HandleClick);

            myEditText1 = v.FindViewById<EditText>(Resource.Id.editText1);

            return v;
        }

        void HandleClick(object sender, EventArgs e)
        {
            // RunOnUiThread runs the action at once when already on the UI thread and otherwise
            // posts it, so the keyboard calls always happen on the view thread.
            Activity.RunOnUiThread(() =>
            {
                HideSoftKB();
            });
        }

        void HideSoftKB()
        {
            // The keyboard is closed for the window that holds the edit field, and StateHidden
            // keeps it from opening again when that window regains focus.
            InputMethodManager imm = (InputMethodManager)((Context)Activity).GetSystemService(Context.InputMethodService);
            imm.HideSoftInputFromWindow(myEditText1.WindowToken, 0);
            Activity.Window.SetSoftInputMode(SoftInput.StateHidden);
        }
    }
    //---------------------------------------
    [Activity(Label = "NorroTor", Exported = true)]
    public class PictureShelfImageView : Cirrious.MvvmCross.Droid.Fragging.Fragments.MvxFragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            return this.BindingInflate(Resource.Layout.PictureShelfImageView, null);
        }
    }
    //---------------------------------------
    [Activity(Label = "NorroTor", Exported = true)]
    public class QRCodeScanView : Cirrious.MvvmCross.Droid.Fragging.Fragments.MvxFragment
    {
        /// <summary>
        /// Created with the view; StartScan, ToggleTorch and ScannerCancel all use this one
        /// instance, so the overlay buttons act on the scan that is running.
        /// </summary>
        MobileBarcodeScanner scanner;

        private Button ScanButton;
        View thisView;
        TextView hintQRText;
        Button cancelButton;
        TextView hintBottomQRText;
        Button flashButton;
        /// <summary>
        /// Flash state as switched by ToggleTorch; StartScan resets it to false for each new scan.
        /// </summary>
        bool torch;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            thisView = this.BindingInflate(Resource.Layout.QRCodeScanView, null, false);

            scanner = new MobileBarcodeScanner();

            ScanButton = thisView.FindViewById<Button>(Resource.Id.btnScan);
            ScanButton.Click += async delegate
            {
                // The scan runs on the UI thread and is awaited, so the handler does not block
                // while the camera runs. Results reach the screen through the view model.
                await StartScan();
            };

            // FirstRun makes the camera start on its own only once per view model: it is cleared
            // before scanning, so a later recreation of this view with the same view model waits
            // for the button.
            QRCodeScanViewModel vm = (QRCodeScanViewModel)this.ViewModel;

            // direkt den Scan starten (Kamera direkt aktivieren!)
            if (vm.FirstRun == true)
            {
                vm.FirstRun = false;
                vm.HideInfo();
                // The lambda's task is not awaited, so OnCreateView returns the view without
                // waiting for the scan to end.
                Activity.RunOnUiThread(async () => await StartScan());
            }

            return thisView;
        }
        /// <summary>
        /// Start des Scanvorgangs pro se
        /// </summary>
        /// <returns></returns>
        private async Task StartScan()
        {
            bool permissionAwailable = true;
            // Runtime permission checks apply from API level M on; below it the flag stays true
            // and the camera is used directly.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
            {
                // The permission is checked against the top activity resolved through MvvmCross;
                // any state other than Granted leads to the permission message in
                // HandleScanResult.
                if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(
                    Cirrious.CrossCore.Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity,
                Android.Manifest.Permission.Camera) != (int)Android.Content.PM.Permission.Granted)
                {
                    permissionAwailable = false;
                }
            }
            if (permissionAwailable)
            {
                QRCodeScanViewModel vm1 = (QRCodeScanViewModel)this.ViewModel;
                // Resets the result and hides the scan button before the camera opens;
                // HandleScanResult makes the button visible again on every path.
                vm1.FileList = "";
                vm1.HideInfo();
                vm1.ScanBtnPropVisibility = Visibility.Collapsed;
                vm1.Message = "Scanvorgang wird gestartet...";

                // Overlay, labels and handlers are all set up before Scan is called, so the
                // scanner shows them from the start.
                scanner.UseCustomOverlay = true;

                //Inflate your custom overlay view
                View customOverlay = LayoutInflater.FromContext(thisView.Context).Inflate(Resource.Layout.QRCodeScanOverlayView, null);

                // Each scan inflates a new overlay with new buttons and handlers, and torch
                // restarts at false with it.
                torch = false;
                flashButton = customOverlay.FindViewById<Button>(Resource.Id.flashButton);
                flashButton.Click += delegate
                {
                    ToggleTorch();
                };

                cancelButton = customOverlay.FindViewById<Button>(Resource.Id.cancelButton);
                cancelButton.Click += delegate
                {
                    ScannerCancel();
                };

                QRCodeScanViewModel vm = (QRCodeScanViewModel)this.ViewModel;

                // Tr receives the label in three languages; once ToggleTorch runs, the text comes
                // from the view model's BtnFlashText instead.
                flashButton.Text = vm.GetAppContextForView().Tr("Flash on", "Belichtung ein", "Exposition sur");

                hintQRText = customOverlay.FindViewById<TextView>(Resource.Id.hintQRText);
                hintQRText.Text = vm.HintQRText;

                hintBottomQRText = customOverlay.FindViewById<TextView>(Resource.Id.hintBottomQRText);
                hintBottomQRText.Text = vm.HintBottomQRText;

                cancelButton.Text = vm.BtnQRCancelText;

                //Set custom options and custom overlay
                scanner.CustomOverlay = customOverlay;

                // Clearing PossibleFormats and adding only QR_CODE limits decoding to QR codes, so
                // other barcodes are not reported.
                MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions();
                options.PossibleFormats.Clear();
                options.PossibleFormats.Add(BarcodeFormat.QR_CODE);

                scanner.AutoFocus();

                // The awaited result may be null or carry empty text, as after a cancel;
                // HandleScanResult sends both to its abort branch.
                var result = await scanner.Scan(thisView.Context, options);

                await HandleScanResult(result, permissionAwailable);
            }
            else
                await HandleScanResult(null, permissionAwailable);
        }
        /// <summary>
        /// Flash bzw. Licht toggeln
        /// </summary>
        private void ToggleTorch()
        {
            // After flipping, SetFlashText gets the negation of the new state, e.g. torch turning
            // true passes false, and the button then shows BtnFlashText.
            torch = !torch;
            if (torch)
            {
                QRCodeScanViewModel vm = (QRCodeScanViewModel)this.ViewModel;
                vm.SetFlashText(false);
                flashButton.Text = vm.BtnFlashText;
            }
            else
            {
                QRCodeScanViewModel vm = (QRCodeScanViewModel)this.ViewModel;
                vm.SetFlashText(true);
                flashButton.Text = vm.BtnFlashText;
            }
            // The light itself is switched after the label; torch follows it only while every
            // switch goes through this method.
            scanner.ToggleTorch();
        }
        /// <summary>
        /// Scan-Vorgang abbrechen
        /// </summary>
        private void ScannerCancel()
        {
            // Ends the scan awaited in StartScan, which then passes the result on to
            // HandleScanResult.
            scanner.Cancel();
        }

        private void startThread()
        {
        }

        /// <summary>
        /// Hat der Scanvorgang etwas zurückgegeben?
        /// </summary>
        /// <param name="result"></param>
        /// <param name="permissionAwailable"></param>
        /// <returns></returns>
        private async Task HandleScanResult(ZXing.Result result, bool permissionAwailable)
        {
            string msg = "";

            // A result counts only when it has non-empty text; a null, cancelled or empty read
            // goes to the else branch.
            if (result != null && !string.IsNullOrEmpty(result.Text))
            {
                QRCodeScanViewModel vm = (QRCodeScanViewModel)this.ViewModel;

                // Mode picks how the text is checked: as a file id, as a room (both room modes
                // alike) or as an access code; any other Mode leaves the text unused.
                switch (vm.Mode)
                {
                    case "QRCodeScan":
                        msg = "Gefundener QR Code: " + result.Text;
                        vm.Message = "Die Datei wird im Dateibaum gesucht...";
                        await vm.CheckFileID(result.Text);

                        break;

                    case "RoomScan":
                    case "RoomScanML":
                        await vm.CheckRoom(result.Text);
                        break;

                    case "AccessCodeScan":
                        await vm.CheckAccessCode(result.Text);
                        break;

                }
            }
            else
            {
                // StartScan passes null with permissionAwailable false when the camera permission
                // is missing, so the flag picks the permission message over the cancel message.
                if (permissionAwailable)
                    msg = "Scanvorgang wurde abgebrochen!";
                else
                {
                    msg = "ACHTUNG! Ohne erteilte Kamera-Berechtigung kann die App nicht zuverlässig funktionieren. Bitte gehen Sie zu den Einstellungen auf Ihrem Smartphone, wählen Sie torbenoPROJECT-App aus und erteilen Sie diese Berechtigung.";
                }
                QRCodeScanViewModel vm = (QRCodeScanViewModel)this.ViewModel;
                vm.Message = msg;
                vm.HideInfo();
            }

            // Runs after both branches, so the scan button returns after a found code, a cancel or
            // a missing permission.
            QRCodeScanViewModel vm1 = (QRCodeScanViewModel)this.ViewModel;
            vm1.ScanBtnPropVisibility = Visibility.Visible;
        }

        /// <summary>
        /// QRCode-Check: Result an den Viewmodel abgeben
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="resultText"></param>
        private void DoIdCheck(string msg, string resultText)
        {
            // Looks the hint up under thisView, the fragment layout, and shows msg with resultText
            // on a new line; e.g. Code and A1 become two lines, with Code above A1.
            TextView hintQRText = (TextView)thisView.FindViewById(Resource.Id.hintQRText);
            msg = msg + "\n" + resultText;

            hintQRText.Text = msg;
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// Wird aufgerufen beim Zuückkehren von der Home- bzw. vorherigen Activity -> Wichtig nur wegen Androiv-Back-Button
        /// </summary>
        /// <param name="savedInstanceState"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnViewStateRestored(Bundle savedInstanceState)
        {
            base.OnViewStateRestored(savedInstanceState);

            // Same stack walk as in PictureShelfHomeView.
            foreach (StackFrame f in new StackTrace().GetFrames())
            {
                if (f.ToString().Contains("OnBackPressed"))
                {
                    break;
                }
            }
        }

        public override void OnPause()
        {
            base.OnPause();
        }

        public override void OnResume()
        {
            base.OnResume();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            // Disposing after base.OnDestroyView releases the managed handle to the inflated Java
            // view; thisView keeps pointing at the disposed object afterwards.
            thisView.Dispose();
        }
    }
}
