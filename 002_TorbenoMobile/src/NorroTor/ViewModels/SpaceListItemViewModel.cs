/*
 * One row in the list of server settings. It formats the project, user, workspace and host for
 * display, and marks itself checked when its Id equals the stored current settings Id. Edit and
 * Delete both go through a freshly built SettingsSpaceEditViewModel. The office actions ask for
 * confirmation, change a flag on Settings, save through Context.State and then call the Refresh
 * callback supplied by the owner.
 */
using System;
using Torbeno.Mobile.NorroTor.ViewModels;
using System.Windows.Input;

using Cirrious.MvvmCross.ViewModels;


namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class SpaceListItemViewModel : PropertyChangedBase
    {
        private readonly ISpaceAdministration spaceAdministration;
        AppContext Context;

        public ServerSettings Settings { get; protected set; }

        IComposedNavigationService Navigation;
        IFragmentNavigationService FragmentNavigation;

        bool _Checked;
        public bool Checked
        {
            get
            {
                return _Checked;
            }
            set
            {
                _Checked = value;
                NotifyOfPropertyChange(() => Checked);
            }
        }

        public string Title
        {
            get
            {
                // Upper-cased with the invariant culture, so the displayed text does not depend on
                // the device locale.
                return Settings.ProjectName.ToUpperInvariant();
            }
        }

        public string UserName
        {
            get
            {
                return Settings.UserName.ToLowerInvariant();
            }
        }

        public string WsName
        {
            get
            {
                // A null or blank workspace name is shown as an empty string.
                return !String.IsNullOrWhiteSpace(Settings.WsName) ? Settings.WsName.ToUpperInvariant() : "";
            }
        }

        public string HostName
        {
            get
            {
                // Lower-cases the host and wraps it in parentheses, e.g. "Srv01" becomes
                // "(srv01)".
                return "(" + Settings.Host.ToLowerInvariant() + ")";
            }
        }

        public string Host
        {
            get
            {
                return Settings.Host.ToLowerInvariant();
            }
        }

        Action Refresh;
        public SpaceListItemViewModel(AppContext context, IComposedNavigationService navigation, IFragmentNavigationService fragmentNavigation, ISpaceAdministration spaceAdministration, ServerSettings settings, Action refresh)
        {
            this.spaceAdministration = spaceAdministration;
            this.Context = context;
            this.Navigation = navigation;
            this.FragmentNavigation = fragmentNavigation;
            Settings = settings;
            // Checked is computed once here; it does not follow later changes of the stored Id.
            Checked = CredentialsMatch(context, settings);
            Refresh = refresh;
        }

        private static bool CredentialsMatch(AppContext context, ServerSettings settings)
        {
            return settings.Id == context.State.ServerSettingsId.Value;
        }

        public void Edit()
        {

            FragmentNavigation.Go(CreateEditViewModel());
        }

        private SettingsSpaceEditViewModel CreateEditViewModel()
        {
            // Each call builds a new edit view model, so Edit and Delete share no state.
            return new SettingsSpaceEditViewModel(Context, Navigation, Settings, FragmentNavigation, spaceAdministration);
        }

        public async void Delete()
        {
            // Because the method is async void, callers cannot await the delete, and this row does
            // not call Refresh afterwards.
            await CreateEditViewModel().DeleteAsync();
        }

        public ICommand EditCommand
        {
            get { return new MvxCommand(Edit); }
        }


        public ICommand SetOfficeCommand
        {
            get { return new MvxCommand(SetOffice); }
        }

        private async void SetOffice()
        {
            var setOffice = await System.Windows.MessageBox.ShowAsync("Nach dem Setzen von Zugangsdaten können sie zurück zu Einstellungen gehen und über Menu die Projktliste abrufen. ", "Büro-Zugangsdaten setzen", "OK", "Abbrechen", true);
            // Only OK proceeds; cancelling leaves Settings and the store unchanged.
            if (setOffice == System.Windows.MessageBoxResult.OK)
            {
                // The flag is set on the shared Settings instance before the save, so this row
                // sees the change even if saving throws.
                Settings.IsCurrentOfficeSettings = true;
                await Context.State.SaveOfficeCredentials(Settings);
                // Refresh runs only after the save has completed.
                Refresh();
            }
        }

        public ICommand DeleteOfficeCommand
        {
            get { return new MvxCommand(DeleteOffice); }
        }

        private async void DeleteOffice()
        {
            var deleteOffice = await System.Windows.MessageBox.ShowAsync("Die auf Basis diesen Zugangsdaten angelegte Projekträume (falls vorhanden) bleiben bestehen.", "Büro-Zugangsdaten löschen", "OK", "Abbrechen", true);
            if (deleteOffice == System.Windows.MessageBoxResult.OK)
            {
                // Deleting marks the settings as deleted and saves them through the same
                // office-credentials path, rather than removing them here.
                Settings.IsDeleted = true;
                await Context.State.SaveOfficeCredentials(Settings);
                Refresh();
            }
        }
    }
}
