/*
 * Drives the main page by turning static events raised by other view models into changes of its
 * TabName or UniversalProperty properties, which raise property-changed notifications. It
 * remembers in lastTabName the tab a files or help jump came from, and HandleDoTabCheck uses that
 * value once. It also switches storage between SD card and internal storage and flags SD card
 * removal. Initialize clears Items and Modules and runs the base initialization. It then checks
 * for pictures in old folders and moves them, each step behind a wait spinner. Last, it shows the
 * DSGVO dialog when the dialog service asks for it.
 */
using Cirrious.MvvmCross.ViewModels;
using Torbeno;
using Torbeno.Mobile;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.NorroTor.Views;
using System;
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.Threading.Tasks;
using Cirrious.CrossCore;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
	public class MainPageViewModel : MainPageViewModelBase
	{
		private Screen activeItem;
		/// <summary>
		/// Hides the base ActiveItem with its own field, so code that reaches this member through
		/// the base type gets the base member instead.
		/// </summary>
		public new Screen ActiveItem
		{
			get
			{
				return activeItem;
			}
			set
			{
				activeItem = value;
				NotifyOfPropertyChange(() => ActiveItem);
			}
		}

		private Torbeno.Mobile.NorroTor.Views.MainPageView _View;

		/// <summary>
		/// Besides storing the view, the setter makes it the PrimaryView of the resolved
		/// ComposedNavigationServiceAndroid, so the navigation service and this view model point at
		/// the same view.
		/// </summary>
		public new Torbeno.Mobile.NorroTor.Views.MainPageView View
		{
			get { return _View; }
			set
			{
				_View = value;
				Cirrious.CrossCore.Mvx.Resolve<Torbeno.Mobile.ComposedNavigationServiceAndroid>().PrimaryView = _View;
			}
		}

		/// <summary>
		/// Resolves the service again on every call and reassigns PrimaryView from View, so callers
		/// always get a service that points at the current view.
		/// </summary>
		protected override IComposedNavigationService GetComposedNavigationService()
		{
			var composedNavigation = Cirrious.CrossCore.Mvx.Resolve<Torbeno.Mobile.ComposedNavigationServiceAndroid>();
			composedNavigation.PrimaryView = View;
			return composedNavigation;
		}

		/// <summary>
		/// Source tab of the last files or help jump, consumed by HandleDoTabCheck; the TabName and
		/// UniversalProperty setters both reset it to empty.
		/// </summary>
		private string lastTabName = "";
		private string _tabName = "";
		private string _uniProp = "";

		public MainPageViewModel(INavigationService navigation, AppContext context)
			: base(navigation, context)
		{
			this.Context = context;
			// The events are reached through type names, so they are static and fire for any
			// instance of those view models; each handler only updates TabName, UniversalProperty
			// or lastTabName.
			ModuleItemViewModel.NotifyDataReady += this.HandleNotifyDataReady;
			HomeViewModel.GoToHelp += this.HandleGoToHelp;
			SnagEditViewModel.GoToFiles += this.HandleGoToFiles;
			PictureShelfCaptureInterfaceViewModel.GoToFiles += this.HandleGoToFiles;
			HelpViewModel.GoToHelpFiles += this.HelpViewModel_GoToHelpFiles;
			FileTreeImageViewModel.GoToTab += this.HandleGoToTab;
			FileTreeListViewModel.DoTabCheck += this.HandleDoTabCheck;
			SettingsHomeViewModel.GoToMain += this.HandleGoToTab;
			QRCodeScanViewModel.GoToFiles += this.HandleGoToFiles;
			this.Context.SDStorage.SDCardRemoved += this.HandleSDCardRemoved;
		}

		private void HelpViewModel_GoToHelpFiles(string FilesTabName, string sourceTabName)
		{
			// UniversalProperty must be set before lastTabName, because its setter clears
			// lastTabName and would otherwise wipe the source tab.
			UniversalProperty = FilesTabName;
			lastTabName = sourceTabName;
		}

		public bool SDCardAvailable()
		{
			return Context.FileSystemFactory().ExternalStorageSDCardExists();
		}
		public bool getSaveOnSDCard()
		{
			return Context.State.SaveOnSDCard;
		}

		/// <summary>
		/// Persists the flag, then replaces the file system factory and the current space's file
		/// access with the chosen storage, then resets the navigation service with false.
		/// </summary>
		public void SetSaveOnSDCard(bool wert)
		{
			Context.State.SaveOnSDCard = wert;
			Context.State.Save();
			Context.SetFileSystemFactory(() => new Torbeno.Mobile.FileSystemAndroid(wert));
			Context.CurrentSpace.SetFileAccess(new Torbeno.Mobile.FileSystemAndroid(wert));
			GetComposedNavigationService().Reset(false);
		}

		private void HandleSDCardRemoved(object arg1, EventArgs arg2)
		{
			// Removal only matters while files are saved on the SD card; otherwise the event is
			// ignored.
			if (Context.State.SaveOnSDCard)
				SDCardRemoved = true;
		}

		private void HandleGoToTab(string tabName)
		{
			TabName = tabName;

		}

		private void HandleGoToFiles(string FilesTabName, string sourceTabName)
		{
			// Same order rule as the help jump: the TabName setter clears lastTabName, so the
			// source tab is stored after it.
			TabName = FilesTabName;
			lastTabName = sourceTabName;
		} 
		
		/// <summary>
		/// Uses the stored source tab once. For example, after HandleGoToFiles("Files", "Home") a
		/// check sets TabName to "Home" and reports true, and a second check finds the value
		/// cleared and reports false.
		/// </summary>
		private void HandleDoTabCheck()
		{ 
			var tmp = lastTabName;
			lastTabName = "";
			if(!string.IsNullOrWhiteSpace(tmp))
			{
				TabName = tmp;
				OnGetTabCheck(true);
				return;
			}
			OnGetTabCheck(false);
		}

		protected override void OnGetTabCheck(bool e)
		{
			base.OnGetTabCheck(e);
		}

		private void HandleGoToHelp(string HelpTabName)
		{
			TabName = HelpTabName;
		}

		private void HandleNotifyDataReady(TabChangedData Data)
		{
			TabName = Data.TabName;
		}

		protected override RoomPickerViewModelBase GetPickerViewModel(IFragmentNavigationService navigation, Action<string> setValue, RoomInfo roomInfo, string roomIdentifier)
		{
			// Unlike the member picker, the room picker also gets the composed navigation service,
			// which it passes on to the QR code scan view model.
			return new RoomPickerViewModel(Context, navigation, roomInfo, GetComposedNavigationService(), roomIdentifier, setValue);
		}

		protected override MemberPickerViewModelBase GetMemberPickerViewModel(IFragmentNavigationService navigation, Action<int?> setValue, UserInfo memberInfo, int? memberIdentifier, string title)
		{
			return new MemberPickerViewModel(Context, navigation, memberInfo, memberIdentifier, setValue, title);
		}

		/// <summary>
		/// Empty override, so navigating events reach nothing in this class.
		/// </summary>
		protected override void cns_Navigating(object sender, ComposedNavigatingEventArgs e)
		{
		}

		public string TabName
		{
			get { return _tabName; }
			set
			{
				// Any tab change forgets the stored source tab, so a later tab check does not jump
				// back to an outdated tab.
				_tabName = value; lastTabName = ""; 
				RaisePropertyChanged(() => TabName);
			}
		}

		public string UniversalProperty
		{
			get { return _uniProp; }
			set
			{
				_uniProp = value; lastTabName = "";
				RaisePropertyChanged(() => UniversalProperty);
			}
		}

		private bool _SDCardRemoved;

		public bool SDCardRemoved
		{
			get { return _SDCardRemoved; }
			set
			{
				_SDCardRemoved = value;
				RaisePropertyChanged(() => SDCardRemoved);
			}
		}

		private bool _homeItemsSetted;

		public bool HomeItemsSetted
		{
			get { return _homeItemsSetted; }
			set
			{
				_homeItemsSetted = value;
				RaisePropertyChanged(() => HomeItemsSetted);
			}
		}

		public void ClearLastTabValue()
		{
			lastTabName = "";
		}

		/// <summary>
		/// Shows a wait spinner, runs the check through HasPicturesInOldFoldersAsync on a
		/// thread-pool task, and closes the spinner once the result is back.
		/// </summary>
		public async Task<bool> HasPicturesInOldFolders()
		{
			IDialogService dserv = Cirrious.CrossCore.Mvx.Resolve<Core.IDialogService>();

			ProgressDialog pd = dserv.ShowWaitSpinner("Die Verzeichnisstruktur der App wird überprüft. Bitte warten Sie...", "");

			bool tmp = await HasPicturesInOldFoldersAsync();
			dserv.CloseWaitSpinner(pd);
			return tmp;
		}
		
		/// <summary>
		/// The finally block closes the spinner whether the move succeeds or fails. A failure is
		/// written to the data source's error log with its stack trace and then shown to the user.
		/// </summary>
		public async Task MovePicturesFromOldFoldersToNewFolders()
		{
			IDialogService dserv = Cirrious.CrossCore.Mvx.Resolve<Core.IDialogService>();

			ProgressDialog pd = dserv.ShowWaitSpinner("Aufgrund interner Umstellung der Verzeichnisstruktur zur Aufbewahrung von Dateien in der App werden jetzt die Dateien in neuangelegte Verzeichnisse verschoben. Je nach Größe des Projektraums und gegebener Hardware kann dieser Vorgang bis zu 15 Minuten in Anspruch nehmen. Dieser Vorgang wird für jeden Projektraum automatisch gestartet, sobald Sie den Projektraum betreten. Bitte warten Sie...", "");

            try
            {
                await MovePicturesFromOldFoldersToNewFoldersAsync();

                await System.Windows.MessageBox.ShowAsync("Die Verschiebung von Dateien wurde erfolgreich beendet.", "", "OK");
            }
            catch (Exception ex)
            {
                ((Data.ZaltenexDataSourceBase)Context.DataSource).writeErrorLog(ex.Message + Environment.NewLine + ex.StackTrace, "MovePicturesFromOldFolders");
                await System.Windows.MessageBox.ShowAsync("Fehler: " + ex.Message + Environment.NewLine + "Bitte gehen Sie zum Modul ''Sync'' und verschicken Sie dort die Diagnostikdateien über das Menu oben rechts. Danach benachrichtigen Sie bitte Zaltenex. Unsere Kontaktdaten finden Sie im Modul ''Hilfe''", "Die Verschiebung von Dateien abgebrochen.", "OK");
            }
            finally
            {
                dserv.CloseWaitSpinner(pd);
            }
        }

		private Task MovePicturesFromOldFoldersToNewFoldersAsync()
		{
			// Task.Run with an async lambda unwraps the inner task, so the returned task completes
			// only when the move itself has finished.
			Task task = Task.Run(() => DoMovePicturesFromOldFoldersToNewFolders());

			return task;
		}

		private async Task DoMovePicturesFromOldFoldersToNewFolders()
		{
			await Context.CurrentSpace.MovePicturesFromOldFoldersToNewFoldersAsync(Context.DataSource);
		}
		
		private Task<bool> HasPicturesInOldFoldersAsync()
		{
			// As above, the returned task carries the bool from the current space's check, not the
			// inner task.
			Task<bool> task = Task.Run(() => DoHasPicturesInOldFoldersAsync());

			return task;
		}

		private async Task<bool> DoHasPicturesInOldFoldersAsync()
		{
			return await Context.CurrentSpace.HasPicturesInOldFoldersAsync();
		}


		/// <summary>
		/// The spinner covers loading the DSGVO HTML and is closed right after the dialog is shown,
		/// with the OK and cancel handlers below attached.
		/// </summary>
		public async Task DoShowDSGVODialog()
		{
			IDialogService dserv = Cirrious.CrossCore.Mvx.Resolve<Core.IDialogService>();

			Android.App.ProgressDialog pd = dserv.ShowWaitSpinner("Wird geladen...", "Datenschutzvereinbarung");
			string html = await dserv.GetDSGVOHTML(Context);
			
			dserv.ShowDSGVODialog(html, HandlerDSGVODialogClickOK, HandlerDSGVODialogClickCancel, false);
			dserv.CloseWaitSpinner(pd);

		}

		/// <summary>
		/// Acceptance is stored and saved before the dialog is dismissed; sender is expected to be
		/// the dialog itself.
		/// </summary>
		private async void HandlerDSGVODialogClickOK(object sender, DialogClickEventArgs e)
		{
			Context.State.DSGVO_Accepted = true;
			await Context.State.Save();
			((Dialog)sender).Dismiss();
		}

		/// <summary>
		/// Cancel leaves DSGVO_Accepted unchanged and only explains that acceptance is needed.
		/// </summary>
		private async void HandlerDSGVODialogClickCancel(object sender, DialogClickEventArgs e)
		{
			((Dialog)sender).Dismiss();
			await System.Windows.MessageBox.ShowAsync("Sie haben nicht bestätigt, die Datenschutzvereinbarung gelesen zu haben. Um zu synchronisieren, müssen Sie bestätigen, die Vereinbarung gelesen zu haben. Bei Synchronisierung wird der vorhergehende Dialog ggf. nochmal angezeigt.", "Fehlende Bestätigung", "OK");
		}

		/// <summary>
		/// Calls base.OnInitialize directly, without awaiting anything.
		/// </summary>
		public async void ReInit()
		{
			base.OnInitialize();
		}

		public async Task ReInitHPI()
		{
			await base.ReInitHPI();
		}

		protected override async Task Initialize()
		{
			// Items and Modules are cleared first so entries from an earlier initialization do not
			// remain when base.Initialize fills them again.
			Items.Clear();
			Modules.Clear();

			await base.Initialize();

			// Set only after the base initialization has completed, which raises a change
			// notification for observers.
			HomeItemsSetted = true;



			// The folder migration runs before the DSGVO check, so the dialog only appears after
			// any move has finished.
			if (await HasPicturesInOldFolders())
			{
				await MovePicturesFromOldFoldersToNewFolders();
			}

			if (Cirrious.CrossCore.Mvx.Resolve<Core.IDialogService>().IsDSGVOShouldBeShown(Context))
			{
				await DoShowDSGVODialog();
			}
		}

		public AppContext GetAppContext()
		{
			return Context;
		}
	}
}
