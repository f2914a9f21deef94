/*
 * Drives the QR scanning screen in a mode chosen by the constructor string, which also selects the
 * hint text. For plan checks, CheckFileID first has tryGetFileID match the scanned text against
 * the current server settings. It then searches the cached file tree with CheckNodeRecursively,
 * and SetInfo fills the bound status, colour, icon and message properties. Room and access-code
 * scans pass the raw text to the SetValue callback instead. For a found file, BrowseTo raises the
 * static GoToFiles event and DoServerCheck opens QRCodeScanServerCheckViewModel with the current
 * FileID. A finished sync clears the info and navigates back.
 */
using System;
using System.Linq;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Android.Widget;
using Cirrious.MvvmCross.ViewModels;
using Android.Content;
using Android.Graphics;
using System.Runtime;
using System.Windows;
using System.Windows.Input;
using Android.Views.Animations;
using Android.Views.InputMethods;
using System.Threading.Tasks;
using Torbeno.Mobile.Core;
using Cirrious.CrossCore;
using Android.Hardware;
using Android.App;
using Xamarin.Essentials;

using Android.Runtime;
using Android.OS;
using Cirrious.MvvmCross.Plugins.PictureChooser.Droid;
using AndroidX.AppCompat.App;
using Android.Media;
using Android.Graphics.Drawables;
using System.IO;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    /// <summary>
    /// Anzeig QR Code
    /// </summary>
    public class QRCodeScanViewModel : FrameViewModelBase
    {

        private IComposedNavigationService ComposedNavigation;
        /// <summary>
        /// Kept so the server-check view model opened by GetFileCurrentStatus gets the same sync
        /// object.
        /// </summary>
        private SyncViewModel Sync;

        #region Fields
        private string _fileList = "";
        private string _Title;
        /// <summary>
        /// Same style text as QRCodeScanServerCheckViewModel.errCSS.
        /// </summary>
        public const String errCSS = "html, body, table, tr {background-color:#181C20; color:#FF2323;}";
        private bool _fileChecking;
        /// <summary>
        /// Callback from the constructor; CheckRoom and CheckAccessCode pass the raw scanned text
        /// to it.
        /// </summary>
        protected System.Action<string> SetValue;
        #endregion

        #region Properties
        public string ModuleName
        {
            get { return "QR Planscan"; }
        }

        /// <summary>
        /// The backing field starts true.
        /// </summary>
        public bool FirstRun
        {
            get { return _firstRun; }
            set { _firstRun = value; NotifyOfPropertyChange(() => FirstRun); }
        }
        #endregion

        public String Title
        {
            get { return _Title; }
            set { _Title = value; NotifyOfPropertyChange(() => Title); }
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
        #region Fragment View Model Members

        protected override void OnActivate()
        {
            base.OnActivate();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
        }
        #endregion

        #region QR Code / Barcode
        /// <summary>
        /// Stored in HintText. The constructor sets it from Mode, and a mode outside the four known
        /// names leaves it empty.
        /// </summary>
        public String HintQRText
        {
            get { return HintText; }
            set { HintText = value; NotifyOfPropertyChange(() => HintQRText); }
        }

        public string HintBottomQRText
        {
            get { return context.Tr("", "Halten Sie die Kamera auf QR Code ausgerichtet und ca. 15cm davon entfernt.",
                "Tenez l'appareil photo orienté vers le code QR et à environ 15 cm de celui-ci.") + 
                    context.Tr("", "Warten Sie bis der Code automatisch abgelesen wird.", "Attendez que le code QR soit lu automatiquement.");
                }
        }

        /// <summary>
        /// Falls back to the default Tr text while no explicit text is set. SetFlashText replaces
        /// it based on an on/off flag.
        /// </summary>
        public String BtnFlashText
        {
            get
            {
                if (!String.IsNullOrEmpty(btnFlashText))
                    return btnFlashText;
                return context.Tr("", "Belichtung Ein", "Exposition sur");
            }
            set { btnFlashText = value; NotifyOfPropertyChange(() => BtnFlashText); }
        }

        public String BtnQRCancelText
        {
            get { return context.Tr("", "Abbrechen", "Annuler"); }
        }

        public String BtnScanText
        {
            get { return context.Tr("", "Scannen", "Scanner"); }
        }

        private bool _firstRun = true;
        private String HintText = "";
        private String btnFlashText = "";
        private string date = "";
        private string status = "";
        private string statusColor = "";
        private string _SignBackgroundColor = "#FF0000";
        private string iconUri = "";
        private string signUri = "";
        private string fullName = "";
        private string messageText = "";
        private string modeValue = "";
        private string fileMessageText = "";
        private int _ThumbContainerSize = 40;
        private Visibility _infoVisibility = Visibility.Collapsed;
        private Visibility _signVisibility = Visibility.Collapsed;
        private Visibility _filePropVisibility = Visibility.Collapsed;
        private Visibility _fileMessage2Visibility = Visibility.Collapsed;
        private Visibility _fileSCheckPropVisibility = Visibility.Collapsed;
        private Visibility _scanBtnPropVisibility = Visibility.Collapsed;

        /// <summary>
        /// sync may be null here; the event is subscribed only when a sync object is given, but it
        /// is still stored for the server check.
        /// </summary>
        public QRCodeScanViewModel(AppContext context, IComposedNavigationService composedNavigation, IFragmentNavigationService fragmentNavigation, SyncViewModel sync, String mode, System.Action<string> setRoomValue) :
            base(context, fragmentNavigation)
        {
            Mode = mode;
            SetValue = setRoomValue;
            ComposedNavigation = composedNavigation;
            Sync = sync;
            if (sync != null)
                sync.SyncExecuted += new Action<object, EventArgs>(sync_SyncExecuted);

            // Mode is compared case-sensitively with four literal names. Any other value,
            // including null, matches no case.
            switch (Mode)
            {
                case "QRCodeScan":
                    HintQRText = context.Tr("", "QR-Code eines Plans scannen um auf Aktualität zu prüfen.", "");
                    break;
                case "RoomScan":
                    HintQRText = context.Tr("", "QR-Code des Raumes scannen, welcher im Mangeleintrag hinterlegt werden soll.", "");
                    break;
                case "RoomScanML":
                    HintQRText = context.Tr("", "QR-Code des Raumes scannen, nach welchem die Mangelliste gefiltert werden soll.", "");
                    break;
                case "AccessCodeScan":
                    HintQRText = context.Tr("", "QR-Code mit den Zugangsdaten zu einem Projektraum oder für die Büroanmeldung scannen.", "");
                    break;
            }
        }

        /// <summary>
        /// Clears the info panes and the message before going back until CanGoBack is false, so no
        /// stale result remains on screen.
        /// </summary>
        private void sync_SyncExecuted(object arg1, EventArgs arg2)
        {
            HideInfo(true);
            //close all windows (so the Scan is closed as well)
            while (gcn.CanGoBack)
                gcn.GoBack(true);
        }

        /// <summary>
        /// Each get returns a new MvxCommand bound to BrowseTo.
        /// </summary>
        public ICommand BrowseToCommand
        {
            get { return new MvxCommand(BrowseTo); }
        }
        public ICommand DoServerCheck
        {
            get { return new MvxCommand(GetFileCurrentStatus); }
        }
        /// <summary>
        /// The event is static, so every instance raises the same event. Handlers receive the
        /// target tab name and ModuleName as the source tab.
        /// </summary>
        public delegate void OnGoToFiles(string FilesTabName, string sourceTabName);
        public static event OnGoToFiles GoToFiles;
        /// <summary>
        /// Acts only after SetInfo has set FullName for a found file. The path is stored in
        /// Context.State.JumpToPath before the event is raised, so the handler can read it.
        /// </summary>
        public async void BrowseTo()
        {
            if (!String.IsNullOrWhiteSpace(FullName))
            {
                Context.State.JumpToPath = FullName;
                GoToFiles(context.Tr("Files", "Dateien", "Fichiers"), ModuleName);
            }

        }
        /// <summary>
        /// Convert.ToInt32 throws FormatException for non-numeric input, so fid must be digits,
        /// such as the value tryGetFileID returns.
        /// </summary>
        public async Task<FileTreeFileInfo> CheckFileID2(string fid)
        {
            return await Context.DataSource.GetFileTreeFileInfo(Convert.ToInt32(fid));
        }
        /// <summary>
        /// Opens the server check for the current FileID. After a failed scan the ID is -1, and for
        /// that the server-check view shows its not-recognised text without sending a request.
        /// </summary>
        public void GetFileCurrentStatus()
        {
            this.gcn.Go(new QRCodeScanServerCheckViewModel(Context, this.ComposedNavigation, gcn, Sync, FileID));
        }

        public int FileID
        {
            get;
            protected set;
        }

        private string tryGetFileID(string paramStr)
        {
            String result = "";
            // Input and settings are lowercased and trimmed, so host and project compare without
            // regard to case or surrounding spaces.
            paramStr = paramStr.ToLower().Trim();
            ServerSettings ss = Context.State.GetCurrentSettings();
            String project = ss.ProjectName.Trim().ToLower();
            String host = ss.Host.Trim().ToLower();
            // Each scheme prefix is stripped from both the input and the host, so an http code
            // still matches a host stored with https.
            if (paramStr.StartsWith("http://"))
            {
                paramStr = paramStr.Substring(7);
            }
            if (paramStr.StartsWith("https://"))
            {
                paramStr = paramStr.Substring(8);
            }
            if (host.StartsWith("http://"))
            {
                host = host.Substring(7);
            }
            if (host.StartsWith("https://"))
            {
                host = host.Substring(8);
            }
            // StringSplitOptions.None keeps empty parts. A trailing slash or an extra path segment
            // therefore gives more than three parts, and the code is reported as invalid.
            String[] spl = paramStr.Split(new String[] { "/" }, StringSplitOptions.None);
            if (spl.Length == 3)
            {
                String host2 = spl[0];
                String project2 = spl[1];
                String nodeid = spl[2];
                if (host == host2)
                {
                    if (project == project2)
                    {
                        // idtest only confirms that the ID is numeric. If it is not, result stays
                        // empty and CheckFileID shows an empty message.
                        int idtest = -1;
                        if (int.TryParse(nodeid, out idtest))
                        {
                            result = nodeid;
                        }
                    }
                    else
                    {
                        result = "Kein gültiger Projektraum!";
                    }
                }
                else
                {
                    result = "QR Code passt nicht zu aktuellen Einstellungen!";
                }
            }
            else
            {
                result = "Kein gültiger Zaltenex QR Code!";
            }
            return result;
        }
        public AppContext GetAppContextForView()
        {
            return context;
        }
        /// <summary>
        /// Sets the flash button text from the given state through the property, so BtnFlashText
        /// stops using its default.
        /// </summary>
        public void SetFlashText(bool on)
        {
            if (on)
            {
                BtnFlashText = context.Tr("Flash on", "Belichtung ein", "Exposition sur");
            }
            else
            {
                BtnFlashText = context.Tr("Flash off", "Belichtung aus", "Exposition hors");
            }
        }
        /// <summary>
        /// FileID is reset to -1 first, so a failed scan never leaves the previous file's ID for
        /// DoServerCheck.
        /// </summary>
        public async Task CheckFileID(string paramStr)
        {
            FileID = -1;
            String errstring = "Die Datei zu diesem QR Code wurde nicht gefunden.";
            String fileId = tryGetFileID(paramStr);
            int testFileId = -1;
            if (Int32.TryParse(fileId, out testFileId)) {
                FileID = testFileId;
                Torbeno.Mobile.Data.ZaltenexDataSource ds = Context.DataSource;

                // The tree loads off the calling thread. A null root means no tree is available,
                // which is why the user is asked to sync first.
                PageFiles.Tree.RootNode rn = await Task.Run(async () => await ds.GetFileTree());
                if (rn != null)
                {
                    //here we check if file id is a part of the current roots file tree 
                    PageFiles.Tree.FileNode fn = CheckNodeRecursively(rn, Convert.ToInt32(fileId));
                    // fn is null when the ID is not in the tree; SetInfo shows that case as not
                    // current.
                    await SetInfo(fn);
                }
                else
                {
                    Message = "Dateibaum wurde nicht gefunden. Bitte führen Sie zunächst eine Synchronisierung durch.";
                }
            }
            else
            {
                // In this branch fileId holds tryGetFileID's error text. It becomes the message
                // while the info pane is collapsed.
                errstring = fileId;
                Message = errstring;
                InfoVisibility = System.Windows.Visibility.Collapsed;

            }
        }
        #endregion

        #region File / Image methods
        private Task<FileInfo> GetFileInfoAsync(string relativePath)
        {
            return Task.Run(() => Context.CurrentSpace.GetFileInfoAsync(relativePath));
        }
        private Task<bool> GetFileExistsAsync(string relativePath)
        {
            return Task.Run(() => Context.CurrentSpace.ExistsAsync(relativePath));
        }
        public string Date
        {
            get { return date; }
            set { date = value; NotifyOfPropertyChange(() => Date); }
        }
        public string Status
        {
            get { return status; }
            set { status = value; NotifyOfPropertyChange(() => Status); }
        }
        public string StatusColor
        {
            get { return statusColor; }
            set { statusColor = value; NotifyOfPropertyChange(() => StatusColor); }
        }


        public string SignBackgroundColor
        {
            get { return _SignBackgroundColor; }
            set { _SignBackgroundColor = value; NotifyOfPropertyChange(() => SignBackgroundColor); }
        }
        public string IconUri
        {
            get { return iconUri; }
            set { iconUri = value; NotifyOfPropertyChange(() => IconUri); }
        }
        public string SignUri
        {
            get { return signUri; }
            set { signUri = value; NotifyOfPropertyChange(() => SignUri); }
        }
        public string FullName
        {
            get { return fullName; }
            set { fullName = value; NotifyOfPropertyChange(() => FullName); }
        }
        public string Message
        {
            get { return messageText; }
            set { messageText = value; NotifyOfPropertyChange(() => Message); }
        }
        public string Mode
        {
            get { return modeValue; }
            set { modeValue = value; NotifyOfPropertyChange(() => Mode); }
        }
        public string FileMessage
        {
            get { return fileMessageText; }
            set { fileMessageText = value; NotifyOfPropertyChange(() => FileMessage); }
        }
        public int ThumbContainerSize
        {
            get { return _ThumbContainerSize; }
            set { _ThumbContainerSize = value; NotifyOfPropertyChange(() => ThumbContainerSize); }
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
        public Visibility ScanBtnPropVisibility
        {
            get { return _scanBtnPropVisibility; }
            set { _scanBtnPropVisibility = value; NotifyOfPropertyChange(() => ScanBtnPropVisibility); }
        }

        #endregion
        #region Layout Methods
        /// <summary>
        /// Keeps Message, unlike the sync handler's HideInfo(true).
        /// </summary>
        public void HideInfo()
        {
            HideInfo(false);
        }
        /// <summary>
        /// FileMessage2Visibility and ScanBtnPropVisibility are left unchanged.
        /// </summary>
        public void HideInfo(bool withMessage)
        {
            InfoVisibility = Visibility.Collapsed;
            SignVisibility = Visibility.Collapsed;
            FilePropVisibility = Visibility.Collapsed;
            FileSCheckPropVisibility = Visibility.Collapsed;
            SignUri = "";
            SignBackgroundColor = "";
            if (withMessage)
                Message = "";
        }
        /// <summary>
        /// Shows the info and sign panes in both branches. A null node clears the file fields and
        /// shows the not-current text with the red-cross sign. A found node copies its fields, with
        /// null strings mapped to "", and shows the tick sign. In both cases the message ends up
        /// giving the creation time of FileTree.json.
        /// </summary>
        public async Task SetInfo(PageFiles.Tree.FileNode fn)
        {
            // Default icon path. The second assignment is the one that holds unless a local
            // preview is found.
            String fp = "/Content/Icons/appbar.page.bold.png";
            fp = "/Content/Icons/appbar.page.bold.big.png";
            InfoVisibility = Visibility.Visible;
            SignVisibility = Visibility.Visible;
            if (fn == null) //file not in last file tree
            {
                IconUri = "";
                FullName = "";
                Status = "";
                StatusColor = "";
                Date = "";
                Message = "";
                FileMessage = "Datei ist NICHT aktuell";
                FileMessage2Visibility = Visibility.Visible;
                FilePropVisibility = System.Windows.Visibility.Collapsed;

                SignUri = "/Content/Icons/kreuzRot.png";
                SignBackgroundColor = "#FF0000";
            }
            else
            {
                FullName = (fn.FullName == null) ? "" : fn.FullName;
                Status = (fn.Status == null) ? "" : fn.Status;
                StatusColor = (fn.StatusColor == null) ? "" : fn.StatusColor;
                Date = fn.Date.ToShortDateString();
                SignBackgroundColor = "#007F0E";
                Message = "";

                FileMessage = "Datei ist Aktuell";
                FileMessage2Visibility = Visibility.Collapsed;
                FilePropVisibility = System.Windows.Visibility.Visible;
                SignUri = "/Content/Icons/haeckchenGruen.png";
                fp = "/Content/Icons/appbar.page.bold.big.png";
                // Builds the preview path for the node at size 100. If that file exists locally,
                // its local URI path replaces the default icon; otherwise the default stays.
                ImageInfo ii = new ImageInfo(false, fn.Id, ".png", ImageSize.Low);
                int ThumbImageSize = 100; //from QRCodeScanView.xaml
                ThumbContainerSize = ThumbImageSize;

                if (await GetFileExistsAsync(ii.GetPreviewRelativePath(ThumbImageSize)))
                {
                    Uri u = Context.CurrentSpace.GetLocalUri(ii.GetPreviewRelativePath(ThumbImageSize));
                    fp = u.AbsolutePath;
                }

                IconUri = fp;
            }
            FileSCheckPropVisibility = System.Windows.Visibility.Visible;

            // The creation time of the tree file, formatted with "g" (short date and time in the
            // current culture), tells the user how old the cached tree is.
            FileInfo fi = await GetFileInfoAsync("FileTree.json");
            Message = "Stand vom: " + fi.CreationTime.ToString("g");

        }

        #endregion
        /// <summary>
        /// Searches depth first. Each node's own files are checked before its subdirectories, in
        /// list order, and the first match is returned. Example: looking for 7 in a root with files
        /// 1 and 2 and folder A holding file 7, the root's files miss and the search descends into
        /// A to return file 7. With no match anywhere the result is null. Null child lists are
        /// skipped.
        /// </summary>
        private PageFiles.Tree.FileNode CheckNodeRecursively(PageFiles.Tree.DirectoryNode node, int fid)
        {
            PageFiles.Tree.FileNode rt = null;
            if(node.SortedFileChildren != null)
            {
                PageFiles.Tree.FileNode fn = node.SortedFileChildren.FirstOrDefault(f => f.Id == fid);
                if (fn != null)
                    return fn;
            }
            if (node.SortedDirectoryChildren != null)
            {
                foreach (PageFiles.Tree.DirectoryNode dn in node.SortedDirectoryChildren)
                {
                    rt = CheckNodeRecursively(dn, fid);
                    if (rt != null)
                        return rt;
                }

            }
            return rt;

        }

        /// <summary>
        /// Passes the raw room text to SetValue on a thread-pool thread; no checks are made here.
        /// </summary>
        public async Task CheckRoom(string roomStr)
        {
            await Task.Run(() => SetValue(roomStr));
        }

        /// <summary>
        /// Works like CheckRoom, passing the scanned access-code URL to SetValue unchanged.
        /// </summary>
        public async Task CheckAccessCode(string url)
        {
            await Task.Run(() => SetValue(url));
        }
    }





}
