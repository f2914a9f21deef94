/*
 * Backs the screen for editing one saved project access held in a ServerSettings object. Both
 * constructors copy the settings into bindable fields, set row and button visibility from the
 * office flags, and build the app bar. Save builds credentials from the entered fields through
 * GetCurrentlyEnteredCredentials, checks the login, and only on success writes the values back
 * into Settings and stores them. Reset, preview check and remove first ask for confirmation, then
 * show a wait spinner and run the spaceAdministration call through Task.Run, closing the spinner
 * in finally. Activate makes Settings the current settings, sets Context.CurrentSpace and resets
 * the composed navigation.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cirrious.MvvmCross;
using Torbeno.Mobile.Core;
using Android.App;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
/// <summary>
/// Edits the access passed in as settings; every operation below works on that one instance.
/// </summary>
public class SettingsSpaceEditViewModel : AccountViewModelBase
    {
        private readonly ISpaceAdministration spaceAdministration;
        /// <summary>
        /// The instance being edited, and the one that reset, preview check, delete and Activate
        /// pass on. Save changes it in place, and only after a successful login check.
        /// </summary>
        private ServerSettings Settings;
        /// <summary>
        /// These four visibilities are set once in the constructors from the office flags of
        /// Settings and are not changed anywhere else in this class.
        /// </summary>
        private Visibility _HostVisibility;
        private Visibility _ActivateVisibility;
        private Visibility _ProjectNameVisibility;
        private Visibility _SaveButtonVisibility;
        private string _Host;
        private string _UserName;
        private string _ProjectName;
        private string _Password;
        private IComposedNavigationService ComposedNavigation;

        /// <summary>
        /// GetCurrentlyEnteredCredentials writes the trimmed value back through this setter, so the
        /// bound field shows the trimmed host after a save.
        /// </summary>
        public string Host
        {
            get { return _Host; }
            set {
                _Host = value;
                NotifyOfPropertyChange(() => Host);
            }
        }

        public string UserName
        {
            get { return _UserName; }
            set
            {
                _UserName = value;
                NotifyOfPropertyChange(() => UserName);
            }
        }

        public string ProjectName
        {
            get { return _ProjectName; }
            set
            {
                _ProjectName = value;
                NotifyOfPropertyChange(() => ProjectName);
            }
        }

        public string Password
        {
            get { return _Password; }
            set
            {
                _Password = value;
                NotifyOfPropertyChange(() => Password);
            }
        }

        public Visibility HostVisibility
        {
            get { return _HostVisibility; }
            set
            {
                _HostVisibility = value;
                NotifyOfPropertyChange(() => HostVisibility);
            }
        }

        public Visibility ActivateVisibility
        {
            get { return _ActivateVisibility; }
            set
            {
                _ActivateVisibility = value;
                NotifyOfPropertyChange(() => ActivateVisibility);
            }
        }

        public Visibility ProjectNameVisibility
        {
            get { return _ProjectNameVisibility; }
            set
            {
                _ProjectNameVisibility = value;
                NotifyOfPropertyChange(() => ProjectNameVisibility);
            }
        }

        public Visibility SaveButtonVisibility
        {
            get { return _SaveButtonVisibility; }
            set
            {
                _SaveButtonVisibility = value;
                NotifyOfPropertyChange(() => SaveButtonVisibility);
            }
        }

        /// <summary>
        /// Reads Settings, so the constructors must assign Settings before the first call. The save
        /// button is visible only when this is true.
        /// </summary>
        public bool IsExternalAccount
        {
            get { return !Settings.AreOfficeAccountBacked; }
        }

        /// <summary>
        /// Declared with new, so it hides the base member only when accessed through this type.
        /// </summary>
        public new string ServerTitle
        {
            get { return context.Tr("", "Server", "Serveur"); }
        }

        public string ProjectTitle
        {
            get { return context.Tr("", "Projekt", "Projet"); }
        }

        public string UserTitle
        {
            get { return context.Tr("", "User", "Utilisateur"); }
        }

        public string PasswordTitle
        {
            get { return context.Tr("", "Password", "Mot de passe"); }
        }

        public string CheckTitle
        {
            get { return context.Tr("", "Überprüfen", "Vérifier"); }
        }

        public string SaveTitle
        {
            get { return context.Tr("", "Speichern", "Sauver"); }
        }

        public string SetActiveTitle
        {
            get { return context.Tr("", "Als aktiv setzen", "Définir comme actif"); }
        }

        /// <summary>
        /// Builds the screen for an existing access and adds a remove button plus reset and
        /// preview-check menu items.
        /// </summary>
        public SettingsSpaceEditViewModel(AppContext context, IComposedNavigationService composedNavigation, ServerSettings settings, IFragmentNavigationService fragmentNavigation, ISpaceAdministration spaceAdministration)
            : base(context, fragmentNavigation)
        {
            this.spaceAdministration = spaceAdministration;
            this.ComposedNavigation = composedNavigation;
            Settings = settings;
            // When the settings are direct office credentials, the activate button and the project
            // name row are collapsed and ProjectName stays unset. Otherwise both are visible and
            // ProjectName is copied.
            var office = settings.AreDirectOfficeCredentials;
            Func<Visibility> visibilityFunc = () => office ? Visibility.Collapsed : Visibility.Visible;
            SaveButtonVisibility = IsExternalAccount ? Visibility.Visible : Visibility.Collapsed;
            ActivateVisibility = visibilityFunc();
            ProjectNameVisibility = visibilityFunc();
            if (!office)
            {
                ProjectName = settings.ProjectName;
            }
            UserName = settings.UserName;
            Host = settings.Host;
            Password = settings.Password;
            var external = IsExternalAccount;
            // The button's click handler is deleteButton_Click, so this button starts the remove
            // flow.
            var button0 = new ApplicationBarIconButton(new Uri("Content/Icons/save.png", UriKind.Relative))
            { Text = context.Catalog.GetString("Entfernen..."), ShowAsText = true };
            button0.Click += deleteButton_Click;
            this.ButtonsInternal = new BindableCollection<ApplicationBarIconButton> { button0 };


            var item0 = new ApplicationBarMenuItem("Zurücksetzen...");
            item0.Click += menuItemReset_Click;
            var item1 = new ApplicationBarMenuItem("Dateien löschen...");
            item1.Click += menuItemDeleteFiles_Click;
            var item3 = new ApplicationBarMenuItem("Vorschaubilder prüfen...");
            item3.Click += menuItemCheckPreviewPics_Click;
            // The menu collection holds only the reset and preview-check items.
            this.ItemsInternal = new BindableCollection<ApplicationBarMenuItem>
        {
            item0,
            item3
        };
	        Title = "Projektzugang";
        }

        /// <summary>
        /// Same setup as the first constructor, but the menu holds only the reset item, and an
        /// initial message can be shown.
        /// </summary>
        public SettingsSpaceEditViewModel(AppContext context, IComposedNavigationService composedNavigation, ServerSettings settings, IFragmentNavigationService fragmentNavigation, string message, ISpaceAdministration spaceAdministration)
            : base(context, fragmentNavigation)
        {
            this.ComposedNavigation = composedNavigation;
            this.spaceAdministration = spaceAdministration;
            Settings = settings;
            var office = settings.AreDirectOfficeCredentials;
            Func<Visibility> visibilityFunc = () => office ? Visibility.Collapsed : Visibility.Visible;
            SaveButtonVisibility = IsExternalAccount ? Visibility.Visible : Visibility.Collapsed;
            ActivateVisibility = visibilityFunc();
            ProjectNameVisibility = visibilityFunc();
            if (!office)
            {
                ProjectName = settings.ProjectName;
            }
            UserName = settings.UserName;
            Host = settings.Host;
            Password = settings.Password;
            var external = IsExternalAccount;
            var button0 = new ApplicationBarIconButton(new Uri("Content/Icons/save.png", UriKind.Relative))
            { Text = context.Catalog.GetString("Entfernen..."), ShowAsText = true };
            button0.Click += deleteButton_Click;
            this.ButtonsInternal = new BindableCollection<ApplicationBarIconButton> { button0 };


            var item0 = new ApplicationBarMenuItem("Zurücksetzen...");
            item0.Click += menuItemReset_Click;
            this.ItemsInternal = new BindableCollection<ApplicationBarMenuItem>
        {
            item0,
        };
            Title = "Projektzugang";
            // A null, empty or whitespace-only message is ignored, so Message keeps its default.
            // For example, "  " leaves it unchanged.
            if (message != null && message.Trim() != "")
            {
                this.Message = message;
            }
        }

        /// <summary>
        /// Async void event handler: after OK it resets the space behind the spinner. Activate runs
        /// only when the reset completes without an exception.
        /// </summary>
        private async void menuItemReset_Click(object sender, EventArgs e)
        {
            var text = "Durch Zurücksetzen werden unsynchronisierte Änderungen und alle anderen lokale Daten des Projektraums gelöscht. \r\nStellen Sie sicher, dass die Synchronisierung zumindest den Schritt 'Sicherung' erfolgreich durchlaufen hat.\r\nZurücksetzen kann nicht rückgängig gemacht werden.\r\nZurücksetzen mit OK bestätigen.";
            var IDS = Cirrious.CrossCore.Mvx.Resolve<IDialogService>();
            if (await MessageBox.ShowAsync(text, "Bestätigen", "OK", "Cancel", true) == MessageBoxResult.OK)
            {
                var pd = IDS.ShowWaitSpinner("Der Projektraum wird zurückgesetzt.", "");
                try
                {
                    await DoResetAsync();
                }
                catch (Exception ex)
                {
                    // Logs under the tag "DoResetAsync" and shows the error. The return skips
                    // Activate, but finally still closes the spinner first.
                    Context.DataSource.writeErrorLog(ex.Message + Environment.NewLine + ex.StackTrace, "DoResetAsync");
                    await MessageBox.ShowAsync($"Fehler: " + ex.Message, $"Zurücksetzen abgebrochen.", "OK", "", true);
                    return;
                }
                finally
                {
                    IDS.CloseWaitSpinner(pd);
                }
                // Reached only after a successful reset, and after finally has closed the spinner.
                await Activate();
            }
        }

        /// <summary>
        /// Runs DeleteAllFilesAsync only when the user confirms with OK.
        /// </summary>
        private async void menuItemDeleteFiles_Click(object sender, EventArgs e)
        {
            if (await MessageBox.ShowAsync("Es werden alle lokalen Daten im Modul ''Dateien'' des Projektraums gelöscht. \r\nDanach können diese erneut vom Server heruntergeladen werden.", "Bestätigen", "OK", "Cancel", true) == MessageBoxResult.OK)
            {
                await DeleteAllFilesAsync();
            }
        }

        /// <summary>
        /// Async void handler: after OK it runs the preview check behind the spinner.
        /// </summary>
        private async void menuItemCheckPreviewPics_Click(object sender, EventArgs e)
        {
            var text = "Es werden jetzt die Vorschaublider überprüft. \r\nFehlende Vorschaubilder werden erstellt. Dieser Vorgang kann, je nach Größe des Projektraums, von einigen Sekunden bis zu einigen Minuten in Anspruch nehmen.";
            var IDS = Cirrious.CrossCore.Mvx.Resolve<IDialogService>();
            if (await MessageBox.ShowAsync(text, "Bestätigen", "OK", "Cancel", true) == MessageBoxResult.OK)
            {
                var pd = IDS.ShowWaitSpinner("Vorschaubilder werden überprüft", "");
                try
                {
                    await DoCheckPreviewPicsAsync();
                    // This message is awaited inside try, so the spinner stays open until the user
                    // dismisses it. Then finally closes the spinner.
                    await MessageBox.ShowAsync($"Überprüfung von Vorschaubilder beendet.", $"", "OK", "", true);
                }
                catch (Exception ex)
                {
                    Context.DataSource.writeErrorLog(ex.Message + Environment.NewLine + ex.StackTrace, "DoCheckPreviewPicsAsync");
                    await MessageBox.ShowAsync($"Fehler: " + ex.Message, $"Überprüfung von Vorschaubilder abgebrochen.", "OK", "", true);
                }
                finally
                {
                    IDS.CloseWaitSpinner(pd);
                }
            }
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            Save();
        }

        /// <summary>
        /// The order matters: the settings are made current in state before the space is looked up
        /// from them. After that, the composed navigation is reset.
        /// </summary>
        public async System.Threading.Tasks.Task Activate()
        {
            AppState state = Context.State;
            var cred = this.Settings;
            await state.SetCurrentSettings(cred);

            Context.CurrentSpace = spaceAdministration.GetSpace(cred);

            this.ComposedNavigation.Reset(true);
        }

        private async System.Threading.Tasks.Task DeleteAllFilesAsync()
        {

        }

        /// <summary>
        /// Async void, called from SaveCommand. Credentials that are not direct office credentials
        /// are checked with context.CheckLoginAsync. On success, Host, ProjectName, UserName and
        /// Password are copied into Settings and stored. On failure nothing is stored, and the
        /// failure text is shown.
        /// </summary>
        public async void Save()
        {
            AppState state = Context.State;
            var input = GetCurrentlyEnteredCredentials();
            if (!input.AreDirectOfficeCredentials)
            {
                var chRes = await context.CheckLoginAsync(input);

                if (chRes.Success)
                {
                    Settings.Host = input.Host;
                    Settings.ProjectName = input.ProjectName;
                    Settings.UserName = input.UserName;
                    Settings.Password = input.Password;

                    // Clears any earlier error before storing, so a successful save never shows
                    // the old error text.
                    CheckErrorText = "";
                    await state.SaveCredentials(Settings);
                    Message = "Zugangsdaten wurden gespeichert.";
                }
                else
                {
                    // Message is cleared first, so it shows the server-found note only when the
                    // check says the server was reached. CheckErrorText carries the error, for
                    // example "Nicht gespeichert: " followed by the returned message.
                    Message = "";
                    if (chRes.ServerIsAccessible)
                    {
                        Message = "Der Server wurde gefunden.";
                    }

                    CheckErrorText = "Nicht gespeichert: " + chRes.ErrorMessage;
                }
            }
            else
            {
                // Entered credentials that count as direct office credentials are never checked or
                // stored here. Only the error text is set.
                Message = "";
                CheckErrorText = "Projektname ''Office'' ist hier nicht erlaubt! Falls Sie einen Bürozugang einrichten wollen, gehen Sie bitte zurück und wählen Sie im Menu den Punkt ''Bürozugang'' aus.";
            }
        }

        /// <summary>
        /// Returns true only when the user confirms, GetDeletionErrorMessageOrNull returns null,
        /// and the deletion finishes. An exception from the deletion still closes the spinner in
        /// finally, then reaches the caller, deleteButton_Click.
        /// </summary>
        public async Task<bool> DeleteAsync()
        {
            var IDS = Cirrious.CrossCore.Mvx.Resolve<IDialogService>();
            if (await MessageBox.ShowAsync("Unsynchronisierte Änderungen, sowie heruntergeladene Dateien \r\nund Vorschaubilder, werden gelöscht. Bitte bestätigen Sie das Löschen mit OK", "Entfernen", "OK", "Abbrechen", true) == MessageBoxResult.OK)
            {
                // A non-null message blocks deletion. It is shown, and false is returned without
                // starting the spinner.
                var errorMessage = spaceAdministration.GetDeletionErrorMessageOrNull(this.Settings);
                if (errorMessage != null)
                {
                    await MessageBox.ShowAsync(errorMessage, "Entfernen", "OK", "", true);
                    return false;
                }
                else
                {
                    var pd = IDS.ShowWaitSpinner("Der Projektraum wird gelöscht.", "");
                    try
                    {
                        await DoDeleteAsync(Settings);
                    }
                    finally
                    {
                        IDS.CloseWaitSpinner(pd);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Task.Run with an async lambda returns a task for the whole inner operation, so awaiting
        /// it waits for the deletion itself and passes its exceptions on.
        /// </summary>
        private System.Threading.Tasks.Task DoDeleteAsync(ServerSettings settings)
        {
            return Task.Run(() => Delete(settings));
        }

        private async System.Threading.Tasks.Task Delete(ServerSettings settings)
        {
            await this.spaceAdministration.DeleteAsync(Settings);
        }

        /// <summary>
        /// Runs the reset off the calling thread. The awaiting handler still sees its completion
        /// and its exceptions.
        /// </summary>
        private System.Threading.Tasks.Task DoResetAsync()
        {
            return Task.Run(() => ResetAsync());
        }

        private async System.Threading.Tasks.Task ResetAsync()
        {
            await this.spaceAdministration.ResetAsync(this.Settings);
        }

        /// <summary>
        /// Runs the preview check off the calling thread through Task.Run, in the same way as the
        /// reset.
        /// </summary>
        private System.Threading.Tasks.Task DoCheckPreviewPicsAsync()
        {
            return Task.Run(() => CheckPreviewPicsAsync());
        }

        private async System.Threading.Tasks.Task CheckPreviewPicsAsync()
        {
            // Passes Context along with Settings to the check.
            await this.spaceAdministration.CheckPreviewPicsAsync(this.Settings, Context);
        }

        /// <summary>
        /// Goes back through gcn only when DeleteAsync returns true. Exceptions are logged under
        /// the tag "DoDeleteAsync" and shown, and the screen stays open.
        /// </summary>
        private async void deleteButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (await DeleteAsync())
                {
                    this.gcn.GoBack();
                }
            }
            catch (Exception ex)
            {
                Context.DataSource.writeErrorLog(ex.Message + Environment.NewLine + ex.StackTrace, "DoDeleteAsync");
                await MessageBox.ShowAsync($"Fehler: " + ex.Message, $"Entfernen abgebrochen.", "OK", "", true);
            }
        }

        /// <summary>
        /// Each read creates a new MvxCommand that wraps ActivateAndroid.
        /// </summary>
        public ICommand ActivateCommand
        {
            get
            {
                return new Cirrious.MvvmCross.ViewModels.MvxCommand(ActivateAndroid);
            }
        }

        /// <summary>
        /// MvxCommand takes a parameterless action, so this async void wrapper starts Activate.
        /// </summary>
        private async void ActivateAndroid()
        {
            await Activate();
        }

        public ICommand CheckCommand
        {
            get
            {
                return new Cirrious.MvvmCross.ViewModels.MvxCommand(Check);
            }
        }

        public ICommand SaveCommand
        {
            get
            {
                return new Cirrious.MvvmCross.ViewModels.MvxCommand(Save);
            }
        }

        /// <summary>
        /// Returns the stored office credentials object itself when all of these hold: the edited
        /// access is direct office or office-account backed, the office credentials have a
        /// non-blank AccessKey, the entered password is blank, and the entered host and user name
        /// match exactly. Otherwise it returns a new ServerSettings.
        /// </summary>
        protected override ServerSettings GetCurrentlyEnteredCredentials()
        {
            if (Host != null)
            {
                // Trimming here also updates the bound Host. For example, " srv " becomes "srv"
                // before it is compared or copied.
                Host = Host.Trim();
            }
            var asAccountBacked = this.Settings.AreDirectOfficeCredentials || this.Settings.AreOfficeAccountBacked;
            var officeCredentials = context.State.GetOfficeCredentials();
            if (this.Settings.AreOfficeAccountBacked) // in that case i had to load current office credentials - if the main account was different, you can be sure it will be loaded now
            {
                if (this.Settings.OfficeSettingsId.HasValue)
                {
                    // The office credentials currently in state are replaced only when they are
                    // missing or carry a different Id than OfficeSettingsId.
                    if (officeCredentials == null || officeCredentials.Id != this.Settings.OfficeSettingsId.Value)
                    {
                        officeCredentials = State.GetCredentials(this.Settings.OfficeSettingsId.Value);
                    }
                }
            }
            // A blank password together with an AccessKey means the office credentials are reused,
            // but only when they belong to the same host and user.
            if (asAccountBacked && officeCredentials != null && !string.IsNullOrWhiteSpace(officeCredentials.AccessKey) && string.IsNullOrWhiteSpace(this.Password))
            {
                if (officeCredentials.Host == this.Host && officeCredentials.UserName == this.UserName)
                {
                    return officeCredentials;
                }
            }

            // Null Host, UserName and Password become "", while ProjectName may stay null, for
            // example when it was never set for office credentials. OfficeSettingsId is carried
            // over from the edited settings.
            return new ServerSettings
            {
                Host = Host ?? "",
                UserName = UserName ?? "",
                Password = Password ?? "",
                ProjectName = ProjectName,
                OfficeSettingsId = this.Settings.OfficeSettingsId
            };
        }
    }
}
