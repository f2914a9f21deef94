/*
 * Lists the workspaces of the stored office account that have not been added yet, and filters them
 * by search text. OnActivate checks the office login, fetches the workspaces, and assigns Spaces.
 * Assigning Spaces recomputes SpacesSearchBase, the collection actually filtered for display. Any
 * failure leaves an empty list and shows a message. When no office credentials exist, Spaces stays
 * null and nothing is filtered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Cirrious.MvvmCross;
using static Torbeno.Tree3Info;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.NorroTor.Views;
using System.Windows.Input;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
	public class SettingsSpaceListViewModel : FrameViewModelBase
    {
        private IComposedNavigationService ComposedNavigation;

        /// <summary>
        /// Stays null until OnActivate assigns it. ValueSearch_Changed does nothing while it is
        /// null.
        /// </summary>
        private BindableCollection<SettingsSpaceListItemViewModel> _Spaces = null;

        public BindableCollection<SettingsSpaceListItemViewModel> Spaces
        {
            get { return _Spaces; }
            // Every assignment reruns the filter, so SpacesSearchBase always follows the latest
            // list.
            set
            {
                _Spaces = value;
                NotifyOfPropertyChange(() => Spaces);
                ValueSearch_Changed();
            }
        }

        public string HintText
        {
            get { return context.Tr("", "Tippen Sie einen Projektraum an, um ihn hinzuzufügen. Bereits hinzugefügte Räume tauchen nicht in der Liste auf.", "Appuyez sur un projet pour l'ajouter. Les projets déjà ajoutés n'apparaissent pas dans la liste."); }
        }
        private string _searchText = "";

        public SettingsSpaceListViewModel(AppContext context, IComposedNavigationService composedNavigation, IFragmentNavigationService fragmentNavigation)
            : base(context, fragmentNavigation)
        {
            this.ComposedNavigation = composedNavigation;
			this.Title =context.Tr("","Projektraumliste", "Liste des projets");
			// This lowercase searchText is a separate read-only property from SearchText, which
			// drives the filter.
			this.searchText = context.Tr ("Search", "Suche", "Recherche");
        }

		public string searchText { get; private set; }

		/// <summary>
		/// Async void: base.OnActivate runs only after the list is loaded or the message box is
		/// dismissed.
		/// </summary>
		protected override async void OnActivate()
		{
		    var officeCredentialsOrNull = this.State.GetOfficeCredentials();
		    if (officeCredentialsOrNull != null)
		    {
		        var chRes = await context.CheckLoginAsync(officeCredentialsOrNull);
		        if (chRes.Success)
		        {
		            try
		            {
		                var items = await GetWorkspaceViewModels(officeCredentialsOrNull);
		                this.Spaces = new BindableCollection<SettingsSpaceListItemViewModel>(items);
		            }
		            catch (Exception ex)
		            {
		                // An empty collection is assigned, so the filter yields an empty
		                // SpacesSearchBase instead of keeping an older list.
		                this.Spaces = new BindableCollection<SettingsSpaceListItemViewModel>();
		                await MessageBox
		                    .ShowAsync((ex.GetType().FullName + ": " + ex.Message), "Abrufen der Projektraumliste fehlgeschlagen", "OK", "", true);
		            }
		        }
		        else
		        {
		            this.Spaces = new BindableCollection<SettingsSpaceListItemViewModel>();
		            await MessageBox
		                .ShowAsync((chRes.ErrorMessage), "Loginprüfung beim Abrufen der Projektraumliste fehlgeschlagen", "OK", "", true);
		        }
		    }
		    else
		    {
		        // In this branch Spaces is never assigned, so SpacesSearchBase keeps its previous
		        // value.
		        await MessageBox.ShowAsync(("Es wurden keine Zugangsdaten hinterlegt. Bitte gehen Sie zurück zu ''Einstellungen'' und wählen Sie den Menupunkt ''Bürozugang'' aus."), "Keine Zugangsdaten", "OK", "", true);
		    }
		    base.OnActivate();
		}

		/// <summary>
		/// Builds a temporary Space and a ZaltenexDataSource in remote mode from the office
		/// credentials, just to fetch the office login info.
		/// </summary>
		private async Task<ICollection<SettingsSpaceListItemViewModel>> GetWorkspaceViewModels(ServerSettings officeCredentials)
		{
		    var space = new Space(this.State, officeCredentials,
		        this.Context.FileSystemFactory.Invoke(),
		        new JsonSerializerWP7());
		    var dataSource = new ZaltenexDataSource((ap, ap2FA) => new HttpClientWP8(ap, ap2FA), this.Context.Network,
		        new JsonSerializerWP7(),
		        space,
		        RetrievalMode.Remote,
		        this.Context.USI, this.Context.State);

		    var existing = this.State.KnownServerLogins;
		    var info2 = await dataSource.GetOfficeLoginInfo();
		    // A workspace is left out when some known login has its Login as ProjectName, the same
		    // host as the office credentials, and is office-account backed. Each remaining
		    // workspace gets new ServerSettings linked to the office credentials and its own
		    // SpaceAdministration.
		    return info2.EmptyIfNullPath(o => o.WsItems)
		        .Where(c => !existing.Any(o => o.ProjectName == c.Login && o.Host == officeCredentials.Host && o.AreOfficeAccountBacked))
		        .Select(ws => new SettingsSpaceListItemViewModel(this.Context, gcn, ComposedNavigation, new ServerSettings
		        {
		            OfficeSettings = officeCredentials,
		            OfficeSettingsId = officeCredentials.Id,
		            ProjectName = ws.Login,
		            WsName = ws.Name,
		        }, new SpaceAdministration(this.Context))).ToList();
		}

		private static void ShowExcuse()
		{
			MessageBox.Show("Projektraumliste konnte nicht abgerufen werden. Bitte überprüfen Sie Ihre Bürozugangsdaten und den Verbindungsstatus.");
		}

		private void ClearSearch()
		{
			this.SearchText = "";
			ValueSearch_Changed();
		}

		private void DoSearch()
		{
			ValueSearch_Changed();
		}

		public ICommand ClearSearchCommand
		{
			get
			{
				return new Cirrious.MvvmCross.ViewModels.MvxCommand (ClearSearch);
			}
		}

		public ICommand DoSearchCommand
		{
			get
			{
				return new Cirrious.MvvmCross.ViewModels.MvxCommand (DoSearch);
			}
		}

		public string SearchText
		{
			get{ return _searchText; }
			set{ _searchText = value; NotifyOfPropertyChange (() => SearchText); ValueSearch_Changed (); }
		}

		/// <summary>
		/// Puts titles that start with SearchText first and titles that only contain it after them,
		/// each group sorted by title and ignoring case. For example, "Alpha", "Beta" and "Kalpha"
		/// with "al" give Alpha, then Kalpha. An empty SearchText matches every title in the first
		/// group.
		/// </summary>
		private void ValueSearch_Changed()
		{
			if (this.Spaces == null)
				return;

			var itemsBegins = new BindableCollection<SettingsSpaceListItemViewModel> (this.Spaces.Where (s => (s.Title ?? "").StartsWith(this.SearchText, StringComparison.OrdinalIgnoreCase)))
				.OrderBy(t=>t.Title).ToList();
			var itemsContains = new BindableCollection<SettingsSpaceListItemViewModel> (this.Spaces.Where (s => !(s.Title ?? "").StartsWith (this.SearchText, StringComparison.OrdinalIgnoreCase) &&
				(s.Title ?? "").Contains(this.SearchText, StringComparison.OrdinalIgnoreCase))).OrderBy(t=>t.Title).ToList ();
			itemsBegins.AddRange(itemsContains);
		    this.SpacesSearchBase = new BindableCollection<SettingsSpaceListItemViewModel>(itemsBegins);
		}

        private BindableCollection<SettingsSpaceListItemViewModel> _SpacesSearchBase;
        /// <summary>
        /// Raises a change notification only when the reference changes. ValueSearch_Changed always
        /// assigns a new collection, so each of its runs notifies.
        /// </summary>
        public BindableCollection<SettingsSpaceListItemViewModel> SpacesSearchBase
        {
            get { return _SpacesSearchBase; }
            set
            {
                if (_SpacesSearchBase != value)
                {
                    _SpacesSearchBase = value;
                    NotifyOfPropertyChange(() => SpacesSearchBase);
                }
            }
        } 
    }
}
