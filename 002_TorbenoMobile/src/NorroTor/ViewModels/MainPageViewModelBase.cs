/*
 * Drives a tabbed main screen. The base view model reads four feature flags and the home-page info
 * from the data source, and builds a home screen plus one screen per module. Each screen is mapped
 * to its fragment navigation, and tabs are switched by screen type. It also serves as the
 * application bus: a jump from one screen type to another is held as a pending task, keyed by both
 * type names, until the target reports a result or cancels. After each sync the flags are read
 * again, and any change leads to a message box and a full navigation reset, or else a soft reset.
 * A help screen builds its HTML from assets or server-supplied text plus device data, and a QR
 * scan container pushes its scan screen on first activation and resets its navigation on every
 * sync.
 */
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    /// <summary>
    /// Subclasses supply the room and member picker view models, the composed navigation service
    /// and the navigating handler. The base class only calls these from SetNavigation and
    /// Initialize.
    /// </summary>
    public abstract class MainPageViewModelBase : TabControlViewModelBase, IApplicationBus
    {
        /// <summary>
        /// Set in the constructor, where this instance is also registered as the context's bus;
        /// most properties here read through it.
        /// </summary>
        protected AppContext Context;

        protected INavigationService PrimaryNavigation;
        /// <summary>
        /// Stays null until OnInitialize calls SetNavigation, so ActivateItem and the sync handler
        /// depend on initialization having run.
        /// </summary>
        protected IComposedNavigationService Navigation;

        /// <summary>
        /// Snapshot taken in Initialize; the sync handler compares fresh data-source values against
        /// these four fields.
        /// </summary>
        protected bool isEnabledSnagList =false;
        protected bool isEnabledQRScan = false ;
        protected bool isEnabledAnnoPictures = false ;
        protected bool isEnabledDiary = false;

        /// <summary>
        /// Taken from the home-page info; Initialize leaves it unchanged when that info is null,
        /// while ReInitHPI resets it to false.
        /// </summary>
        private bool ShowLongNameInTitle=false;

        protected abstract RoomPickerViewModelBase GetPickerViewModel(IFragmentNavigationService navigation, Action<string> setValue, Torbeno.RoomInfo roomInfo, string roomIdentifier);

        protected abstract MemberPickerViewModelBase GetMemberPickerViewModel(IFragmentNavigationService navigation, Action<int?> setValue, Torbeno.UserInfo memberInfo, int? roomIdentifier, string title);
 
        protected abstract IComposedNavigationService GetComposedNavigationService();

        protected abstract void cns_Navigating(object sender, ComposedNavigatingEventArgs e);
        /// <summary>
        /// Uses the long or short project name of the current space, upper-cased with invariant
        /// culture; a null name gives an empty string, so the binding never gets null.
        /// </summary>
        public string ProjectName 
        {
            get 
            {
                string s;

                if (ShowLongNameInTitle)
                {
                    s = Context.CurrentSpace.ProjectNameLong;
                }
                else
                {
                    s = Context.CurrentSpace.ProjectName;
                }
                return (s == null) ? "" : s.ToUpperInvariant();
            }
        }

        public AppState State { get { return Context.State; } }

        public Space CurrentSpace { get { return Context.CurrentSpace; } }
        
        /// <summary>
        /// Assigned only at the end of Initialize, so it is null until initialization finishes.
        /// </summary>
        public BindableCollection<HomeItemViewModel> HomeItems { get; set; }

        protected ZaltenexDataSource Source { get { return Context.DataSource; } }

        /// <summary>
        /// Maps each tab screen to the fragment navigation that becomes active when it is selected;
        /// its keys are also added to Items. The home entry's value is null because that item is
        /// built without a Navigation.
        /// </summary>
        protected Dictionary<Screen, IFragmentNavigationService> Modules = new Dictionary<Screen, IFragmentNavigationService>();

        /// <summary>
        /// The context gets this instance as its bus before the field is stored; navigation for the
        /// modules is created later, in OnInitialize.
        /// </summary>
        public MainPageViewModelBase(INavigationService navigation ,AppContext context)
        {
            context.SetBus(this);
            this.Context = context;

            this.PrimaryNavigation = navigation;
        }

        private void SetNavigation()
        {
            IComposedNavigationService tmp_Navigation=GetComposedNavigationService();

            // Every navigation through the composed service is passed to the subclass's handler
            // before the service is published in the Navigation field.
            tmp_Navigation.Navigating += new System.Action<object, ComposedNavigatingEventArgs>(cns_Navigating);
            this.Navigation = tmp_Navigation;
        }

        /// <summary>
        /// Navigation must exist before Initialize, because the module infos and the home view
        /// model receive it. base.OnInitialize runs only after the awaited initialization; as async
        /// void, any exception here cannot be awaited by the caller.
        /// </summary>
        protected override async void OnInitialize()
        {
            SetNavigation();

            await Initialize();

            base.OnInitialize();
        }
        /// <summary>
        /// Fetches the home-page info again and refreshes only the title setting, falling back to
        /// the short name when no info is returned.
        /// </summary>
        protected async Task ReInitHPI()
        {
            Torbeno.HomePageInfo hpi = await GetHomePageInfo();
            if (hpi != null)
            {
                ShowLongNameInTitle = hpi.ShowLongNameInTitle;

            }
            else
            {
                ShowLongNameInTitle = false;
            }
        }
        /// <summary>
        /// Runs only when styling is present and MoCoVersion is at least 1. Each of the four colors
        /// is copied when the server value is non-blank and differs from the stored one, and a
        /// single save follows if any changed. Example: server primary "#FF0000", stored "#00FF00",
        /// blank secondary: the primary is replaced, the secondary is kept and one save happens. As
        /// async void, callers continue before the save completes.
        /// </summary>
        public static async void setAppColors(Torbeno.HomePageInfo hpi ,Space space)
        {
            if (hpi != null && hpi.AppStyling != null && hpi.MoCoVersion != null && hpi.MoCoVersion >= 1 && space != null)
            {
                global::StylingApp stylings = await space.GetSpaceStylesAsync();
                bool isModified = false;
                if (!string.IsNullOrWhiteSpace(hpi.AppStyling.PrimaryColor.ColorCode) && stylings.PrimaryColor.ColorCode != hpi.AppStyling.PrimaryColor.ColorCode)
                {
                    stylings.PrimaryColor.ColorCode = hpi.AppStyling.PrimaryColor.ColorCode;
                    isModified = true;
                }
                if (!string.IsNullOrWhiteSpace(hpi.AppStyling.SecondaryColor.ColorCode) && stylings.SecondaryColor.ColorCode != hpi.AppStyling.SecondaryColor.ColorCode)
                {
                    stylings.SecondaryColor.ColorCode = hpi.AppStyling.SecondaryColor.ColorCode;
                    isModified = true;
                }
                if (!string.IsNullOrWhiteSpace(hpi.AppStyling.BarColor.ColorCode) && stylings.BarColor.ColorCode != hpi.AppStyling.BarColor.ColorCode)
                {
                    stylings.BarColor.ColorCode = hpi.AppStyling.BarColor.ColorCode;
                    isModified = true;
                }
                if (!string.IsNullOrWhiteSpace(hpi.AppStyling.BarTextColor.ColorCode) && stylings.BarTextColor.ColorCode != hpi.AppStyling.BarTextColor.ColorCode)
                {
                    stylings.BarTextColor.ColorCode = hpi.AppStyling.BarTextColor.ColorCode;
                    isModified = true;
                }
                if (isModified)
                {
                    await space.SaveSpaceStylesAsync(stylings);
                }
            }
            // This runs even when the styling branch was skipped. A missing info or missing
            // settings replaces the space's settings with a new default object; a null space
            // changes nothing.
            if (hpi != null && hpi.ProjectSettingsInfo != null && space != null)
            {
                space.SetProjectSettingsInfo(hpi.ProjectSettingsInfo);
            }
            else if (space != null)
            {
                space.SetProjectSettingsInfo(new Torbeno.ProjectSettingsInfo());
            }

        }
        /// <summary>
        /// The flags are awaited one after another, then the home-page info; setAppColors is not
        /// awaited, so module building may start before styles are saved.
        /// </summary>
        protected virtual async Task Initialize()
        {
            isEnabledSnagList = await GetIsEnabledSnagList();
            isEnabledQRScan = await GetIsEnabledQRScan();
            isEnabledAnnoPictures = await GetIsEnabledAnnoPictures();
            isEnabledDiary = await GetIsEnabledDiary();

            var hpi = await GetHomePageInfo();

            if (hpi != null)
            {
                ShowLongNameInTitle = hpi.ShowLongNameInTitle;

            }
            setAppColors(hpi, Context.CurrentSpace);

            // Each module gets the sync callback, so every sync re-checks the flags; the list is
            // ordered by Sort before the screens are created.
            var modules = Torbeno.Mobile.Modules.GetModuleInfos(Context, Navigation, hpi, syncVm_SyncExecuted, GetPickerViewModel, GetMemberPickerViewModel)
                            .OrderBy(o => o.Sort).ToList();

            // Single throws unless exactly one module info has the SyncViewModel type, so that
            // module is required.
            SyncViewModel syncVm = modules.Single(o => o.Type == typeof(SyncViewModel)).SyncVM;

            var homeVM = new HomeViewModel(Context, modules, syncVm, this, Navigation);

            var list = new List<HomeItemViewModel>();

            // The home item comes first in HomeItems and has no Navigation, so its Modules entry
            // maps to null.
            list.Add(new HomeItemViewModel() { Title = homeVM.ModuleName, Info = null, ViewModel = homeVM, ShowInTabNavigation = true });
            list.AddRange(modules.Select(mi =>
            {
                // New creates the module's view model, and that view model's own Navigation
                // becomes the fragment navigation stored for its tab.
                var vm = mi.New();
                return new HomeItemViewModel()
                {
                    ViewModel = vm,
                    Info = mi,
                    Title = mi.Title,
                    Navigation = vm.Navigation,
                    ShowInTabNavigation = true,
                };
            }));

            // Dictionary.Add throws if the same view model instance appears twice.
            foreach (var home in list)
                Modules.Add(home.ViewModel, home.Navigation);

            // The tab Items are the same instances used as keys in Modules, which ActivateItem
            // relies on for its lookup.
            Items.AddRange(Modules.Keys);

            HomeItems = new BindableCollection<HomeItemViewModel>(list);
        }
        /// <summary>
        /// These helpers each await one data-source call; Initialize and the sync handler share
        /// them.
        /// </summary>
        private async Task<bool> GetIsEnabledSnagList()
        {
            return await Context.DataSource.IsSnagListEnabledAsync();
        }
        private async Task<bool> GetIsEnabledQRScan()
        {
            return await Context.DataSource.IsQRScanEnabledAsync();
        }
        private async Task<bool> GetIsEnabledAnnoPictures()
        {
            return await Context.DataSource.IsAnnoPicturesEnabledAsync();
        }
        private async Task<Torbeno.HomePageInfo> GetHomePageInfo()
        {
            return await Context.DataSource.GetHomeScreenInfo();
        }
        private async Task<bool> GetIsEnabledDiary()
        {
            return await Context.DataSource.IsDiaryListEnabledAsync();
        }

        /// <summary>
        /// The locals shadow the fields, so the comparison is always against the values stored by
        /// Initialize.
        /// </summary>
        private async void syncVm_SyncExecuted(object arg1, EventArgs arg2)
        {
            bool isEnabledSnagList =await GetIsEnabledSnagList();
            bool isEnabledQRScan = await GetIsEnabledQRScan();
            bool isEnabledAnnoPictures = await GetIsEnabledAnnoPictures();
            bool isEnabledDiary = await GetIsEnabledDiary();

            // Any one of the four flags differing is enough to count as a module change.
            if (this.isEnabledSnagList != isEnabledSnagList || 
                this.isEnabledQRScan != isEnabledQRScan ||
                this.isEnabledAnnoPictures != isEnabledAnnoPictures ||
                this.isEnabledDiary != isEnabledDiary)
            {
                // A full reset happens only when the box returns OK; otherwise navigation stays as
                // it is.
                if (await MessageBox.ShowAsync("Sie werden auf die Startseite zurückgesetzt, da zusätzliche Module freigeschaltet wurden.", "Sync", "OK", "",true) == MessageBoxResult.OK)
                {
                    Navigation.Reset(true);
                }
            }
            else
            {

                // With unchanged flags the current screens are kept, and only a soft reset is
                // awaited.
                await Navigation.SoftReset();
            }

        }

        /// <summary>
        /// Looks up the registered tab whose runtime type equals the item's type, so a different
        /// instance of the same type still finds its module. Single throws when no tab or more than
        /// one tab has that type. The fragment navigation and application bar are switched before
        /// the base class activates the item.
        /// </summary>
        public override void ActivateItem(Screen item)
        {
            Screen module = Items.Single(vm => vm.GetType() == item.GetType());
            
            Navigation.SetActiveFragmentNavigation(Modules[module]);
            Navigation.SetApplicationBar2(module);
            
            base.ActivateItem(item);
        }

        public void ActivateScreen(Screen screen)
        {
            ActivateItem(screen);
        }

        /// <summary>
        /// Matches the exact runtime type only, so a subclass or base type of a tab does not match.
        /// </summary>
        protected void ActivateScreen(Type screenType)
        {
            Screen module = Items.Single(vm => vm.GetType() == screenType);

            ActivateItem(module);
        }

        public void ActivateModule(Type screenType)
        {
            ActivateScreen(screenType);
        }

        /// <summary>
        /// At most one jump is pending: earlier ones are canceled and dropped first. The new one is
        /// stored under the key source_target, for example types A and B give "A_B". The returned
        /// task ends when NotifyOfResult or Cancel is called for that key.
        /// </summary>
        public Task<SnagPinpointResult> JumpToAsync<TSource, TTarget>()
            where TSource : FrameScreen
            where TTarget : FrameScreen
        {
            if (this.dict.Count > 0) // only one jump at a time
            {
                foreach (var kvp in this.dict)
                    kvp.Value.SetCanceled();

                this.dict.Clear();
            }

            var tcs = new TaskCompletionSource<SnagPinpointResult>();

            string key = GetBusEventKey(typeof(TSource), typeof(TTarget));
            this.dict.Add(key, tcs);

            ActivateScreen(typeof(TTarget));

            return tcs.Task;
        }

        /// <summary>
        /// Pending jumps keyed by the two short type names without namespace; each value is
        /// completed once, and then its entry is removed.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<SnagPinpointResult>> dict = new Dictionary<string, TaskCompletionSource<SnagPinpointResult>>();

        private static string GetBusEventKey(Type type1, Type type2)
        {
            return type1.Name + "_" + type2.Name;
        }

        /// <summary>
        /// True only while a jump with this exact source and target order is pending and its task
        /// has not been canceled.
        /// </summary>
        public bool IsSubscribedTo<TSource, TTarget>()
            where TSource : FrameScreen
            where TTarget : FrameScreen
        {
            string key = GetBusEventKey(typeof(TSource), typeof(TTarget));

            TaskCompletionSource<SnagPinpointResult> tcs;

            bool ret = this.dict.TryGetValue(key, out tcs);

            return ret ? !tcs.Task.IsCanceled : false;
        }

        /// <summary>
        /// The type arguments are swapped when the key is built, so the jump's target calls this
        /// with itself as TSource and the jump's origin as TTarget. The origin screen is activated
        /// and the entry removed before SetResult, so continuations see no pending jump. A key with
        /// no match does nothing.
        /// </summary>
        public void NotifyOfResult<TSource, TTarget>(SnagPinpointResult result)
        {
            string key = GetBusEventKey(typeof(TTarget), typeof(TSource));

            TaskCompletionSource<SnagPinpointResult> tcs;

            bool ret = this.dict.TryGetValue(key, out tcs);

            if (ret)
            {
                ActivateScreen(typeof(TTarget));

                this.dict.Remove(key);

                tcs.SetResult(result);
            }
        }

        /// <summary>
        /// Unlike NotifyOfResult, the key keeps the JumpToAsync order. No screen is switched, and
        /// awaiting code receives a canceled task.
        /// </summary>
        public void Cancel<TSource, TTarget>()
        {
            string key = GetBusEventKey(typeof(TSource), typeof(TTarget));

            TaskCompletionSource<SnagPinpointResult> tcs;

            bool ret = this.dict.TryGetValue(key, out tcs);

            if (ret)
            {
                this.dict.Remove(key);

                tcs.SetCanceled();
            }
        }

        public SnagPinpointResult PointForNewSnag { get; set; }
        
        /// <summary>
        /// Static, so subscribers are shared across all instances; OnGetTabCheck raises it with the
        /// current instance as sender.
        /// </summary>
        public static event EventHandler<bool> GetTabCheck;

        protected virtual void OnGetTabCheck(bool e)
        {
            // The handler is copied first so that an unsubscribe between the null check and the
            // call cannot cause a null call.
            EventHandler<bool> handler = GetTabCheck;
            if (handler != null)
                handler(this, e);
        }

        public static bool isSubscribedToGetTabCheck()
        {
            if (GetTabCheck != null)
                return true;
            else
                return false;

        }

        /// <summary>
        /// Reads the "data" query parameter from the URL and decrypts it with the fixed password.
        /// Returns null when the parameter is missing or when parsing or decryption throws, because
        /// exceptions are swallowed.
        /// </summary>
        public static string decryptProjectLoginString(string url)
        {
            string result = null;

            try
            {
                var query = new Torbeno.QueryStringParser(url);
                var data = query["data"];
                if (data != null)
                {
                    result = Torbeno.AESThenHMAC.SimpleDecryptWithPassword(data, "PROJECT_LOGIN_PASSWORD_PLACEHOLDER", 0);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }
    }

    /// <summary>
    /// Help module screen. Its HTML comes from Android assets or from help text in the home-page
    /// info, and it is rebuilt whenever a sync completes.
    /// </summary>
    public class HelpViewModel : FrameScreen
    {
        private AppContext Context;
        private Torbeno.HomePageInfo HPI;

        public string ModuleName { get { return Context.Tr("Help", "Hilfe" ,"Aide"); } }

        /// <summary>
        /// The getter regenerates the HTML only while the cached value is blank; the setter raises
        /// a change notification so the view reloads.
        /// </summary>
        public string Html
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(_html))
                    return _html;

                _html = GetHelpHTML(); ;

                return _html;
            }
            set
            {
                _html = value;
                NotifyOfPropertyChange(() => Html);
            }
        }

        /// <summary>
        /// Raised from the help menu item with the localized name of the files tab and of the help
        /// tab.
        /// </summary>
        public delegate void OnGoToHelpFiles(string FilesTabName,string sourceTabName);
        public static event OnGoToHelpFiles GoToHelpFiles;

        /// <summary>
        /// Wraps the given HTML in a complete document with a style block and a link script, and
        /// replaces [Version] with the plain app version. The values written into the style come
        /// from the last assignments: white text on #181C20 at 12pt.
        /// </summary>
        public string AddSomeStyle(string html)
        {
            bool isBlack = Context.PhoneBackgroundColor== "#FF000000";

            string BgColor = isBlack? "Black":"White";
            string FgColor = isBlack ? "White" : "Black";
            FgColor ="White";
            string FontSizeStr = "1.2em";

            BgColor = "#181C20";
            FontSizeStr = "12pt";

            var style = "<style type=\"text/css\">\r\n" +
                         "html, body, td {\r\nfont-size: "+ FontSizeStr + ";" +
                           "\t\t\t            color: "+ FgColor + ";\r\nbackground-color: "+ BgColor + ";\r\n}\r\n"+
                        "td {\r\n    padding-right: 1.2em;\r\n}\r\n\r\n"+
                        "a:link {color:"+ FgColor + "; text-decoration: underline;}      /* unvisited link */\r\n"+
                        "a:visited {color:" + FgColor + "; text-decoration: underline;}  /* visited link */\r\n"+
                        "a:hover {color:" + FgColor + "; text-decoration: underline;}  /* mouse over link */\r\n"+
                        "a:active {color:" + FgColor + "; text-decoration: underline;} \r\n"+
                         "</style>\r\n";
            
            // At page load, every anchor gets a click handler that passes its href to the hosting
            // control through window.external.Notify.
            var linkTargets = "<script type='text/javascript' language='javascript'>\r\n" +
                                "                                window.onload = function() {\r\n" +
                                "                                    var links = document.getElementsByTagName('a');\r\n" +
                                "                                    for(var i=0;i<links.length;i++) {\r\n" +
                                "                                        links[i].onclick = function() {\r\n" +
                                "                                            window.external.Notify(this.href);\r\n" +
                                "                                        }\r\n" +
                                "                                    }\r\n" +
                                "                                }\r\n" +
                                "                            </script>";



            var sb = new System.Text.StringBuilder();
            sb.AppendLine("\t\t\t<!DOCTYPE html>");
            sb.AppendLine("\t\t\t<html>");
            sb.AppendLine("\t\t\t<head>");
            sb.AppendLine(style);
            sb.AppendLine("\t\t\t</head>");
            sb.AppendLine("<body style=\"height:100%\">");
            sb.AppendLine(html.Replace("[Version]", Context.USI.AppVersion));
            sb.AppendLine(linkTargets);
            sb.AppendLine("\t\t\t</body>");
            sb.AppendLine("\t\t\t</html>");

            return sb.ToString();
        }
        protected override void OnActivate()
        {
            base.OnActivate();
        }

        /// <summary>
        /// Pushes another help view model with the same context, info and sync onto this screen's
        /// navigation; that instance also subscribes to sync events.
        /// </summary>
        protected override void OnInitialize()
        {
            Navigation.Go(new HelpViewModel(Context, this.HPI, this.Sync));

            base.OnInitialize();
        }

        /// <summary>
        /// Resolves the current Android activity to reach its assets. Server help text is
        /// preferred; otherwise the localized help asset is read. Any exception leaves the contents
        /// as they were, so the result can be empty. Finally, [Version] is replaced with a
        /// system-information block.
        /// </summary>
        private string GetHelpHTML()
        {
            var contents = "";
            try
            {
                var currentTopActivity = Cirrious.CrossCore.Mvx.Resolve<Cirrious.CrossCore.Droid.Platform.IMvxAndroidCurrentTopActivity>();
                if (currentTopActivity.Activity != null)
                {
                    if (this.HPI != null && !String.IsNullOrWhiteSpace(this.HPI.HelpTextAlt))
                    {
                        var containerHtml = "";
                        using (var input = currentTopActivity.Activity.Assets.Open("Content/help_container.html"))
                            using (var reader = new System.IO.StreamReader(input))
                                containerHtml = reader.ReadToEnd();
                        
                        // [Version] is appended so that the system information appears below the
                        // custom help text.
                        string innerHtml = this.HPI.HelpTextAlt + "<br /><br />[Version]";

                        // Without a usable container or [CONTENT] marker, the custom text is shown
                        // on its own.
                        if (!String.IsNullOrWhiteSpace(containerHtml) && containerHtml.Contains("[CONTENT]", StringComparison.OrdinalIgnoreCase))
                        {
                            contents = containerHtml.Replace("[CONTENT]", innerHtml);
                        }
                        else
                        {
                            contents = innerHtml;
                        }
                    }
                    else
                    {
                        // Tr chooses among three paths; the first two name the same file, and the
                        // third selects the French asset.
                        using (var input = currentTopActivity.Activity.Assets.Open(Context.Tr("Content/help_android.html","Content/help_android.html" ,"Content/help_android_fr.html")))
                            using (var reader = new System.IO.StreamReader(input))
                                contents = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
            }

            var br = "<br />";

            // Built from the device data in Context.USI: app and Android versions, maker, model,
            // memory, internal and external storage, and display resolution.
            var appVersionInfo = "Systeminformation" + br + br +
                                 "<blockquote>" + Context.USI.AppVersion + br +
                                 "Android Version: " + Context.USI.OSVersion + br +
                                 "Hersteller: " + Context.USI.DeviceManufacturer + br +
                                 "Model: " + Context.USI.DeviceName + br +
                                 "Arbeitsspeicher - " + Context.USI.RAMSize + br +
                                 "Speicherplatz intern - " + Context.USI.AvailableFreeSpaceInternal + br +
                                 "Speicherplatz extern - " + Context.USI.AvailableFreeSpaceExternal + br +
                                 "Bildschirmauflösung: " + Context.USI.DisplayResolution + br + "</blockquote>";

            // An empty contents string stays empty, because there is no [Version] to replace.
            return contents.Replace("[Version]", appVersionInfo);

        }

        private string _html = "";
        public string ModuleTitle { get { return ModuleName;} }
        private string HilfeHTML = "<P><B>torbenoPROJECT &ndash; Kurzanleitung f&uuml;r App</B></P>\r\n" +
                      "<P>torbenoPROJECT verbindet ihr Smartphone/Tablet mit einem <B>Zaltenex</B> Projektraum.<BR>\r\n" +
                      "<BR>Im Setup einer neu installierter App sind die Zugangsdaten f&uuml;r einen Demoserver hinterlegt.\r\n" +
                      "<BR>Klicken Sie auf <B>Sync</B> und starten Sie die Synchronisierung, um die App zu initialisieren.\r\n" +
                      "<BR><BR>Wenn Sie &uuml;ber Zugangsdaten zu einem bestehenden Server verf&uuml;gen, klicken Sie auf <B>Setup</B> und geben Sie dort die Zugangsdaten ein.\r\n" +
                      "<BR><BR>Laden Sie Daten des Projektraums auf Ihr Ger&auml;t. Danach k&ouml;nnen Sie auch ohne Verbindung zum Internet auf diese Informationen zugreifen.</P>" +
                      "\r\n  <P><A HREF=\"http://www.projectserver.example/\">www.projectserver.example</A> </P>"+
                      "\r\n<BR>[Version]\r\n"+
                      "</P>"
                      ;
        private SyncViewModel Sync;
        /// <summary>
        /// Subscribes to sync before building anything. The extra menu item is added only when the
        /// info has a help directory path, and the HTML is generated right away, so the first read
        /// does not need to load it.
        /// </summary>
        public HelpViewModel(AppContext context, Torbeno.HomePageInfo hpi, SyncViewModel sync)
        {
            this.Context = context;
            this.HPI = hpi;
            this.Sync = sync;
            sync.SyncExecuted += sync_SyncExecuted;

            if (this.HPI != null && !String.IsNullOrWhiteSpace(this.HPI.HelpDirectoryPath))
            {
                var items = new BindableCollection<ApplicationBarMenuItem>();
                var moreItem = new ApplicationBarMenuItem("Mehr...");
                moreItem.Click += menuItemHelpFiles_Click;
                items.Add(moreItem);
                this.ItemsInternal = items;

            }
            this.Html = GetHelpHTML();
        }
        /// <summary>
        /// Stores the help directory in the shared state so the files screen can open it, then
        /// raises GoToHelpFiles to switch tabs.
        /// </summary>
        private async void menuItemHelpFiles_Click(object sender, EventArgs e)
        {
            this.Context.State.JumpToPath = this.HPI.HelpDirectoryPath;
            GoToHelpFiles(Context.Tr("Files","Dateien","Fichiers"), Context.Tr("Help", "Hilfe", "Aide"));

        }
        public void ShowHelp()
        {
            this.Html = GetHelpHTML();
        }
        /// <summary>
        /// Reloads the home-page info, then rebuilds or clears the menu item to match the new
        /// directory path. It regenerates the HTML and refreshes navigation so the view shows the
        /// changes.
        /// </summary>
        private async void sync_SyncExecuted(object arg1, EventArgs arg2)
        {
            this.HPI = await Context.DataSource.GetHomeScreenInfo();

            if (this.HPI != null && !String.IsNullOrWhiteSpace(this.HPI.HelpDirectoryPath))
            {
                var items = new BindableCollection<ApplicationBarMenuItem>();
                var moreItem = new ApplicationBarMenuItem("Mehr...");
                moreItem.Click += menuItemHelpFiles_Click;
                items.Add(moreItem);
                this.ItemsInternal = items;
            }
            else if (this.ItemsInternal != null)
            {
                this.ItemsInternal.Clear();
            }

            this.Html = GetHelpHTML();

            this.Navigation.Refresh();

        }
        public ICommand ShowListCommand { get { return new MvxCommand(ShowList); } }
        public void ShowList()
        {
        }
    }

    /// <summary>
    /// QR scan module screen; it holds the scan view model on its own navigation stack.
    /// </summary>
    public class QRCodeScanContainerViewModel : FrameScreen
    {
        private AppContext Context;
        /// <summary>
        /// The composed navigation from the constructor, passed to the scan view model along with
        /// this screen's own Navigation.
        /// </summary>
        private IComposedNavigationService PrimaryNavigation;
        private SyncViewModel Sync;

        public string ModuleName { get { return "QR Planscan"; } }

        private string _Title;
        public string Title
        {
            get { return this._Title; }
            set
            {
                this._Title = value;
                this.NotifyOfPropertyChange(() => Title);
            }
        }

        public QRCodeScanContainerViewModel(AppContext context, IComposedNavigationService navigation, SyncViewModel sync)
        {
            this.Context = context;
            sync.SyncExecuted += sync_SyncExecuted;
            this.PrimaryNavigation = navigation;
            this.Sync = sync;
        }

        /// <summary>
        /// Every completed sync resets this screen's navigation stack.
        /// </summary>
        private void sync_SyncExecuted(object arg1, EventArgs arg2)
        {
            Navigation.Reset();
        }

        /// <summary>
        /// The scan view model is pushed only when no child is active, so returning to the tab
        /// keeps the current child.
        /// </summary>
        protected override void OnActivate()
        {
            if (this.Active == null)
            {
                    Navigation.Go(new QRCodeScanViewModel(this.Context, this.PrimaryNavigation, this.Navigation, this.Sync,"QRCodeScan",null));

            }

            base.OnActivate();
        }
    }
}
