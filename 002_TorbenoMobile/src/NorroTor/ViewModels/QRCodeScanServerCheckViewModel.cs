/*
 * Fetches the current status of one file from the server and shows it as an HTML document in the
 * bound FileList string. The file ID comes in through the constructor. OnInitialize shows a wait
 * spinner, awaits GetFileCurrentStatus and then closes the spinner. GetFileCurrentStatus sets
 * FileChecking around the request. It builds either the server's plan-history CSS and HTML, or an
 * error text styled with errCSS, into a full page through GetHtmlDocument. When the passed
 * SyncViewModel raises its sync event, navigation goes back until nothing is left to go back to.
 */
using System;
using System.Text;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Android.Widget;
using Cirrious.MvvmCross.ViewModels;
using Android.Content;
using Android.Graphics;
using System.Runtime;
using System.Windows;
using Android.Views.Animations;
using Android.Views.InputMethods;
using System.Threading.Tasks;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Networking;
using Cirrious.CrossCore;
using Android.Hardware;
using Android.App;
using Xamarin.Essentials;

using Android.Runtime;
using Android.OS;
using Cirrious.MvvmCross.Plugins.PictureChooser.Droid;
using AndroidX.AppCompat.App;
using System.Threading;
using Android.Media;
using Android.Graphics.Drawables;
using Newtonsoft.Json;
using System.IO;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    /// <summary>
    /// Anzeig Server File Check
    /// </summary>
    public class QRCodeScanServerCheckViewModel : FrameViewModelBase
    {

        private IComposedNavigationService ComposedNavigation;

        #region Fields
        /// <summary>
        /// Starts empty so a bound view has a valid string before the first request finishes.
        /// </summary>
        private string _fileList = "";
        /// <summary>
        /// Set true at the start of GetFileCurrentStatus and false at its end, so a binding can
        /// show progress while the request runs.
        /// </summary>
        private bool _fileChecking;
        #endregion

        #region Properties
        public string ModuleName
        {
            get { return "QR Planscan"; }
        }
        public string FileList
        {
            get { return _fileList; }
            set { _fileList = value; NotifyOfPropertyChange(() => FileList); }
        }
        public bool FileChecking
        {
            get { return _fileChecking; }
            set { _fileChecking = value; NotifyOfPropertyChange(() => FileChecking); }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
        }

        /// <summary>
        /// Because this is async void, the framework call returns at the first await. The spinner
        /// stays up until the status text is built. base.OnInitialize runs only after that, just
        /// before the spinner closes. Request failures become error text inside
        /// GetFileCurrentStatus, so they still reach CloseWaitSpinner.
        /// </summary>
        protected override async void OnInitialize()
        {
            Torbeno.Mobile.Core.IDialogService dserv = Mvx.Resolve<Torbeno.Mobile.Core.IDialogService>();
            Android.App.ProgressDialog pd = dserv.ShowWaitSpinner("Serveranfrage wird ausgeführt...", "");
            await GetFileCurrentStatus();
            base.OnInitialize();
            dserv.CloseWaitSpinner(pd);
        }

        /// <summary>
        /// All panes start collapsed; HideInfo resets four of them to this state.
        /// </summary>
        private Visibility _infoVisibility = Visibility.Collapsed;
        private Visibility _signVisibility = Visibility.Collapsed;
        private Visibility _filePropVisibility = Visibility.Collapsed;
        private Visibility _fileMessage2Visibility = Visibility.Collapsed;
        private Visibility _fileSCheckPropVisibility = Visibility.Collapsed;


        /// <summary>
        /// sync must not be null, because its event is subscribed without a check.
        /// </summary>
        public QRCodeScanServerCheckViewModel(AppContext context, IComposedNavigationService composedNavigation, IFragmentNavigationService fragmentNavigation, SyncViewModel sync, int fileId) :
            base(context, fragmentNavigation)
        {
            ComposedNavigation = composedNavigation;

            FileID = fileId;
            sync.SyncExecuted += new Action<object, EventArgs>(sync_SyncExecuted);

        }

        /// <summary>
        /// Runs after a sync finishes. It goes back through navigation until CanGoBack reports
        /// false, so this view leaves the stack along with the screens below it.
        /// </summary>
        private void sync_SyncExecuted(object arg1, EventArgs arg2)
        {
            //close all windows (so the Scan is closed as well)
            while (gcn.CanGoBack)
                gcn.GoBack(true);
        }
        #endregion

        #region QR Code / Barcode
        /// <summary>
        /// The default result text is shown only when FileID is not positive. An example is -1,
        /// which QRCodeScanViewModel.CheckFileID sets after a failed scan. For a positive ID it is
        /// replaced by the server reply or an error text.
        /// </summary>
        public async Task GetFileCurrentStatus()
        {
            FileChecking = true;
            string result = "Datei ID wurde nicht erkannt.";
            if (FileID > 0)
            {
                ICatalog catalog = Context.Catalog;
                try
                {


                    // A fresh data source is built for this call with RetrievalMode.Remote, using
                    // the context's HTTP factory, network, serializer, space, USI and state.
                    var ds = new Torbeno.Mobile.Data.ZaltenexDataSource(Context.HttpFactory, Context.Network,
                        Context.Serializer, Context.CurrentSpace, RetrievalMode.Remote, Context.USI, Context.State);

                    // The raw reply string is parsed into a WrappedResponse. An error response
                    // shows its msg styled with errCSS. Otherwise the server-supplied
                    // PlanHistoryCss and PlanHistoryHtml become the page's style and body.
                    result = await ds.GetFileCurrentStatus(Convert.ToInt32(FileID));
                    Torbeno.WrappedResponse<Torbeno.GetFileCurrentStatusApiResult> wr = Context.Serializer.
                        DeserializeObject<Torbeno.WrappedResponse<Torbeno.GetFileCurrentStatusApiResult>>(result);
                    if (wr.IsErrorResponse())
                    {
                        FileList = GetHtmlDocument(errCSS, wr.msg);
                    }
                    else
                    {
                        FileList = GetHtmlDocument(wr.data.PlanHistoryCss, wr.data.PlanHistoryHtml);
                    }
                }
                catch (NetworkingException ne)
                {
                    // Name-resolution, not-found, timeout and not-connected errors all map to one
                    // connectivity message. Unauthorized2FA shows the exception's own message
                    // through the catalog. Every other networking error gets the server-problem
                    // text.
                    if (ne.NetworkingErrorType == NetworkingErrorType.NameResolutionFailed ||
                        ne.NetworkingErrorType == NetworkingErrorType.NotFound ||
                        ne.NetworkingErrorType == NetworkingErrorType.Timeout ||
                        ne.NetworkingErrorType == NetworkingErrorType.NotConnected)
                    {
                        FileList = GetHtmlDocument(errCSS, catalog.GetString("Die Verbindung zum Server konnte nicht hergestellt werden. Bitte prüfen Sie die Internet-Verbindung auf Ihrem Gerät."));
                    }
                    else if (ne.NetworkingErrorType == NetworkingErrorType.Unauthorized2FA)
                    {
                        FileList = GetHtmlDocument(errCSS, catalog.GetString(ne.Message));
                    }
                    else
                    {
                        FileList = GetHtmlDocument(errCSS, catalog.GetString("Der Zaltenex ist erreichbar, scheint jedoch technischen Problemen zu unterliegen."));
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is shown as the lead text, then in parentheses the label,
                    // a colon, the exception type name, a colon and its message. For example, an
                    // IOException with message x ends in "(Fehler: IOException: x)" when the
                    // catalog returns the texts unchanged.
                    String errorString = String.Format("{0} ({1}: {2})", catalog.GetString("Es ist ein Fehler aufgetreten."), catalog.GetString("Fehler"),
                        (ex.GetType().Name + ": " + ex.Message));


                    FileList = GetHtmlDocument(errCSS, errorString);


                }
            }
            else
            {
                FileList = GetHtmlDocument(errCSS, result);
            }
            // Reset after every branch, including the caught failures, so a bound progress
            // indicator does not stay on.
            FileChecking = false;
        }

        /// <summary>
        /// Style used for every error page built in this class.
        /// </summary>
        public const String errCSS = "html, body, table, tr {background-color:#181C20; color:#FF2323;}";
        /// <summary>
        /// Places css inside a style element in the head and appends body as-is inside the body
        /// element, one line each. The body can therefore carry markup, such as the server's
        /// plan-history HTML. An empty css just gives an empty style element.
        /// </summary>
        public String GetHtmlDocument(String css, String body)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html>");
            sb.AppendLine("<head>");
            sb.AppendLine("<style type=\"text/css\">");
            sb.AppendLine(css);
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body style=\"height:100%\">");
            sb.AppendLine(body);
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");
            return sb.ToString();
        }


        #endregion
        #region Layout
        /// <summary>
        /// Set by the constructor; the protected setter keeps it read-only for views.
        /// </summary>
        public int FileID
        {
            get;
            protected set;
        }

        #endregion


        #region File / Image methods
        /// <summary>
        /// Task.Run moves the space lookup off the calling thread.
        /// </summary>
        private Task<FileInfo> GetFileInfoAsync(string relativePath)
        {
            return Task.Run(() => Context.CurrentSpace.GetFileInfoAsync(relativePath));
        }
        private Task<bool> GetFileExistsAsync(string relativePath)
        {
            return Task.Run(() => Context.CurrentSpace.ExistsAsync(relativePath));
        }

        public Visibility InfoVisibility
        {
            get { return _infoVisibility; }
            set { _infoVisibility = value; NotifyOfPropertyChange(() => InfoVisibility); }
        }
        public Visibility SignVisibility
        {
            get { return _signVisibility; }
            set { _signVisibility = value; NotifyOfPropertyChange(() => SignVisibility); }
        }
        public Visibility FilePropVisibility
        {
            get { return _filePropVisibility; }
            set { _filePropVisibility = value; NotifyOfPropertyChange(() => FilePropVisibility); }
        }
        public Visibility FileMessage2Visibility
        {
            get { return _fileMessage2Visibility; }
            set { _fileMessage2Visibility = value; NotifyOfPropertyChange(() => FileMessage2Visibility); }
        }
        public Visibility FileSCheckPropVisibility
        {
            get { return _fileSCheckPropVisibility; }
            set { _fileSCheckPropVisibility = value; NotifyOfPropertyChange(() => FileSCheckPropVisibility); }
        }
        #endregion
        #region Layout Methods
        /// <summary>
        /// Collapses the info, sign and both property panes; FileMessage2Visibility keeps its
        /// current value.
        /// </summary>
        public void HideInfo()
        {
            InfoVisibility = Visibility.Collapsed;
            SignVisibility = Visibility.Collapsed;
            FilePropVisibility = Visibility.Collapsed;
            FileSCheckPropVisibility = Visibility.Collapsed;
        }
        #endregion


    }





}
