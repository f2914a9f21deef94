/*
 * Hosts the app's main tabbed screen: it builds one tab per home item from the MainPageViewModel,
 * keeps the action bar title, colours and options menu in step with whichever screen is active,
 * and routes menu taps, the Back key and permission results back to the view models. Control
 * enters through OnCreate and OnViewModelSet, then mostly through view-model property changes,
 * TabHost tab changes and SetApplicationBar calls made from view models. The options menu is built
 * in OnCreateOptionsMenu and OnPrepareOptionsMenu and stored in AppMenu; the SetApplicationBar
 * paths and SetStartMenu later refill it. They record the id boundary in ItemsStart and the source
 * collections in MenuButtonsActual and MenuItemsActual, which OnOptionsItemSelected uses to map a
 * tapped id back to an entry. A login string taken from a deep link in OnCreate is held in
 * LoginString until the Setup tab consumes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Cirrious.MvvmCross.Binding.BindingContext;
using Cirrious.MvvmCross.Droid.Views;
using Java.Lang.Reflect;
using NLog;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.ViewModels;
using Torbeno.Mobile.ViewModels.Settings;
using Xamarin;
using Xamarin.Essentials;
using Debug = System.Diagnostics.Debug;
using Exception = System.Exception;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Tab host activity for the main page. It handles keyboard, orientation and screen-size
    /// changes itself instead of being recreated. It is exported with a VIEW/BROWSABLE intent
    /// filter, so the login deep link declared here opens it, and OnCreate reads that link's query.
    /// </summary>
    [Activity(Label = "torbenoPROJECT",
        WindowSoftInputMode = SoftInput.AdjustPan,
        ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize,
        Exported = true)]
    [IntentFilter(new[] { Intent.ActionView },
        DataScheme = "torbeno",
        DataHost = "login",
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable})]
    public class MainPageView : BaseTabbedView<MainPageViewModel>, ActivityCompat.IOnRequestPermissionsResultCallback, IActivityWithPermissionsCallback
    {
        private static readonly int REQUEST_CAMERA = 0;
        private static readonly int REQUEST_WRITE_STORAGE = 1;
        // Request code for the combined camera and media permission request made by
        // RequestAppPermissions; OnRequestPermissionsResult handles it through the two-result
        // branch.
        private static readonly int REQUEST_ALL_PERMISSIONS = 123;

        // Set to the current instance in OnViewModelSet and used by SetApplicationBar to post work
        // onto the UI thread; being static, it always points at the most recently set up main
        // page.
        public static Activity? activity;
        FrameViewModelBase CurrentViewModel;
        // Static copy of TabHost, refreshed by SetTabItems and SetTitle; setTabT only switches
        // tabs once this has been set, so calls made before the first tab build are ignored.
        public static TabHost taBHost;
        // Callbacks waiting for a permission result, keyed by the request code handed out by
        // AddOnRequestPermissionsResult; each entry removes itself when its result arrives.
        readonly IDictionary<int, Action<string[], Permission[]>> onRequestPermissionsResultList = new Dictionary<int, Action<string[], Permission[]>>();
        // Next request code to hand out; it only ever increments, so codes registered during one
        // activity lifetime never collide in the dictionary above.
        int nextFreeRequestCode = 13857;
        // Show-as-action mode used for menu entries that are shown as text only; nothing in this
        // class assigns it, so it holds the enum's zero value.
        ShowAsAction sac;
        // Guards against subscribing HandleTabChanged more than once, since SetTabItems runs again
        // every time the home items are reset.
        bool tchggesetzt;
        // Decrypted login data from the deep link; it stays non-empty until
        // SetApplicationBar_Internal hands it to the settings screen on the "setup" tab and clears
        // it.
        private string LoginString = "";

        // Menu id at which the hierarchical menu items begin. Ids below it are icon buttons
        // indexed into MenuButtonsActual; ids at or above it are depth-first positions into
        // MenuItemsActual. Example: with three buttons, ItemsStart is 3 and menu id 5 is item
        // position 2.
        int ItemsStart = 0;
        // The activity's options menu, captured in OnCreateOptionsMenu; every rebuild clears and
        // refills this instance, and the menu-building methods do nothing while it is null.
        IMenu AppMenu;
        // The buttons currently shown in AppMenu, in the same order as their menu ids
        // 0..ItemsStart-1.
        BindableCollection<ApplicationBarIconButton> MenuButtonsActual = new BindableCollection<ApplicationBarIconButton>();
        // The item tree currently shown in AppMenu; findMenuItemRecursively walks it in the same
        // depth-first order AddMenuRecursively used to assign ids.
        BindableCollection<ApplicationBarMenuItem> MenuItemsActual = new BindableCollection<ApplicationBarMenuItem>();
        // True until the first OnPrepareOptionsMenu; while it is set, OnCreateOptionsMenu replaces
        // AppMenu and inflates the static menu resource.
        private bool firstMenuInit = true;

        // Receives permission results for every request this activity makes. Xamarin.Essentials
        // always sees the result first; then the result is either checked for the two-permission
        // case or passed to the base class, and finally any callback registered for this request
        // code is run.
        public override void OnRequestPermissionsResult(int requestCode, String[] permissions, Permission[] grantResults)
        {
            // Forwarded first so that permission requests made through Xamarin.Essentials can
            // complete their own awaiting tasks.
            global::Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // A two-entry result is treated specially: it matches the camera-plus-media request
            // from RequestAppPermissions and also location requests, which ask for coarse and fine
            // location together.
            if (grantResults.Length==2) //special for location-Permission
            {
                // Shows the camera-permission warning when the first permission was refused,
                // unless that first permission is coarse location, so a refused location request
                // does not trigger the camera text.
                if (grantResults.Length==2 && grantResults[0]!=Android.Content.PM.Permission.Granted && permissions[0] != Android.Manifest.Permission.AccessCoarseLocation)
                    ShowWarning("ACHTUNG! Ohne erteilte Kamera-Berechtigung kann die App nicht zuverlässig funktionieren. Bitte gehen Sie zu den Einstellungen auf Ihrem Smartphone, wählen Sie torbenoPROJECT-App aus und erteilen Sie diese Berechtigung.");

                // Same check for the second entry: the storage-permission warning is shown when it
                // was refused, unless it is fine location.
                if (grantResults.Length==2 && grantResults[1]!=Android.Content.PM.Permission.Granted && permissions[1]!= Android.Manifest.Permission.AccessFineLocation)
                        ShowWarning("ACHTUNG! Ohne erteilte Speicher-Berechtigung kann die App nicht zuverlässig funktionieren. Bitte gehen Sie zu den Einstellungen auf Ihrem Smartphone, wählen Sie torbenoPROJECT-App aus und erteilen Sie diese Berechtigung.");

            }
            else //default-functionality
            {
                // Results of any other length go to the base class untouched; the two-entry case
                // never reaches the base.
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }

            // Runs independently of the branch above, so a callback registered through
            // StartRequestPermissions is completed whatever the result length.
            Action<string[], Permission[]> action;
            if (onRequestPermissionsResultList.TryGetValue(requestCode, out action))
            {
                action(permissions, grantResults);
            }
        }

        // Called once the view model is attached. It loads the layout, publishes this instance
        // through the static activity field, subscribes to view-model property changes and builds
        // the tabs if the home items already exist. On Android 6 and later it then asks for camera
        // and media access if either is missing. The layout must be set before SetTabItems,
        // because TabHost comes from it.
        protected override async void OnViewModelSet()
        {
            SetContentView(Resource.Layout.PageMain);

            activity = this;

            // Gives the view model a back-reference to this activity, through which view models
            // can reach members such as SetApplicationBar, ResetApp and SoftResetApp.
            ViewModel.View = this;
            // From here on, the "TabName", "HomeItemsSetted", "SDCardRemoved" and
            // "UniversalProperty" notifications drive tab switching and rebuilding in
            // HandlePropertyChanged.
            ViewModel.PropertyChanged += HandlePropertyChanged;
            // If HomeItems is still null or empty, tabs are built later, when the view model
            // raises "HomeItemsSetted".
            if (ViewModel.HomeItems != null)
                if (ViewModel.HomeItems.Count > 0)
                {
                    SetTabItems();
                }

            // Runtime permission checks only exist from API level 23 (Marshmallow); on older
            // versions the manifest grants them at install time.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
            {


                Android.Content.PM.Permission p1 = ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Camera);
                Android.Content.PM.Permission p2 = ContextCompat.CheckSelfPermission(this, AppPermissions.MediaAccessPermission);

                // Both permissions are requested together even when only one is missing; the
                // answer arrives in OnRequestPermissionsResult with two entries.
                if (p1 != Android.Content.PM.Permission.Granted || p2 != Android.Content.PM.Permission.Granted)
                {
                    activity.RunOnUiThread(() =>
                    {
                        RequestAppPermissions();
                    });
                }
            }
        }

        // Asks the system for camera and media access in one dialog, using REQUEST_ALL_PERMISSIONS
        // as the request code.
        private void RequestAppPermissions()
        {
            ActivityCompat.RequestPermissions(this, new[] {Android.Manifest.Permission.Camera, AppPermissions.MediaAccessPermission}, REQUEST_ALL_PERMISSIONS);
        }

        // Registers a one-shot permission callback and returns the fresh request code to use for
        // it. Codes come from the ever-increasing counter, so Add never meets a duplicate key.
        int AddOnRequestPermissionsResult(Action<string[], Permission[]> action)
        {
            int requestCode = nextFreeRequestCode++;
            onRequestPermissionsResultList.Add(requestCode, action);
            return requestCode;
        }

        // Drops a callback by code; removing a code that is not present is a no-op for
        // Dictionary.Remove.
        void RemoveOnRequestPermissionsResult(int requestCode)
        {
            onRequestPermissionsResultList.Remove(requestCode);
        }



        // Lets callers await a permission request. A callback is registered under a new request
        // code; when OnRequestPermissionsResult dispatches that code, the callback unregisters
        // itself and completes the task with the permissions and grant results. The awaiting task
        // finishes only when the system delivers that result.
        async Task<Tuple<string[], Permission[]>> IActivityWithPermissionsCallback.StartRequestPermissions(string[] permissions)
        {
            var tcs = new TaskCompletionSource<Tuple<string[], Permission[]>>();
            // The lambda captures this variable, not its value; because the request is only issued
            // after the assignment below, the callback always sees the real code when it removes
            // itself.
            int requestCode = 0;
            requestCode = AddOnRequestPermissionsResult((grantedPermissions, grantResults) =>
            {
                RemoveOnRequestPermissionsResult(requestCode);
                // TrySetResult, rather than SetResult, cannot throw if the same code were ever
                // dispatched a second time.
                tcs.TrySetResult(Tuple.Create(grantedPermissions, grantResults));
            });

            // The request is posted to the UI thread, so callers on a background thread can use
            // this too; the registration above happens first, so the result cannot arrive before a
            // callback exists.
            RunOnUiThread(() =>
            {
                RequestPermissions(permissions, requestCode);
            });

            return await tcs.Task;
        }


        // Rebuilds all tabs from the home items marked ShowInTabNavigation, in their list order.
        // Each item's title becomes both the tab tag and its label, and its view model is hosted
        // through an intent created by CreateIntentFor. Afterwards the tab-change handler is
        // attached once, and the title and colours are applied.
        public void SetTabItems()
        {
            if (ViewModel.HomeItems == null)
                return;
            // Existing tabs are removed first, so calling this again after a re-init does not
            // duplicate them.
            TabHost.ClearAllTabs();

            DisplayMetrics metrics = this.Resources.DisplayMetrics;
            var widthInPixels = metrics.WidthPixels;
            var heightInPixels = metrics.HeightPixels;
            var widthInDp = ConvertPixelsToDp(widthInPixels);
            var heightInDp = ConvertPixelsToDp(heightInPixels);

            foreach (var item in ViewModel.HomeItems.Where(o => o.ShowInTabNavigation))
            {
                var screen = item.ViewModel;
                if (screen is IActivate vmActivate)
                {
                    // Only the tabs titled "Start" and "Zaltenex" are activated while the tabs are
                    // built; the others are activated lazily the first time HandleTabChanged
                    // selects them.
                    if (item.Title == "Start" || item.Title == "Zaltenex")
                    {
                        vmActivate.Activate();
                    }
                }
                // The tab tag equals the item title; setTabT, HandleTabChanged and OnKeyDown all
                // find tabs and items by this title, so titles must be unique.
                TabHost.TabSpec tabSpec = TabHost.NewTabSpec(item.Title);
                tabSpec.SetIndicator(item.Title);

                var intent = this.CreateIntentFor(screen);
                tabSpec.SetContent(intent);
                TabHost.AddTab(tabSpec);

                // The home screen's menu is built as soon as its tab is added; SetStartMenu does
                // nothing to the menu until AppMenu exists.
                if ((screen != null) && (screen is HomeViewModel))
                {
                    SetStartMenu((HomeViewModel)screen);
                }
            }

            // Refreshes the static handle so that setTabT works from this point on.
            taBHost = TabHost;
            if (!tchggesetzt)
            {
                TabHost.TabChanged += HandleTabChanged;
                tchggesetzt = true;
            }

            SetTitle(ViewModel.ProjectName);

            // Hides the app icon beside the title in the action bar.
            ActionBar.SetDisplayShowHomeEnabled(false);
        }

        // Applies the given title in white and colours the action bar and tab strip from the view
        // model's CurrentSpace. All tabs first get the normal tab background with white, regular
        // text. The current tab is then repainted with the selected background and bold italic
        // text, so calling this after every tab change moves the highlight.
        public void SetTitle(string title)
        {
            SpannableString s = new SpannableString(title);
            // The span covers the whole string, from 0 to title.Length, so the entire title is
            // white.
            s.SetSpan(new ForegroundColorSpan(Android.Graphics.Color.ParseColor("#FFFFFF")), 0, title.Length,
                SpanTypes.ExclusiveExclusive);
            ActionBar.TitleFormatted = s;

            var space = ViewModel.CurrentSpace;

            var color = "#000000";
            // The colour strings come from CurrentSpace and go through Color.ParseColor, so they
            // must be in a format it accepts, such as "#RRGGBB".
            color = space.GetMenuBarBackgroundColor();

            ActionBar.SetBackgroundDrawable(new ColorDrawable(Android.Graphics.Color.ParseColor(color)));


            taBHost = TabHost;


            color = "#000000";
            color = space.GetTabHostBackgroundColor();

            var color2 = "#000000";
            color2 = space.GetTabHostSelectedBackgroundColor();

            var tabcnt = taBHost.CurrentTab;

            // Every tab is reset first, so the previously selected tab loses its highlight before
            // the current one is styled.
            for (int i = 0; i < taBHost.TabWidget.TabCount; i++)
            {
                taBHost.TabWidget.GetChildAt(i).SetBackgroundColor(Android.Graphics.Color.ParseColor(color));
                // Each tab indicator view is assumed to contain the platform's standard title
                // TextView, which SetIndicator(string) creates.
                TextView textView = (TextView)taBHost.TabWidget.GetChildAt(i).FindViewById(Android.Resource.Id.Title);
                textView.SetTextColor(Android.Graphics.Color.ParseColor("#ffffff"));
                textView.SetTypeface(Typeface.Default, TypefaceStyle.Normal);
            }

            color = "#000000";
            color = space.GetTabHostSelectedBackgroundColor();

            // Repaints only the current tab, overriding the reset done in the loop above.
            taBHost.TabWidget.GetChildAt(taBHost.CurrentTab)
                .SetBackgroundColor(Android.Graphics.Color.ParseColor(color));
            TextView textView2 = (TextView)taBHost.TabWidget.GetChildAt(taBHost.CurrentTab)
                .FindViewById(Android.Resource.Id.Title);
            textView2.SetTextColor(Android.Graphics.Color.ParseColor("#ffffff"));
            textView2.SetTypeface(Typeface.DefaultBold, TypefaceStyle.BoldItalic);


        }

        // Runs whenever the user or code switches tabs. It clears the options menu and finds the
        // home item whose title matches the new tab tag, ignoring case and surrounding spaces. It
        // activates that item's screen if needed, tells the main view model about it, and then
        // runs screen-specific refresh steps. Because it is async void, the awaited data checks
        // finish after the event has returned, and the scroll-to-centre happens only after them.
        private async void HandleTabChanged(object sender, TabHost.TabChangeEventArgs e)
        {
            // The old screen's menu entries are removed right away; the newly active screen is
            // expected to refill the menu through SetApplicationBar or SetStartMenu.
            if (AppMenu != null) { AppMenu.Clear();  }

            var currentTab = TabHost.CurrentTabTag.Trim();
            foreach (var i in ViewModel.HomeItems.Where(o => o.ShowInTabNavigation))
            {

                if (i.Title.Trim().ToLower() == currentTab.Trim().ToLower())
                {
                    var screen = i.ViewModel;
                    var vmActivate = screen as IActivate;
                    // Records whether this switch performed the first activation. Freshly
                    // activated screens skip CheckMissingData below; screens that were already
                    // active run it when they are shown again.
                    bool activatedNow = false;
                    if (vmActivate != null && vmActivate.IsActive == false)
                    {
                        vmActivate.Activate();
                        activatedNow = true;
                    }

                    ViewModel.ActivateScreen(screen);
                    // Called after ActivateScreen on every matched switch.
                    ViewModel.ClearLastTabValue();

                    // Cancels any jump pending on a frame screen, so that a switch back to this
                    // tab starts from its current state.
                    if (screen is FrameScreen)
                    {
                        var fs = (FrameScreen)screen;
                        fs.CancelJump();
                    }

                    if (screen is HomeViewModel)
                    {
                        SetStartMenu((HomeViewModel)screen);

                    }


                    // Files tab: a soft reset (Resetted set by SoftResetApp) is handled lazily
                    // here by ReActivate, and the flag is cleared so it happens once. It then
                    // checks for missing data if the screen was already active, and always calls
                    // ActualiseCurrent.
                    if (screen is FileTreeContainerViewModel)
                    {
                        if (i.Resetted)
                        {
                            ((FileTreeContainerViewModel)screen).ReActivate();
                            i.Resetted = false;
                        }

                        if (!activatedNow)
                        {
                            await ((FileTreeContainerViewModel)screen).CheckMissingData();
                        }
                        ((FileTreeContainerViewModel)screen).ActualiseCurrent();
                    }

                    // Members tab follows the same reset-then-check pattern as the file tree,
                    // finishing with Refresh.
                    if (screen is MembersContainerViewModel)
                    {
                        if (i.Resetted)
                        {
                            ((MembersContainerViewModel)screen).ReActivate();
                            i.Resetted = false;
                        }

                        if (!activatedNow)
                        {
                            await ((MembersContainerViewModel)screen).CheckMissingData();
                        }

                        ((MembersContainerViewModel)screen).Refresh();
                    }

                    // Picture shelf: same reset and missing-data handling, with no extra refresh
                    // call.
                    if (screen is PictureShelfContainerViewModel)
                    {
                        if (i.Resetted)
                        {
                            ((PictureShelfContainerViewModel)screen).ReActivate();
                            i.Resetted = false;
                        }

                        if (!activatedNow)
                        {
                            await ((PictureShelfContainerViewModel)screen).CheckMissingData();
                        }
                    }

                    // Snags tab: an already active screen checks for missing data, while a freshly
                    // activated one checks its subscriptions instead. Both paths then run
                    // CheckSyncProceed.
                    if (screen is SnagsContainerViewModel)
                    {

                        if (!activatedNow)
                        {
                            await ((SnagsContainerViewModel)screen).CheckMissingData();
                        }
                        else
                        {
                            await ((SnagsContainerViewModel)screen).CheckSubscriptions();
                        }

                        await ((SnagsContainerViewModel)screen).CheckSyncProceed();
                    }

                    // Diary tab: the missing-data check applies only to an already active screen;
                    // CheckSyncProceed always runs.
                    if (screen is DiaryContainerViewModel)
                    {

                        if (!activatedNow)
                        {
                            await ((DiaryContainerViewModel)screen).CheckMissingData();
                        }
                        await ((DiaryContainerViewModel)screen).CheckSyncProceed();
                    }

                    // For frame screens, the currently shown child view model is identified by the
                    // last segment of its full type name, dot included.
                    if (screen is FrameScreen)
                    {
                        if (((FrameScreen)screen).Active != null)
                        {
                            var typeNameFull = ((FrameScreen)screen).Active.GetType().ToString();
                            // Example: "A.B.SettingsGeneralViewModel" gives index 3 and the
                            // substring ".SettingsGeneralViewModel". A name without a dot gives 0
                            // and the whole name, which never matches the dotted strings below.
                            var indexDot = typeNameFull.LastIndexOf(".");
                            if (indexDot < 0)
                                indexDot = 0;
                            var typeName = typeNameFull.Substring(indexDot);

                            // Returning to the settings tab re-activates the general settings page
                            // so it shows current values.
                            if (typeName == ".SettingsGeneralViewModel")
                            {
                                (((FrameScreen)screen).Active as SettingsGeneralViewModel).ReActivate();
                            }

                            // Returning to the web tab re-runs its automatic login check.
                            if (typeName == ".ZaltenexWebViewModel")
                            {
                                (((FrameScreen)screen).Active as ZaltenexWebViewModel).DoCheckAutoLogin();
                            }

                        }
                    }
                }

            }

            // Runs once the loop has finished, including after any awaited checks above.
            SetScrollViewToCenter();
        }

        // Fills the options menu from the home screen's item tree and resets the title to the
        // project name. Ids start at 0 because the home menu has no icon buttons, so ItemsStart is
        // 0 and every id maps straight to an item position. vm.Refresh runs whether or not the
        // menu was rebuilt.
        private void SetStartMenu(HomeViewModel vm)
        {
            if (AppMenu != null && vm != null)
            {
                AppMenu.Clear();

                SetTitle(ViewModel.ProjectName);

                var menuItems = vm.Items;
                int i = 0;
                ItemsStart = i;
                if (menuItems != null)
                {
                    // Kept so that OnOptionsItemSelected can resolve taps against the same
                    // collection the menu was built from.
                    MenuItemsActual = menuItems;
                    AddMenuRecursively(AppMenu, menuItems, ref i);
                }
            }
            vm.Refresh();
        }

        // Adds an item tree to the menu in depth-first order, giving each entry the running
        // counter i as its id. Main items are added at top level, as submenus when they have
        // children. Non-main items are added to the submenu of the parent found by id. This relies
        // on children coming directly after their parent: the parent's id is i minus the number of
        // siblings already placed, plus one.
        private void AddMenuRecursively(IMenu aMenu, BindableCollection<ApplicationBarMenuItem> menuItems, ref int i)
        {
            // Counts the non-main items already added at this level; each one moves the parent's
            // id one further back from i.
            int iSubtrahend = 0;
            foreach (var item in menuItems)
            {
                if (item.IsMainItem)
                {
                    if (item.SubItems.Count > 0)
                    {
                        // A submenu is created only when the item has children, so its sub-entries
                        // below can find it by id.
                        aMenu.AddSubMenu(1, i, 0, item.Text).Item.SetEnabled(true).SetShowAsAction(ShowAsAction.Never);
                    }
                    else
                    {
                        aMenu.Add(1, i, 0, item.Text).SetEnabled(true).SetShowAsAction(ShowAsAction.Never);
                    }

                }
                else
                {
                    // Example: parent A has id 2 and its children start at i=3. The first child
                    // looks up 3-(0+1)=2, and the second child looks up 4-(1+1)=2; both land in
                    // A's submenu and get ids 3 and 4.
                    var sub = aMenu.FindItem(i - (iSubtrahend + 1)).SubMenu;
                    // If the found item has no submenu, the child is skipped but still uses up an
                    // id, which keeps later ids aligned with findMenuItemRecursively.
                    if (sub != null)
                    {
                        sub.Add(1, i, i, item.Text).SetEnabled(true).SetShowAsAction(ShowAsAction.Never);
                    }

                    iSubtrahend = iSubtrahend + 1;
                }

                // The id advances for every item, whether or not it was added, before its children
                // are visited; this matches the counting in findMenuItemRecursively.
                i = i + 1;
                // SubItems must not be null here; the cast below also requires it to be a
                // BindableCollection of menu items.
                if (item.SubItems.Count > 0)
                {
                    AddMenuRecursively(aMenu, (BindableCollection<ApplicationBarMenuItem>)item.SubItems, ref i);
                }

            }
        }


        // Scrolls the tab strip's horizontal scroll view so that the current tab sits in the
        // middle of the screen. Example: with a 1080 px wide display and a tab at left 1500 and
        // width 300, xPos = 1500 + 150 - 540 = 1110. A tab near the start would give a negative
        // value, which is clamped to 0. Any exception, such as a missing view, leaves the scroll
        // position unchanged.
        private void SetScrollViewToCenter()
        {
            try
            {
                var tc = TabHost.CurrentTab;
                HorizontalScrollView hsv = FindViewById<HorizontalScrollView>(Resource.Id.horizontalScrollView1);
                int xPosCenter = WindowManager.DefaultDisplay.Width;
                int tbcLeft = TabHost.TabWidget.GetChildAt(tc).Left;
                int xPos = 0;
                xPos = tbcLeft + TabHost.TabWidget.GetChildAt(tc).Width / 2 - xPosCenter / 2;
                if (xPos < 0)
                    xPos = 0;
                hsv.ScrollTo(xPos, 0);
            }
            catch (Exception ex)
            {
            }
        }
        // Entry point for view models to rebuild the action bar and menu for the given screen. The
        // work is posted to the UI thread through the static activity, so it can be called from
        // any thread. Only exceptions thrown while posting are logged under the "general" logger;
        // exceptions inside the posted action are not caught here.
        public void SetApplicationBar(object vm)
        {
            try
            {
                activity.RunOnUiThread(() =>
                {
                    SetApplicationBar_Internal(vm);
                });
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("general").Error(ex, $"[SetApplicationBar]");
            }
        }

        // Chooses the menu builder by screen type, then sets the title from the current tab tag.
        // On the "setup" tab it also passes any pending deep-link login to the settings screen.
        // Sync and Help screens get the flat builder; other FrameViewModelBase screens get the
        // builder that supports submenus and sets the screen's own title. Screens of any other
        // type leave the menu unchanged.
        private void SetApplicationBar_Internal(object vm)
        {
            if (vm is FrameScreen && (vm is SyncViewModel || vm is HelpViewModel))
            {
                SetApplicationBar_FrameScreen((FrameScreen)vm);
            }
            else if (vm is FrameViewModelBase)
            {
                SetApplicationBar_FrameViewModelBase((FrameViewModelBase)vm);
            }


            string newTitle = "";

            string loginToSet = "";


            // The tag is trimmed and lowercased, so "Start", "start " and "START" all match
            // "start". Unmatched tags leave newTitle empty and the current title unchanged.
            switch (TabHost.CurrentTabTag.Trim().ToLower())
            {
                case ("start"):
                    newTitle = ViewModel.ProjectName;
                    break;
                case ("sync"):
                    // The sync tab title is localized through the app context's Tr call.
                    newTitle = ViewModel.GetAppContext().Tr("", "Synchronisierung", "Synchronisation");
                    break;
                case ("help"):
                    newTitle = "Help";
                    break;
                case ("hilfe"):
                    newTitle = "Hilfe";
                    break;
                case ("aide"):
                    newTitle = "Aide";
                    break;
                case "zaltenex":
                    newTitle = "Zaltenex";
                    break;
                case "qr planscan":
                    newTitle = "QR Planscan";
                    break;
                case "setup":
                    {
                        // The pending login is moved out of the field before use, so a later call
                        // to this method does not add the same account twice.
                        if (vm is SettingsHomeViewModel)
                        {
                            loginToSet = this.LoginString;
                            this.LoginString = "";
                            if (!String.IsNullOrWhiteSpace(loginToSet))
                            {
                                (vm as SettingsHomeViewModel).addAccountWithLoginData(loginToSet);
                            }
                        }
                    }
                    break;
            }

            // An empty or blank title never replaces the one already shown.
            if (newTitle.Trim() != "")
            {
                SetTitle(newTitle);
            }

            ActionBar.Show();

            // After an account was added from the login data, the Setup tab is selected again; the
            // local reset only affects this call.
            if (!String.IsNullOrWhiteSpace(loginToSet))
            {
                loginToSet = "";
                setTabT("Setup");
            }


        }

        // Flat menu builder for sync and help screens. Buttons get ids 0..n-1 in group 0, and
        // items get the ids that follow in group 1 without submenus; ItemsStart marks the boundary
        // for OnOptionsItemSelected. A button with an icon URI that matches a known file name is
        // shown as an always-visible icon. Anything else, including buttons marked ShowAsText and
        // any failure during lookup, becomes a text entry.
        public void SetApplicationBar_FrameScreen(FrameScreen vm)
        {
            ActionBar.SetSubtitle(Resource.String.menu);

            if (AppMenu != null)
            {
                AppMenu.Clear();
            }

            // Reset before the null checks, so that an empty or null screen leaves no stale
            // buttons for OnOptionsItemSelected to index into.
            MenuButtonsActual = new BindableCollection<ApplicationBarIconButton>();
            if (vm != null && AppMenu != null)
            {
                int i = 0;
                if (vm.Buttons != null)
                {
                    MenuButtonsActual = vm.Buttons;


                    foreach (var item in vm.Buttons)
                    {
                        if (item.IconUri != null && item.IconUri.OriginalString.Trim() != "" && !item.ShowAsText)
                        {
                            Drawable d = null;
                            try
                            {
                                string iconUri = item.IconUri.OriginalString;

                                // Disabled buttons look up a "_disabled" variant of their icon.
                                // Example: "Icons/next.png" becomes "Icons/next_disabled.png". The
                                // suffix is added before the last dot, and only when the path does
                                // not already contain "_inact".
                                if (!item.IsEnabled)
                                {
                                    var nameStart = iconUri.LastIndexOf(".");
                                    if (nameStart > -1)
                                    {
                                        if (iconUri.IndexOf("_inact", StringComparison.OrdinalIgnoreCase) < 0)
                                        {
                                            var cutted = iconUri.Substring(0, nameStart);
                                            var cutted2 = iconUri.Substring(nameStart);
                                            iconUri = cutted + "_disabled" + cutted2;

                                        }
                                    }
                                }

                                int menuImageId = -1;
                                // Only the file name is compared, lowercased, and an "_inact"
                                // suffix is normalized to "_disabled". For example,
                                // "Check_Inact.png" is first lowercased to "check_inact.png" and
                                // then becomes "check_disabled.png".
                                var name = Path.GetFileName(iconUri).ToLower().Replace("_inact", "_disabled");
                                if (name == "addSnag.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.AddSnag;
                                }
                                else if (name == "addSnag_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.AddSnag_Disabled;
                                }
                                else if (name == "next.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.next;
                                }
                                else if (name == "next_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.next_disabled;
                                }
                                else if (name == "appbar.delete.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_delete;
                                }
                                else if (name == "appbar.delete_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_delete_disabled;
                                }
                                else if (name == "appbar.target.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_target;
                                }
                                else if (name == "appbar.map.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_map;
                                }
                                else if (name == "appbar.presets.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_presets;
                                }
                                else if (name == "appbar.map_dis.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_map_dis;
                                }
                                else if (name == "appbar.map_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_map_disabled;
                                }
                                else if (name == "appbar.target_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_target_disabled;
                                }
                                else if (name == "back.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.back;
                                }
                                else if (name == "back_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.back_disabled;
                                }
                                else if (name == "cancel.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.cancel;
                                }
                                else if (name == "cancel_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.cancel_disabled;
                                }
                                else if (name == "check.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.check;
                                }
                                else if (name == "check_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.check_disabled;
                                }
                                else if (name == "download.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.download;
                                }
                                else if (name == "helpIfc.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.helpIfc;
                                }
                                else if (name == "download_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.download_disabled;
                                }
                                else if (name == "feature.camera.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.feature_camera;
                                }
                                else if (name == "feature.camera_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.feature_camera_disabled;
                                }
                                else if (name == "appbar.camera.png".ToLower())
                                {
                                    // The "appbar." camera names reuse the same drawables as the
                                    // "feature." camera names.
                                    menuImageId = Resource.Drawable.feature_camera;
                                }
                                else if (name == "appbar.camera_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.feature_camera_disabled;
                                }
                                else if (name == "feature.email.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.feature_email;
                                }
                                else if (name == "feature.email_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.feature_email_disabled;
                                }
                                else if (name == "appbar.folder.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_folder;
                                }
                                else if (name == "appbar.folder_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_folder_disabled;
                                }

                                // A matched icon forces the entry into the action bar; an
                                // unmatched name keeps the text with the default placement.
                                if (menuImageId > -1)
                                {
                                    AppMenu.Add(0, i, 0, item.Text).SetEnabled(item.IsEnabled).SetIcon(menuImageId).SetShowAsAction(ShowAsAction.Always);
                                }
                                else
                                {
                                    AppMenu.Add(0, i, 0, item.Text).SetEnabled(item.IsEnabled).SetShowAsAction(sac);
                                }

                            }
                            catch (Exception ex)
                            {
                                AppMenu.Add(0, i, 0, item.Text).SetEnabled(item.IsEnabled).SetShowAsAction(sac);
                            }
                            finally
                            {
                                d?.Dispose();
                            }
                        }
                        else
                        {

                            AppMenu.Add(0, i, 0, item.Text).SetEnabled(item.IsEnabled).SetShowAsAction(sac);
                        }

                        // The id increments for every button, including text-only ones, so a
                        // button's id always equals its index in vm.Buttons.
                        i++;
                    }
                }
                // Items start directly after the last button id.
                ItemsStart = i;
                if (vm.Items != null)
                {
                    MenuItemsActual = vm.Items;
                    // Items are added flat here; any SubItems are not placed in the menu.
                    foreach (var item in vm.Items)
                    {
                        AppMenu.Add(1, i, 0, item.Text).SetEnabled(item.IsEnabled).SetShowAsAction(sac);
                        i++;
                    }
                }
            }
        }

        // Menu builder for general frame screens. It works like the flat builder, with the same
        // button icon lookup plus a few extra icon names, but adds items through
        // AddMenuRecursively so nested items become submenus. It also sets the screen's own title
        // when the screen has one.
        public void SetApplicationBar_FrameViewModelBase(FrameViewModelBase vm)
        {
            ActionBar.SetSubtitle(Resource.String.menu);

            MenuButtonsActual = new BindableCollection<ApplicationBarIconButton>();
            if (AppMenu != null)
            {
                AppMenu.Clear();
            }

            if (vm != null && AppMenu != null)
            {
                int i = 0;
                if (vm.Buttons != null)
                {
                    MenuButtonsActual = vm.Buttons;


                    foreach (var item in vm.Buttons)
                    {
                        if (item.IconUri != null && item.IconUri.OriginalString.Trim() != "" && !item.ShowAsText)
                        {
                            Drawable d = null;
                            try
                            {
                                string iconUri = item.IconUri.OriginalString;

                                if (!item.IsEnabled)
                                {
                                    var nameStart = iconUri.LastIndexOf(".");
                                    if (nameStart > -1)
                                    {
                                        if (iconUri.IndexOf("_inact", StringComparison.OrdinalIgnoreCase) < 0)
                                        {
                                            var cutted = iconUri.Substring(0, nameStart);
                                            var cutted2 = iconUri.Substring(nameStart);
                                            iconUri = cutted + "_disabled" + cutted2;
                                        }
                                    }
                                }

                                int menuImageId = -1;
                                var name = Path.GetFileName(iconUri).ToLower().Replace("_inact", "_disabled");
                                // Same icon-name mapping as the flat builder, extended with the
                                // download-list, draw and QR-scan icons.
                                if (name == "addSnag.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.AddSnag;
                                }
                                else if (name == "addSnag_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.AddSnag_Disabled;
                                }
                                else if (name == "next.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.next;
                                }
                                else if (name == "next_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.next_disabled;
                                }
                                else if (name == "appbar.delete.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_delete;
                                }
                                else if (name == "appbar.delete_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_delete_disabled;
                                }
                                else if (name == "appbar.target.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_target;
                                }
                                else if (name == "appbar.map.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_map;
                                }
                                else if (name == "appbar.presets.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_presets;
                                }
                                else if (name == "appbar.map_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_map_disabled;
                                }
                                else if (name == "appbar.map_dis.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_map_dis;
                                }
                                else if (name == "appbar.target_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_target_disabled;
                                }
                                else if (name == "back.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.back;
                                }
                                else if (name == "back_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.back_disabled;
                                }
                                else if (name == "cancel.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.cancel;
                                }
                                else if (name == "cancel_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.cancel_disabled;
                                }
                                else if (name == "check.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.check;
                                }
                                else if (name == "check_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.check_disabled;
                                }
                                else if (name == "download.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.download;
                                }
                                else if (name == "downloadFromServer.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.ic_action_download_list;
                                }
                                else if (name == "helpIfc.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.helpIfc;
                                }
                                else if (name == "download_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.download_disabled;
                                }
                                else if (name == "feature.camera.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.feature_camera;
                                }
                                else if (name == "feature.camera_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.feature_camera_disabled;
                                }
                                else if (name == "appbar.camera.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.feature_camera;
                                }
                                else if (name == "appbar.camera_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.feature_camera_disabled;
                                }
                                else if (name == "feature.email.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.feature_email;
                                }
                                else if (name == "feature.email_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.feature_email_disabled;
                                }
                                else if (name == "appbar.folder.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_folder;
                                }
                                else if (name == "appbar.folder_disabled.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.Appbar_folder_disabled;
                                }
                                else if (name == "ic_action_draw.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.ic_action_draw;
                                }
                                else if (name == "ic_action_qrscan.png".ToLower())
                                {
                                    menuImageId = Resource.Drawable.ic_action_qrscan;
                                }

                                if (menuImageId > -1)
                                {
                                    AppMenu.Add(0, i, 0, item.Text).SetEnabled(item.IsEnabled).SetIcon(menuImageId).SetShowAsAction(ShowAsAction.Always);
                                }
                                else
                                {

                                    AppMenu.Add(0, i, 0, item.Text).SetEnabled(item.IsEnabled).SetShowAsAction(sac);
                                }

                            }
                            catch (Exception ex)
                            {
                                AppMenu.Add(0, i, 0, item.Text).SetEnabled(item.IsEnabled).SetShowAsAction(sac);
                            }
                            finally
                            {
                                d?.Dispose();
                            }

                        }
                        else
                        {

                            AppMenu.Add(0, i, 0, item.Text).SetEnabled(item.IsEnabled).SetShowAsAction(sac);
                        }
                        // Each button takes one id, so ItemsStart below equals the number of
                        // buttons.
                        i++;
                    }
                }
                ItemsStart = i;
                if (vm.Items != null)
                {
                    MenuItemsActual = vm.Items;
                    // Nested items get depth-first ids starting at ItemsStart, matching the order
                    // findMenuItemRecursively walks.
                    AddMenuRecursively(AppMenu, MenuItemsActual, ref i);
                }

                // Without a title on the screen, whatever SetApplicationBar_Internal sets from the
                // tab tag stays in place.
                if (vm.Title != null)
                {
                    SetTitle(vm.Title);
                }
            }

        }

        // Maps a tapped menu id back to its source object and raises its click. Ids below
        // ItemsStart index MenuButtonsActual directly; the rest are turned into a depth-first
        // position in MenuItemsActual. Example: with two buttons, ItemsStart is 2 and id 4 becomes
        // position 2. Ids that come from the inflated static menu also go through this mapping.
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId < ItemsStart)
            {
                MenuButtonsActual[item.ItemId].raiseClick();
            }
            else
            {
                var searchedIndex = item.ItemId - ItemsStart;
                var foundIndex = 0;
                // The counter starts at 0 and is advanced by the search; only the returned item is
                // used.
                var foundItem = findMenuItemRecursively(MenuItemsActual, searchedIndex, ref foundIndex);
                foundItem.raiseClick();
            }

            return base.OnOptionsItemSelected(item);
        }

        // Depth-first search that counts one position per item, parents before their children, and
        // returns the item at position suchIndex or null. Example: for items A (children A1, A2)
        // and B, the positions are A=0, A1=1, A2=2, B=3. The shared ref counter keeps counting
        // across recursion levels.
        private ApplicationBarMenuItem findMenuItemRecursively(
            BindableCollection<ApplicationBarMenuItem> menuItemsActual, int suchIndex, ref int i)
        {

            ApplicationBarMenuItem foundItem = null;
            foreach (var item in menuItemsActual)
            {
                // The counter is still advanced on a hit, so the position stays consistent for the
                // caller.
                if (suchIndex == i)
                {
                    foundItem = item;
                    i = i + 1;
                    return foundItem;
                }

                i = i + 1;
                // Children are searched only after the parent's own position has been counted,
                // which matches how AddMenuRecursively assigns ids.
                if (item.SubItems.Count > 0)
                {
                    foundItem = findMenuItemRecursively((BindableCollection<ApplicationBarMenuItem>)item.SubItems, suchIndex, ref i);
                    if (foundItem != null)
                    {
                        return foundItem;
                    }
                }

            }
            return foundItem;
        }

        // Passes the resume event to both Essentials platform layers after the base activity has
        // resumed.
        protected override void OnResume()
        {
            base.OnResume();

            Xamarin2.Essentials.Platform.OnResume(null);
            global::Xamarin.Essentials.Platform.OnResume(null);


        }
        // Initializes both Essentials platform layers with this activity. It then makes the
        // platform report no hardware menu key, and reads login data from a deep-link intent. Both
        // later steps run only on API level 14 and above; each swallows its own exceptions, so a
        // failure in one does not stop the activity from starting.
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Xamarin2.Essentials.Platform.Init(this, bundle);
            global::Xamarin.Essentials.Platform.Init(this, bundle);

            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.IceCreamSandwich)
            {
                try
                {
                    // Sets the private static ViewConfiguration field sHasPermanentMenuKey to
                    // false through reflection, so the action bar offers its overflow menu even on
                    // devices with a hardware menu key. If the field does not exist on this
                    // platform version, the exception is ignored.
                    ViewConfiguration config = ViewConfiguration.Get(BaseContext);
                    Java.Lang.Reflect.Field menuKeyField = config.Class.GetDeclaredField("sHasPermanentMenuKey");
                    if (menuKeyField != null)
                    {
                        menuKeyField.Accessible = true;
                        menuKeyField.SetBoolean(config, false);
                    }
                }
                catch (Exception ex)
                {
                }

                try
                {
                    // Only the data URI's query part is used; the action is read but not checked,
                    // so any intent with data reaches this point.
                    var intent = this.Intent;

                    var action = intent.Action;

                    var uri = intent.Data;

                    if (uri != null)
                    {
                        var query = uri.Query;

                        // The decrypted result is held in LoginString. OnPrepareOptionsMenu then
                        // switches to the Setup tab after a delay, and SetApplicationBar_Internal
                        // passes it to the settings screen.
                        LoginString = MainPageViewModelBase.decryptProjectLoginString(query);

                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
        }

        // Converts pixels to density-independent pixels by dividing by the display density and
        // truncating. Example: 1080 px at density 2.625 gives 411.43, which becomes 411.
        private int ConvertPixelsToDp(float pixelValue)
        {
            var dp = (int)((pixelValue) / Resources.DisplayMetrics.Density);
            return dp;
        }

        void HandleKeyPress(object sender, View.KeyEventArgs e)
        {

        }

        // Reacts to main view-model notifications by name. "TabName" switches tabs.
        // "HomeItemsSetted" rebuilds the tabs and checks the SD card. "SDCardRemoved" warns and
        // falls back to internal storage. "UniversalProperty" with a files-tab name opens that tab
        // and re-activates its screen. Other property names are ignored.
        void HandlePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "TabName")
            {
                // The tab name must match a tab title exactly, because setTabT selects tabs by
                // tag.
                this.setTabT(ViewModel.TabName);
            }
            else if (e.PropertyName == "HomeItemsSetted")
            {
                this.SetTabItems();
                // The SD card check runs after the tabs are rebuilt, so the warning appears over
                // the new tab set.
                CheckSDCard();
            }
            else if (e.PropertyName == "SDCardRemoved")
            {
                // Warns that the SD card was removed, that data will now be saved to internal
                // storage, and that server data may be missing so a sync may be needed; the
                // storage setting is then switched to internal.
                this.ShowWarning("Die SD-Karte wurde unerwartet entfernt! Falls Sie mit der App weiter arbeiten werden - werden die Daten auf dem internen Speicher gespeichert. Es können die Daten vom Server fehlen und eine Synchronisierung kann notwendig sein.");
                ViewModel.SetSaveOnSDCard(false);
            }
            else if (e.PropertyName == "UniversalProperty")
            {

                // Accepts the German, English and French names of the files tab, ignoring case.
                if (ViewModel.UniversalProperty.Equals("Dateien", StringComparison.OrdinalIgnoreCase) || ViewModel.UniversalProperty.Equals("Files", StringComparison.OrdinalIgnoreCase) || ViewModel.UniversalProperty.Equals("Fichiers", StringComparison.OrdinalIgnoreCase))
                {
                    setTabT(ViewModel.UniversalProperty);

                    foreach (var item in ViewModel.HomeItems.Where(o => o.ShowInTabNavigation))
                    {
                        // The cast requires the files item's view model to be a FrameScreen.
                        if (item.Title.Equals("Dateien", StringComparison.OrdinalIgnoreCase) || item.Title.Equals("Files", StringComparison.OrdinalIgnoreCase) || item.Title.Equals("Fichiers", StringComparison.OrdinalIgnoreCase))
                        {
                            ((FrameScreen)item.ViewModel).ReActivate();
                        }
                    }
                }

            }
        }

        // If the settings still say to store data on the SD card but no card is available, the
        // user is warned and the setting is switched to internal storage, so the warning is shown
        // at most once per mismatch.
        private void CheckSDCard()
        {
            if (!ViewModel.SDCardAvailable() && ViewModel.getSaveOnSDCard())
            {
                this.ShowWarning("ACHTUNG! In den Einstellungen der App ist die Speicherung auf SD-Karte eingestellt. Die SD-Karte konnte aber nicht gefunden werden. Die Daten werden automatisch auf internem Speicher gespeichert. Die Einstellung wird entsprechend geändert. Es können die Daten vom Server fehlen und eine Synchronisierung kann notwendig sein.");
                ViewModel.SetSaveOnSDCard(false);
            }

        }

        private Task<MessageBoxResult> getWarningAsync(string msg, string title)
        {


            return Task.Run(async () =>
            {

                return await MessageBox.ShowAsync(msg, title, "OK", "", true);
            });
        }

        private Task getWarningAsync2(string msg)
        {


            return Task.Run(() =>
            {

                return MessageBox.Show(msg);
            });
        }

        private void ShowWarningAsync(string warning, string title)
        {
            MessageBox.ShowAsync(warning, title, "OK", "", true);
        }

        private void ShowWarning(string warning)
        {
            MessageBox.Show(warning);
        }

        // Back requests handled here always return to the Start tab instead of closing the
        // activity.
        public override void OnBackPressed()
        {

            setTabT("Start");

        }

        // Handles the hardware Back key. Outside the Start tab it first steps back inside the
        // tab's own navigation when that is possible, and otherwise switches to Start. On the
        // Start tab Back is consumed and does nothing. Returning true marks the key as handled;
        // every other key returns false without calling the base class.
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {

            if (keyCode == Keycode.Back)
            {
                if (ViewModel.TabName != "Start")
                {
                    // Finds the home item of the current tab by exact title. If none matches, or
                    // its navigation cannot go back, the Start tab is shown instead.
                    var active = ViewModel.HomeItems.FirstOrDefault(m => m.Title == ViewModel.TabName);
                    if (active != null && active.Navigation != null && active.Navigation.Active != null && active.Navigation.CanGoBack)
                    {
                        active.Navigation.DoBack();
                        // Re-setting the same active page after DoBack makes the navigation
                        // refresh for the page now on top.
                        active.Navigation.SetActive(active.Navigation.Active);
                    }
                    else
                    {
                        this.setTabT("Start");
                    }


                    return true;
                }
                else
                {

                    return true;
                }

            }
            else
            {
                return false;
            }
        }

        public override bool OnKeyUp(Keycode keyCode, KeyEvent e)
        {

            return false;
        }

        // Selects a tab by its tag, which is the home item title. Before the first SetTabItems the
        // static handle is null and the call does nothing.
        public void setTabT(string tg)
        {
            if (taBHost != null) taBHost.SetCurrentTabByTag(tg);
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
        }


        // The first time this runs, and whenever no menu has been stored yet, the given menu
        // becomes AppMenu and is cleared; the static menu resource is inflated only on the first
        // run. Later calls leave AppMenu as it is, so entries added by the SetApplicationBar paths
        // remain.
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (AppMenu == null || firstMenuInit)
            {
                AppMenu = menu;
                AppMenu.Clear();
            }

            if (firstMenuInit)
            {
                MenuInflater.Inflate(Resource.Menu.menu_app, AppMenu);
            }



            ActionBar.Show();
            return true;
        }

        // After the first run, the inflated sync entry is hidden every time the menu is prepared.
        // On the first run, if the menu holds fewer than two entries, the home screen's menu is
        // built into it, and firstMenuInit is then cleared. On every call, pending deep-link login
        // data schedules a delayed switch to the Setup tab.
        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            if (!firstMenuInit)
            {
                //Wenn OnCreate schon einmal gelaufen ist, dann ist sie im Menu!!
                var size = menu.Size();

                for (var i = 0; i < size; i++)
                {
                    var it = menu.GetItem(i);
                    if (it.ItemId == Resource.Id.menu_sync)
                    {
                        it.SetVisible(false);
                    }
                }
            }
            else
            {
                // Fewer than two entries means only the inflated default entry is present, so the
                // home screen's menu has not been added yet.
                if (menu.Size() < 2)
                {
                    //1 ist das AbsBdefaultMenuAction mit SynchronisierungsAction
                    if (ViewModel.HomeItems != null)
                    {
                        foreach (var item in ViewModel.HomeItems.Where(o => o.ShowInTabNavigation))
                        {
                            var screen = item.ViewModel;
                            if (screen is HomeViewModel)
                            {
                                SetStartMenu((HomeViewModel)screen);

                            }
                        }
                    }
                }



                // Cleared here, not in OnCreateOptionsMenu, so both the replace-and-inflate step
                // and this first-time build run exactly once.
                firstMenuInit = false;
            }



            if (!String.IsNullOrWhiteSpace(this.LoginString))
            {
                // After 1500 ms the tab switches to Start and then to Setup. Going through Start
                // first means Setup is newly selected even if it was already current, so the tab
                // change runs and SetApplicationBar_Internal can consume LoginString.
                new Handler().PostDelayed(() =>
                {
                    setTabT("Start");
                    setTabT("Setup");
                }, 1500);
            }


            return true;
        }

        // Hard reset: optionally returns to Start, then tears down the embedded activity of every
        // tab (keyed by tab title) before the view model re-initializes. The sync screen first
        // unsubscribes from connectivity changes, so its handler does not outlive its torn-down
        // tab.
        public async void ResetApp(bool gotoStart)
        {
            if (gotoStart)
            {
                setTabT("Start");
            }
            foreach (var item in ViewModel.HomeItems.Where(o => o.ShowInTabNavigation))
            {
                // The "Sync" item's view model must be a SyncViewModel for this cast.
                if (item.Title.Equals("Sync", StringComparison.OrdinalIgnoreCase))
                {
                    ((SyncViewModel)item.ViewModel).UnSubscribeConnectivityChanged();
                }

                this.LocalActivityManager.DestroyActivity(item.Title, true);
            }

            // ReInit runs after every tab activity has been destroyed; the view model can then
            // raise "HomeItemsSetted" so the tabs are built again.
            ViewModel.ReInit();
        }

        // Soft reset: the tabs stay in place, but each is flagged as Resetted. HandleTabChanged
        // calls ReActivate on a flagged screen the next time its tab is selected. The flags are
        // set before ReInitHPI is awaited, so a tab switch during the re-init already sees them.
        public async Task SoftResetApp()
        {
            foreach (var item in ViewModel.HomeItems.Where(o => o.ShowInTabNavigation))
            {
                item.Resetted = true;
            }

            await ViewModel.ReInitHPI();
        }

    }


}
