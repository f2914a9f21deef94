/*
 * Drives the settings home page: a searchable list of saved project logins, plus app bar buttons
 * and menu items that open the add, office, project list, QR scan, help and privacy screens.
 * Setting SearchText rebuilds Spaces through ListAccounts, and OnActivate, changes to
 * KnownServerLogins and ClearSearch all reset it to empty to show the full list. A QR scan hands
 * its text back through the SetRValue callback to SetAccessResult, which either stores office
 * credentials from a server response or opens the add-account form prefilled from a decrypted
 * login string. Navigation goes through gcn, while ComposedNavigation is passed on to child view
 * models and receives the application bar.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.ViewModels.Settings;


namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class SettingsHomeViewModel : FrameViewModelBase
    {
        #region Fields

        private IComposedNavigationService ComposedNavigation;
        private BindableCollection<SpaceListItemViewModel> _Spaces;
        private string _searchText = "";

        private SyncViewModel Sync;

        /// <summary>
        /// Kept so OnActivate can enable the project list button once office credentials exist.
        /// </summary>
        private ApplicationBarIconButton ShowProjectListButton;

        private HomePageInfo homePageInfo;
        #endregion
        #region Properties

        public BindableCollection<SpaceListItemViewModel> Spaces
        {
            get
            {
                return _Spaces;
            }
            set
            {
                _Spaces = value;
                NotifyOfPropertyChange(() => Spaces);
            }
        }

        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                _searchText = value;
                NotifyOfPropertyChange(() => SearchText);
                // Every assignment, even of an unchanged value, rebuilds the list, which is how
                // OnActivate and the collection handler refresh it.
                ListAccounts(_searchText);
            }
        }

        public void SpacesBindRenew()
        {
            // Reruns the activation steps directly, which resubscribes, clears the search and
            // resets the application bar, and then makes gcn the active fragment navigation again.
            OnActivate();
            ComposedNavigation.SetActiveFragmentNavigation(gcn);
        }

        public string SearchTitleText
        {
            get
            {
                return context.Tr("Search", "Suche", "Recherche");
            }
        }

        public string SettingsText
        {
            get
            {
                return context.Tr("Settings", "Einstellungen", "Paramètres");
            }
        }

        public string GeneralSettingsText
        {
            get
            {
                return context.Tr("General Settings", "Allgemeine Einstellungen", "Réglages généraux");
            }
        }

        public string ProjectRoomText
        {
            get
            {
                return context.Tr("Project rooms", "Projekträume", "Salles de projet");
            }
        }
        #endregion Properties

        #region Constructors

        public SettingsHomeViewModel(AppContext context, IComposedNavigationService composedNavigation, IFragmentNavigationService navigation, SyncViewModel sync, HomePageInfo hpi)
            : base(context, navigation)
        {
            ComposedNavigation = composedNavigation;
            homePageInfo = hpi;

            // CommandPages

            ApplicationBarIconButton addAccountButton = new ApplicationBarIconButton(new Uri("Content/Icons/add.png", UriKind.Relative));
            // Tr receives English, German and French variants; where the first is empty, only the
            // other two carry text.
            addAccountButton.Text = Context.Tr("New project...", "Neues Projekt...", "Nouveau projet...");
            addAccountButton.ShowAsText = true;
            addAccountButton.Click += addAccountButton_Click;

            ApplicationBarIconButton officeAccountButton = new ApplicationBarIconButton(new Uri("Content/Icons/appbar.city.png", UriKind.Relative));
            officeAccountButton.Text = Context.Tr("", "Bürozugang...", "Accès au bureau...");
            officeAccountButton.ShowAsText = true;
            officeAccountButton.Click += officeAccountButton_Click;

            ApplicationBarIconButton projectListButton = new ApplicationBarIconButton(new Uri("Content/Icons/appbar.list.png", UriKind.Relative));
            projectListButton.Text = Context.Tr("Project list...", "Projektliste...", "Liste des projets...");
            projectListButton.Click += projectListButton_Click;
            // Starts disabled; OnActivate sets it from ExistOfficeCredentials.
            projectListButton.IsEnabled = false;
            projectListButton.ShowAsText = true;
            this.ShowProjectListButton = projectListButton;

            ApplicationBarIconButton accessQr = new ApplicationBarIconButton(new Uri("Content/Icons/appbar.list.png", UriKind.Relative));
            accessQr.Text = Context.Tr("Access over QR code...", "Zugang über QR Code...", "Accès par code QR...");
            accessQr.Click += menuItemQRScan_Click;
            accessQr.IsEnabled = true;
            accessQr.ShowAsText = true;

            ApplicationBarMenuItem helpMenu = new ApplicationBarMenuItem(context.Tr("Help", "Hilfe", "Aide"));
            helpMenu.Click += help_Click;

            ApplicationBarMenuItem dsgvoMenu = new ApplicationBarMenuItem(Context.Tr("", "Datenschutzvereinbarung", "Accord de Confidentialité"));
            dsgvoMenu.Click += dsgvo_Click;

            // OnActivate passes gcn to ComposedNavigation.SetApplicationBar to show these buttons
            // and menu items.
            BindableCollection<ApplicationBarIconButton> buttons = new BindableCollection<ApplicationBarIconButton>() { addAccountButton, officeAccountButton, projectListButton, accessQr};
            this.ItemsInternal = new BindableCollection<ApplicationBarMenuItem>() { helpMenu, dsgvoMenu };
            this.Sync = sync;


            this.ButtonsInternal = buttons;

            Title = "Setup";
        }

        #endregion Constructors

        #region Handlers

        private async void menuItemQRScan_Click(object sender, EventArgs e)
        {
            var mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();

            // SetRValue posts the scanned text to the UI thread of the current top activity before
            // SetAccessResult runs, since the result shows dialogs and navigates.
            SetRValue = (s) =>
            {
                mvxTopActivity.Activity.RunOnUiThread(async () =>
                {
                    await SetAccessResult(s);
                });
            };

            // The callback is stored in a field as well as handed to the scanner page.
            this.gcn.Go(new QRCodeScanViewModel(Context, ComposedNavigation, gcn, null, "AccessCodeScan", SetRValue));

        }

        Action<string> SetRValue;

        /// <summary>
        /// Handles two code formats and sends every other outcome, including a null s or any thrown
        /// exception, to the error dialog at the end.
        /// </summary>
        private async Task SetAccessResult(string s)
        {
            bool err = false;
            try
            {

                // Texts containing the officeapp kex path, compared case-insensitively, are
                // resolved on the server into an office login, which is checked before it is
                // saved.
                if (s.Contains("/api/officeapp/kex/", StringComparison.InvariantCultureIgnoreCase))
                {
                    ZaltenexDataSource pdSource = new ZaltenexDataSource(Context.HttpFactory, Context.Network, Context.Serializer, Context.CurrentSpace, RetrievalMode.Remote, Context.USI, Context.State);
                    var sres = await pdSource.GetAccessResultAsync(s);

                    var checkRes = await context.CheckLoginAsync(sres.ToWorkSpaceLogin());

                    // The scanner page is closed before either result dialog appears.
                    this.gcn.GoBack(false);

                    if (checkRes.Success)
                    {
                        var x = sres.ToWorkSpaceLogin();
                        // A fresh login object is built, marked as current office settings and
                        // saved as office credentials; afterwards the project list is opened
                        // directly.
                        x.IsCurrentOfficeSettings = true;
                        await Context.State.SaveOfficeCredentials(x);

                        await System.Windows.MessageBox.ShowAsync("Anmeldung mit gescannten Zugangsdaten wurde erfolgreich durchgeführt.\nJetzt wird die Liste von Projekträumen angezeigt.", "Zugangsdaten über QR Code", "OK", "", true);
                        projectListButton_Click(this, new EventArgs());
                    }
                    else
                    {
                        await System.Windows.MessageBox.ShowAsync("Anmeldung mit gescannten Zugangsdaten ist nicht möglich. Zugangsdaten wurden nicht gespeichert.\n" + checkRes.ErrorMessage, "Zugangsdaten über QR Code", "OK", "", true);
                    }

                }
                else
                if (s.Contains("data", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Other texts containing "data" are treated as an encrypted project login; a
                    // blank decryption result counts as an error, while a non-blank one closes the
                    // scanner and opens the add-account form prefilled with it.
                    var ls = MainPageViewModelBase.decryptProjectLoginString(s);

                    if (!string.IsNullOrWhiteSpace(ls))
                    {
                        this.gcn.GoBack(true);
                        addAccountWithLoginData(ls);
                    }
                    else
                        err = true;
                }
                else
                    err = true;
            }
            catch (Exception)
            {
                err = true;
            }

            // On an error the scanner page is closed and a generic message is shown.
            if (err)
            {
                this.gcn.GoBack();
                await System.Windows.MessageBox.ShowAsync("Es wurden keine gültige Zugangsdaten erkannt.", "Zugangsdaten über QR Code", "OK", "", true);
            }
        }

        public delegate void OnGoToMain(String TabName);

        public static event OnGoToMain GoToMain;

        private void help_Click(object sender, EventArgs e)
        {
            Help();
        }

        public void projectListButton_Click(object sender, EventArgs e)
        {
            // Also reached after a successful QR office login and from ProjectListButtonCommand,
            // with a null sender.
            gcn.Go(new SettingsSpaceListViewModel(Context, ComposedNavigation, gcn));
        }

        private void addAccountButton_Click(object sender, EventArgs e)
        {
            // An empty login string leaves the form with at most the Host prefilled from saved
            // office credentials.
            gcn.Go(new SettingsAddAccountViewModel(Context, gcn, ComposedNavigation, ""));
            
        }

        public void addAccountWithLoginData(string loginString)
        {
            gcn.Go(new SettingsAddAccountViewModel(Context, gcn, ComposedNavigation, loginString));
        }

        private async void dsgvo_Click(object sender, EventArgs e)
        {

            await DoShowDSGVODialog();

        }

        public async Task DoShowDSGVODialog()
        {

            IDialogService dserv = Mvx
                .Resolve<IDialogService>();

            // The spinner is shown before the HTML is fetched and closed only after
            // ShowDSGVODialog returns.
            var pd = dserv.ShowWaitSpinner("Wird geladen...", "Datenschutzvereinbarung");
            String html = await dserv.GetDSGVOHTML(Context);

            dserv.ShowDSGVODialog(html, null, null, true);

            dserv.CloseWaitSpinner(pd);

        }

        #endregion Handlers

        #region FunctionMethods

        /// <summary>
        /// Subscribes on every activation after removing any earlier subscription, so only one
        /// handler resets the search.
        /// </summary>
        protected override void OnActivate()
        {
            Context.State.KnownServerLogins.CollectionChanged -= KnownServerLogins_CollectionChanged;
            Context.State.KnownServerLogins.CollectionChanged += KnownServerLogins_CollectionChanged;

            // Resetting the search also rebuilds Spaces, so every activation shows the full,
            // freshly sorted list.
            this.SearchText = "";

            this.ShowProjectListButton.IsEnabled = Context.State.ExistOfficeCredentials();

            ComposedNavigation.SetApplicationBar(gcn);

            base.OnActivate();
        }

        private void ListAccounts(string searchTerm)
        {

            var sa = new SpaceAdministration(Context);
            // All items share one SpaceAdministration instance; the query stays lazy until the
            // BindableCollection below enumerates it.
            var knownServerLogins = Context.State.GetActualServerSettings().Select(v => new SpaceListItemViewModel(Context, ComposedNavigation, gcn, sa, v, null));

            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                // Matches case-insensitively on title, user name or workspace name; a blank or
                // whitespace term skips the filter.
                knownServerLogins = knownServerLogins.Where(v => v.Title.Contains(searchTerm, StringComparison.InvariantCultureIgnoreCase) || v.UserName.Contains(searchTerm, StringComparison.InvariantCultureIgnoreCase) || v.WsName.Contains(searchTerm, StringComparison.InvariantCultureIgnoreCase));
            }

            // Most recently activated spaces come first and never-activated ones, whose null date
            // counts as the minimum date, come last, with ties ordered by title; for example, C
            // activated today, A yesterday and B never give C, A, B.
            knownServerLogins = knownServerLogins
                .OrderByDescending(s => s.Settings.LastActivateDate ?? DateTime.MinValue.Date)
                .ThenBy(p => p.Title);

            BindableCollection<SpaceListItemViewModel> sli = new BindableCollection<SpaceListItemViewModel>(knownServerLogins);

            // The whole collection is replaced rather than edited, so the setter's notification
            // rebinds the list.
            Spaces = sli;
        }


        private void sync_SyncExecuted(object arg1, EventArgs arg2)
        {
            SearchText = "";
        }

        private void KnownServerLogins_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any change to the saved logins clears the search, which lists all spaces again.
            SearchText = "";
        }

        private void officeAccountButton_Click(object sender, EventArgs e)
        {
            gcn.Go(new SettingsOfficeAccountViewModel(Context, gcn));

        }

        public void OpenGeneralSettings()
        {
            // Each call creates a new SpaceAdministration for the general settings page and passes
            // on homePageInfo.
            gcn.Go(new SettingsGeneralViewModel(Context, ComposedNavigation, gcn, new SpaceAdministration(Context),homePageInfo));
        }

        
        public void JumpToClosestSpace()
        {
        }

        public void Help()
        {
            // Shows a blocking message box with localized help; the first Tr variant is empty, so
            // only the German and French texts carry content.
            System.Windows.MessageBox.Show(
                Context.Tr(""
                , "Die Aktivierung eines Projektraums erfolgt über den Knopf auf der sich öffnenden Seite. " +
                "Über die untere Leiste können Sie einen Projektraum hinzufügen. " +
                "Falls Ihr Büro mehrere Projekträume verwaltet, können Sie einen Bürozugang hinzufügen. Das ermöglicht die Anzeige einer Liste der verfügbaren Projekträume und eine bequeme Einrichtung durch einfaches Hinzufügen."
                ,
                "Un projet est activé à l'aide du bouton sur la page qui s'ouvre." +
                "Vous pouvez ajouter un projet à l'aide de la barre inférieure. " +
                "Si votre bureau gère plusieurs projets, vous pouvez ajouter un accès bureau. Cela permet d'afficher une liste des salles de projet disponibles et une configuration pratique en les ajoutant simplement.")
            );
        }

        #endregion Functionmethods

        #region Commands
                
        public ICommand OpenGeneralSettingsCommand
        {
            get
            {
                return new MvxCommand(OpenGeneralSettings);
            }
        }

        public ICommand ProjectListButtonCommand
        {
            get
            {
                return new MvxCommand(SpaceClick);
            }
        }

        private void SpaceClick()
        {
            // Lets the bound command reuse the button handler, which ignores its sender and event
            // arguments.
            projectListButton_Click(null, new EventArgs());
        }

        public ICommand ClearSearchCommand
        {
            get
            {
                return new MvxCommand(ClearSearch);
            }
        }

        private void ClearSearch()
        {
            // Goes through the setter, so clearing also reloads the unfiltered list.
            this.SearchText = "";
        }
        #endregion Commands
    }
}
