/*
 * Represents one row in the workspace list, reading its texts from a single ServerSettings.
 * Activate stores those credentials, goes back, makes them current, sets the current space from
 * them and resets the composed navigation, in that order.
 */
using Cirrious.MvvmCross;
using System;
using System.Linq;
using System.Windows.Input;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
	public class SettingsSpaceListItemViewModel : PropertyChangedBase
	{
        private readonly ISpaceAdministration spaceAdministration;
        private AppContext Context;
        /// <summary>
        /// Holds the credentials passed in. The properties read it live, and Activate stores and
        /// activates this same instance.
        /// </summary>
        private ServerSettings Credentials; // where you find server address, usename, password, projectname, office-settings(if this is from an office account) - may also contain chosen AccessKey
        private IFragmentNavigationService Navigation;
        private IComposedNavigationService ComposedNavigation;
        
        /// <summary>
        /// Joins the project name and workspace name. For example, ProjectName "p1" with WsName
        /// "Site" gives "p1 - Site". When WsName is null, the result is just "p1".
        /// </summary>
        public string Title
        {
            get
            {
                return Credentials.ProjectName + (String.IsNullOrWhiteSpace(Credentials.WsName) ? "" : " - ") + Credentials.WsName;
        }
        }

        public string UserName
        {
            get
            {
                return Credentials.UserName;
            }
        }

        public DateTime? LastActivateDate
        {
            get
            {
                return Credentials.LastActivateDate;
            }
        }

        public SettingsSpaceListItemViewModel(AppContext context, IFragmentNavigationService navigation, IComposedNavigationService composedNavigation, ServerSettings credentials, ISpaceAdministration spaceAdministration)
        {
            this.spaceAdministration = spaceAdministration;
            this.ComposedNavigation = composedNavigation;
            Navigation = navigation;
            Context = context;
            this.Credentials = credentials;
        }
        /// <summary>
        /// Async void: the credentials are saved before navigating back. Only then are they made
        /// current and used to look up the space.
        /// </summary>
        public async void Activate()
        {
            await Context.State.SaveCredentials(Credentials);
            Navigation.GoBack();
            await Context.State.SetCurrentSettings(Credentials);
            Context.CurrentSpace = spaceAdministration.GetSpace(Credentials);
            this.ComposedNavigation.Reset(true);
        }

        public ICommand ActivateCommand
        {
            get
            {
                return new Cirrious.MvvmCross.ViewModels.MvxCommand(ActivateAndroid);
            }
        }

        private async void ActivateAndroid()
        {
            Activate();
        }
	}
}
