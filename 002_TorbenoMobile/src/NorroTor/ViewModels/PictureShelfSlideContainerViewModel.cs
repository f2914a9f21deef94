/*
 * Pages through a set of annotated picture entries, each with its own capture-interface view
 * model, and keeps exactly one of them selected for editing. Setting SelectedPictureIndex moves
 * the edit and clone event subscriptions to the chosen entry, updates which buttons are enabled
 * and rebuilds the one-item list the view binds to. Navigation and clone actions first run
 * RequiredCheckPassed, which may discard an entry that still lacks a room. Edits are saved to the
 * current space's unsynced picture store, and an async lock keeps saves and deletes from
 * overlapping. OnActivate does its work only once: it either creates a new entry at index 0 or
 * selects the picture passed in.
 */
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
	public class PictureShelfSlideContainerViewModel : FrameViewModelBase, IDisposable
	{
		/// <summary>
		/// The view model of the selected entry; only the SelectedPictureIndex setter assigns it,
		/// so it stays null until a valid index has been set.
		/// </summary>
		public PictureShelfCaptureInterfaceViewModel ContentCaptureInterface
		{
			get { return _ContentCaptureInterface; }
			set
			{
				_ContentCaptureInterface = value;
				NotifyOfPropertyChange(() => ContentCaptureInterface);
			}
		}
		PictureShelfCaptureInterfaceViewModel _ContentCaptureInterface;

		/// <summary>
		/// Supplies room info, members and picker factories to new entries, and collects misc tags
		/// when an entry is saved.
		/// </summary>
		private readonly PictureShelfState ShelfState;

		/// <summary>
		/// Kept in the same order as Pictures: OnActivate and cloneAnnoPic put new entries at index
		/// 0 of both lists. OnActivate turns SelectedPicture into an index through this list, so if
		/// the two lists get out of step, the wrong view model is selected.
		/// </summary>
		private IList<AnnotatedPicture> AnnotatedPictures;

		/// <summary>
		/// Null at first activation means a new entry is created instead of an existing one being
		/// selected.
		/// </summary>
		private AnnotatedPicture SelectedPicture;

		/// <summary>
		/// Holds at most one element, the selected interface, and is replaced as a whole so that
		/// the property notification fires.
		/// </summary>
		public List<PictureShelfCaptureInterfaceViewModel> ContentCaptureInterfaceList
		{
			get { return _ContentCaptureInterfaceList; }
			set
			{
				_ContentCaptureInterfaceList = value;
				NotifyOfPropertyChange(() => ContentCaptureInterfaceList);
			}
		}
		private List<PictureShelfCaptureInterfaceViewModel> _ContentCaptureInterfaceList = new List<PictureShelfCaptureInterfaceViewModel>();

		/// <summary>
		/// Rebuilds the bound list and decides whether the marking button is shown. The button is
		/// inserted at the front of ButtonsInternal only when no button with its text exists, none
		/// is held and the interface reports it as visible. The text check stops a second copy
		/// being added, because ButtonMarking is reset to null whenever the condition fails. When
		/// no interface is selected, the list becomes empty.
		/// </summary>
		private void UpdateContentCaptureInterfaceList()
		{
			var ContentCaptureInterfaceList = new List<PictureShelfCaptureInterfaceViewModel>();
			if (ContentCaptureInterface != null)
			{
				ContentCaptureInterfaceList.Add(ContentCaptureInterface);

				if (!ButtonsInternal.Any(bt => bt.Text == "Verortung setzen")
				    && ButtonMarking == null && ContentCaptureInterface.MarkingBtnIsVisible().Result)
				{
					ButtonMarking = new ApplicationBarIconButton(new Uri("Content/Icons/appbar.target.png", UriKind.Relative))
						{ Text = "Verortung setzen"};
					ButtonMarking.Click += buttonMarking_Click;
					ButtonsInternal.Insert(0, ButtonMarking);
				}
				else
				{
					ButtonMarking = null;
				}
			}
			// Needs "this." because the local variable hides the property; assigning the property
			// raises the change notification.
			this.ContentCaptureInterfaceList = ContentCaptureInterfaceList;

			// Sonst sind die appBar-Icons in manchen Fällen nicht sichtbar.
			ComposedNavigation.SetApplicationBar(gcn);
		}

		/// <summary>
		/// Raised through OnRebind after Next, Previous or Reset so that the view can rebind to the
		/// newly shown entry.
		/// </summary>
		public event EventHandler<EventArgs> ResetOccured;

		private void OnRebind()
		{
			var h = ResetOccured;
			if (h!=null)
				h(this, EventArgs.Empty);
		}

		/// <summary>
		/// One capture view model per entry; index 0 is where new and cloned entries go.
		/// </summary>
		public readonly BindableCollection<PictureShelfCaptureInterfaceViewModel> Pictures = new BindableCollection<PictureShelfCaptureInterfaceViewModel>();
		/// <summary>
		/// Pairs whose Key is a member id and whose Title is shown as the default liable member in
		/// new entries.
		/// </summary>
		private List<Pair<int?>> LiableMemberIds = new List<Pair<int?>>();

		/// <summary>
		/// Values outside 0..Count-1, including the -1 that IndexOf returns for a missing picture,
		/// are ignored and leave the selection unchanged.
		/// </summary>
		public int SelectedPictureIndex
		{
			get { return _SelectedPictureIndex; }
			set
			{
				if (value >= 0 && value < Pictures.Count)
				{
					// Handlers are detached from the old entry before switching, otherwise edits
					// on an entry no longer shown would still trigger saves and clones.
					if (ContentCaptureInterface != null)
					{
						ContentCaptureInterface.EditOccured -= vm_EditOccured;
						ContentCaptureInterface.ClickNew -= ButtonClone_Click;
					}
					_SelectedPictureIndex = value;
					SelectedPicture = this.Pictures[value].Picture;
					ContentCaptureInterface = this.Pictures[value];
					ContentCaptureInterface.ActivateInterface();
					ContentCaptureInterface.EditOccured += vm_EditOccured;
					ContentCaptureInterface.ClickNew += ButtonClone_Click;
					// Enabling depends on the newly selected entry, because synced entries cannot
					// be edited.
					SetIsEnabledPropertyOnCaptureInterfaceMenuButtons();
					NotifyOfPropertyChange(() => SelectedPictureIndex);
					UpdateContentCaptureInterfaceList();
				}
			}
		}
		private int _SelectedPictureIndex;

		/// <summary>
		/// Wires all buttons and menu items up front. ButtonsInternal starts as Camera, Previous,
		/// Next, Clone, and the marking button may later be inserted before them. With the reduced
		/// interface, the misc tag item is still created and wired but left out of the menu, so
		/// Dispose and the enabling code can use it without checks.
		/// </summary>
		public PictureShelfSlideContainerViewModel(AppContext context,
		                                           IFragmentNavigationService navigation,
		                                           PictureShelfState shelfState,
		                                           IList<AnnotatedPicture> pictures, AnnotatedPicture selectedPicture,
		                                           IComposedNavigationService composedNavigation,
		                                           List<Pair<int?>> liableMemberIds,
		                                           List<PictureShelfCaptureInterfaceViewModel> picturesVMs
		, bool useReducedAnnoPicInterfaceInApp
		) : base(context, navigation)
		{
			AnnotatedPictures = pictures;
			SelectedPicture = selectedPicture;
			ShelfState = shelfState;
			ComposedNavigation = composedNavigation;
			LiableMemberIds = liableMemberIds;
			// Cleared before AddRange so that only the passed view models remain.
			Pictures.Clear();
			Pictures.AddRange(picturesVMs);

			ButtonCamera = new ApplicationBarIconButton(new Uri("Content/SDK icons/feature.camera.png", UriKind.Relative)) { Text = "Kamera" };
			ButtonCamera.Click += buttonCamera_Click;

			ButtonClone = new ApplicationBarIconButton(new Uri("Content/SDK icons/addSnag.png", UriKind.Relative)) { Text = "Neu (mit vorh. Werten)" };
			ButtonClone.Click += ButtonClone_Click;

			ButtonPrevious = new ApplicationBarIconButton(new Uri("Content/SDK icons/back.png", UriKind.Relative)) { Text = "Vorheriges" };
			ButtonPrevious.Click += buttonPrevious_Click;

			ButtonNext = new ApplicationBarIconButton(new Uri("Content/SDK icons/next.png", UriKind.Relative)) { Text = "Nächstes" };
			ButtonNext.Click += buttonNext_Click;
			
			this.ButtonsInternal = new BindableCollection<ApplicationBarIconButton>( new[] {
				ButtonCamera, ButtonPrevious, ButtonNext, ButtonClone
			});

			MenuItemAddMiscTag = new ApplicationBarMenuItem("Neues Stichwort erstellen");
			MenuItemAddMiscTag.Click += MenuItemAddMiscTag_Click;

			MenuItemLibrary = new ApplicationBarMenuItem("Bild aus Bibliothek");
			MenuItemLibrary.Click += MenuItemLibrary_Click;

			MenuItemReset = new ApplicationBarMenuItem("Zurücksetzen");
			MenuItemReset.Click += MenuItemReset_Click;

			MenuItemRemoveImage = new ApplicationBarMenuItem("Eintrag löschen");
			MenuItemRemoveImage.Click += MenuItemRemoveImage_Click;
			
			if (useReducedAnnoPicInterfaceInApp)
			{
				ItemsInternal = new BindableCollection<ApplicationBarMenuItem>( new[] { 
					 MenuItemLibrary, MenuItemReset, MenuItemRemoveImage 
				 });
			}
			else
			{
				ItemsInternal = new BindableCollection<ApplicationBarMenuItem>( new[] { 
					 MenuItemLibrary, MenuItemAddMiscTag, MenuItemReset, MenuItemRemoveImage 
				 });	
			}

			Title = context.Tr("Photos", "Fotos", "Photos");
		}

		/// <summary>
		/// Asks for confirmation, deletes the selected entry's stored record under the lock, then
		/// leaves the page; Pictures is not updated, because the page is closed.
		/// </summary>
		private async void MenuItemRemoveImage_Click(object sender, EventArgs e)
		{
			if (await CheckIsEditable())
			{
				if (await MessageBox.ShowAsync("Eintrag löschen?", "Eintrag löschen", "Ja", "Nein", true) == MessageBoxResult.OK)
				{
					using (await Lock.LockAsync())
					{
						if (SelectedPictureIndex > -1)
						{
							var vm = Pictures[SelectedPictureIndex];
							await Delete(vm.TemporaryPicture);	
						}
					}
					gcn.GoBack();
				}
			}
		}

		/// <summary>
		/// Serializes RequiredCheckPassed, removal and edit saves. Delete itself does not take the
		/// lock, so calling it while the lock is held does not wait on itself.
		/// </summary>
		private readonly AsyncLockSlim Lock = new AsyncLockSlim();

		private ApplicationBarIconButton ButtonClone;
		private ApplicationBarIconButton ButtonPrevious;
		private ApplicationBarIconButton ButtonNext;
		private ApplicationBarIconButton ButtonCamera;
		private ApplicationBarIconButton ButtonMarking;

		private ApplicationBarMenuItem MenuItemLibrary;
		private ApplicationBarMenuItem MenuItemAddMiscTag;
		private ApplicationBarMenuItem MenuItemReset;
		private ApplicationBarMenuItem MenuItemRemoveImage;

		private IComposedNavigationService ComposedNavigation;

		/// <summary>
		/// Returns false only if the user refuses to discard an entry that has a picture but no
		/// room while a room is required and room info is valid. Example: room required, selected
		/// entry has a LocalPictureId and an empty RoomIdentifier; "Ja" deletes the record and
		/// returns true so the caller proceeds, "Nein" returns false and the caller stays.
		/// </summary>
		private async Task<bool> RequiredCheckPassed()
		{
			if (
				await Context.DataSource.IsFotoRoomRequiredAsync() &&
				RoomPickerViewModelBase.IsValidRoomInfo(ShelfState.RoomInfo)
			)
			{
				using (await Lock.LockAsync())
				{
					if (SelectedPictureIndex > -1)
					{
						var vm = Pictures[SelectedPictureIndex];
						if (string.IsNullOrEmpty(vm.RoomIdentifier) && vm.TemporaryPicture != null &&
						    vm.TemporaryPicture.LocalPictureId != null)
						{
							if (
								await MessageBox.ShowAsync("Eintrag verwerfen?", "Raumauswahl wurde nicht getroffen", "Ja",
								                           "Nein", true) == MessageBoxResult.OK)
							{
								await Delete(vm.TemporaryPicture);
								return true;
							}
							else
							{
								return false;
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Entry point for back navigation: leaves only once the selected entry passes the room
		/// check or has been discarded.
		/// </summary>
		public async void CheckReqiredAndGoBackFields()
		{
			if (await RequiredCheckPassed())
				gcn.GoBack();
		}

		/// <summary>
		/// Toolbar clone: always copies the current entry's values.
		/// </summary>
		private async void ButtonClone_Click(object sender, EventArgs args)
		{
			await cloneAnnoPic(false);
		}

		/// <summary>
		/// ClickNew from the capture interface passes a flag; true creates an empty entry instead
		/// of a copy.
		/// </summary>
		private async void ButtonClone_Click(object sender, bool empty)
		{
			await cloneAnnoPic(empty);
		}

		/// <summary>
		/// If the first entry is an unsaved placeholder (a temporary picture without
		/// LocalPictureId), it is replaced rather than another one being stacked above it. The new
		/// entry then becomes index 0; for example, with 3 entries Next is enabled and Previous
		/// disabled.
		/// </summary>
		private async Task cloneAnnoPic(bool empty)
		{
			if (await RequiredCheckPassed())
			{
				AnnotatedPicture src = null;
				if (!empty)
				{
					src = ContentCaptureInterface.Picture;
				}
				var vm = await CreateNew(src, ContentCaptureInterface.LiableMemberIds);
				var pci1 = Pictures.FirstOrDefault();
				if (pci1 != null && pci1.TemporaryPicture != null && pci1.TemporaryPicture.LocalPictureId == null)
				{
					AnnotatedPictures[0] = vm.Picture;
					Pictures[0] = vm;
				}
				else
				{
					AnnotatedPictures.Insert(0, vm.Picture);
					Pictures.Insert(0, vm);
				}
				SelectedPictureIndex = 0;
				ButtonNext.IsEnabled = Pictures.Count > 1;
				ButtonPrevious.IsEnabled = SelectedPictureIndex > 0;

				if (vm.ImageUri == null)
				{
					// Nach dem Clonen kommt es sonst immer wieder dazu, dass gar kein Bild hochgeladen wird. Auch wenn man ein Bild aus der Bibliothek wählt.
					vm.TakePictureFromCamera();
				}
			}
		}

		/// <summary>
		/// newIndex is computed before the increment so that the buttons can be set. With 3
		/// entries, moving from 0 to 1 keeps Next enabled (1 &lt; 2), and moving from 1 to 2
		/// disables it. An increment past the end is ignored by the setter.
		/// </summary>
		private async void buttonNext_Click(object sender, EventArgs e)
		{
			if (await RequiredCheckPassed())
			{
				var newIndex = SelectedPictureIndex + 1;
				ButtonNext.IsEnabled = newIndex < Pictures.Count - 1;
				ButtonPrevious.IsEnabled = true;
				SelectedPictureIndex++;
				OnRebind();
			}
		}

		/// <summary>
		/// Clamps at 0; moving from index 1 to 0 disables Previous.
		/// </summary>
		private async void buttonPrevious_Click(object sender, EventArgs e)
		{
			if (await RequiredCheckPassed())
			{
				var newIndex = SelectedPictureIndex == 0 ? 0 : SelectedPictureIndex - 1;
				ButtonPrevious.IsEnabled = newIndex > 0;
				ButtonNext.IsEnabled = true;
				SelectedPictureIndex = newIndex;
				OnRebind();
			}
		}

		/// <summary>
		/// Resets the selected entry, rebuilds the bound list and raises ResetOccured so the view
		/// picks up the cleared values.
		/// </summary>
		private async void MenuItemReset_Click(object sender, EventArgs e)
		{
			if (await CheckIsEditable())
			{
				ContentCaptureInterface.Reset();
				UpdateContentCaptureInterfaceList();
				OnRebind();
			}
		}

		private async void MenuItemAddMiscTag_Click(object sender, EventArgs e)
		{
			if (await CheckIsEditable())
			{
				ContentCaptureInterface.AddMiscTag();
				UpdateContentCaptureInterfaceList();
			}
		}

		/// <summary>
		/// Makes OnActivate do its work only the first time, so that later activations do not add
		/// another new entry.
		/// </summary>
		private bool isActivated;

		protected override async void OnActivate()
		{
			base.OnActivate();
			if (!isActivated)
			{
				isActivated = true;
				// The new entry copies values from the first existing picture, if there is one.
				// AnnotatedPictures is rebuilt in place with the new entry first, so the caller's
				// list instance stays the same.
				if (SelectedPicture == null)
				{
					AnnotatedPicture src = null;
					if (AnnotatedPictures.Count > 0)
					{
						src = this.AnnotatedPictures[0];
					}
					
					var vm = await CreateNew(src, LiableMemberIds);
					Pictures.Insert(0, vm);
					var temp = new List<AnnotatedPicture> { vm.Picture };
					foreach (var p in AnnotatedPictures)
						temp.Add(p);
					AnnotatedPictures.Clear();
					foreach (var t in temp)
						AnnotatedPictures.Add(t);
					SelectedPictureIndex = 0;
				}
				else
				{
					// A picture not in the list gives -1, which the setter ignores.
					var ind = this.AnnotatedPictures.IndexOf(SelectedPicture);
					SelectedPictureIndex = ind;
				}
				ButtonNext.IsEnabled = SelectedPictureIndex < Pictures.Count - 1;
				ButtonPrevious.IsEnabled = SelectedPictureIndex > 0;
			}
		}

		/// <summary>
		/// Synced entries are read-only, so every editing control follows the selected entry's
		/// IsEditEnabled.
		/// </summary>
		private void SetIsEnabledPropertyOnCaptureInterfaceMenuButtons()
		{
			bool isEnabled = ContentCaptureInterface.IsEditEnabled;
			ButtonCamera.IsEnabled = isEnabled;
			MenuItemLibrary.IsEnabled = isEnabled;
			MenuItemAddMiscTag.IsEnabled = isEnabled;
			MenuItemReset.IsEnabled = isEnabled;
			MenuItemRemoveImage.IsEnabled = isEnabled;
		}

		/// <summary>
		/// Builds an unsaved entry, copying values from source when one is given. The room is
		/// copied only when ModulMaengel is on, and the marking only when location pinpointing is
		/// active. The default liable-member pair is looked up in the LiableMemberIds field,
		/// falling back to its first pair; if two pairs share a Key, SingleOrDefault throws. The
		/// liableMemberIds argument is what the new view model receives.
		/// </summary>
		private async Task<PictureShelfCaptureInterfaceViewModel> CreateNew(AnnotatedPicture source, List<Pair<int?>> liableMemberIds)
		{
			var p = new TemporaryAnnotatedPicture();
			var liableMemberId = LiableMemberIds.FirstOrDefault();
			if (source != null)
			{
				var info = await Context.DataSource.GetHomeScreenInfo();
				p.LiableMemberId = source.LiableMemberId;
				p.RoomIdentifier = info.ModulMaengel ? source.RoomIdentifier : "";
				p.SelectedMiscTagValues = new HashSet<string>(source.SelectedMiscTagValues);
				p.Text = source.Text;
				p.Marking = await Context.DataSource.IsLocationPinpointingOnPlanActiveAsync() ? source.Marking : null;
				liableMemberId = LiableMemberIds.SingleOrDefault(pa => pa.Key == p.LiableMemberId) ?? LiableMemberIds.FirstOrDefault();
			}
			var roomEditVM = new RoomEditViewModel(gcn, "Raum", ShelfState.RoomInfo, p.RoomIdentifier, ShelfState.GetPickerViewModel) { IsEnabled = RoomPickerViewModelBase.IsValidRoomInfo(ShelfState.RoomInfo) };
			
			var mems = ShelfState.Members.ToList();
			mems = mems.OrderBy(u => u.Name).ToList();
			// Inserted after sorting by name, so the "no selection" entry with Id 0 always comes
			// first.
			mems.Insert(0, new UserItem { Id = 0, Level = 0, Name = "Keine Auswahl", Role = "", ShortName = "Keine Auswahl", IsFirma = true });
			var col = new UserInfo { Users = mems.ToArray() };
			
			var treeMemVal = new Tree3Value<int?>(new Tree3Info.Field() { Access = Tree3Info.Field.AccEnum.ENABLED }, p.LiableMemberId);
			// Shows "Firma" when no liable-member pair was found.
			var treeMemEvm = new TreeMemberEditViewModel(context, treeMemVal, gcn, col, ShelfState.GetMemberPickerViewModel, liableMemberId == null ? "Firma" : liableMemberId.Title) { Value = p.LiableMemberId, IsEnabled = MemberPickerViewModelBase.IsValidUserInfo(col) };

			var vm = new PictureShelfCaptureInterfaceViewModel(Context, gcn, ShelfState, p, liableMemberIds,
				liableMemberId, roomEditVM, treeMemEvm, null, await Context.DataSource.UseReducedAnnoPicInterfaceInAppAsync());
			vm.ActivateInterface();
			return vm;
		}

		/// <summary>
		/// Saves only entries that already have a LocalPictureId. The first-annotated time is
		/// stamped once, on the first edit that has a picture.
		/// </summary>
		private async void vm_EditOccured(object sender, EventArgs e)
		{
			using (await Lock.LockAsync())
			{
				var vm = sender as PictureShelfCaptureInterfaceViewModel;
				if (vm != null && vm.TemporaryPicture != null && vm.TemporaryPicture.LocalPictureId != null)
				{
					if (vm.TemporaryPicture.FirstAnnotatedTimestamp == default(DateTime))
					{
						vm.TemporaryPicture.FirstAnnotatedTimestamp = DateTime.UtcNow;
					}
					await Save(vm.TemporaryPicture);
				}
			}
		}

		/// <summary>
		/// When a room is required, room info is valid and the entry has no room, a new entry is
		/// not inserted and an already stored one is deleted. Otherwise the entry is inserted with
		/// a fresh timestamp, or the stored record is updated field by field. Misc tags reach the
		/// shelf only on a passing save; changes are persisted in every case.
		/// </summary>
		private async Task Save(TemporaryAnnotatedPicture p)
		{
			var requiredCheckPassed = true;
			if (
				await Context.DataSource.IsFotoRoomRequiredAsync() && RoomPickerViewModelBase.IsValidRoomInfo(ShelfState.RoomInfo)
				&& string.IsNullOrEmpty(p.RoomIdentifier))
			{
				requiredCheckPassed = false;
			}
			var space = Context.CurrentSpace;
			var db = space.UnsyncedPictures;
			// Loads all records and matches on Id; duplicate Ids would make SingleOrDefault throw.
			var dbp = (await db.GetAllAsync()).SingleOrDefault(tp => tp.Id == p.Id);
			if (dbp == null)
			{
				if (requiredCheckPassed)
				{
					p.FirstAnnotatedTimestamp = DateTime.UtcNow;
					p.Id = await db.InsertAsync(p);	
				}
			}
			else
			{
				if (requiredCheckPassed)
				{
					dbp.LiableMemberId = p.LiableMemberId;
					dbp.RoomIdentifier = p.RoomIdentifier;
					dbp.Text = p.Text;
					dbp.LocalPictureId = p.LocalPictureId;
					dbp.SelectedMiscTagValues = p.SelectedMiscTagValues;
					dbp.Marking = p.Marking;
				}
				else
				{
					await db.DeleteAsync(dbp);
				}
			}
			if (requiredCheckPassed)
			{
				this.ShelfState.AddMiscTags(p.SelectedMiscTagValues);
			}
			await db.PersistChangesAsync();
		}

		/// <summary>
		/// Deletes only when a stored record with the same Id exists, then persists either way.
		/// </summary>
		private async Task Delete(TemporaryAnnotatedPicture p)
		{
			var space = Context.CurrentSpace;
			var db = space.UnsyncedPictures;
			var dbp = (await db.GetAllAsync()).SingleOrDefault(tp => tp.Id == p.Id);
			if (dbp!=null)
				await db.DeleteAsync(p);
			await db.PersistChangesAsync();
		}

		

		private async void MenuItemLibrary_Click(object sender, EventArgs e)
		{
			if (await CheckIsEditable())
			{
				ContentCaptureInterface.TakePictureFromLibrary();
				UpdateContentCaptureInterfaceList();
			}
		}
		
		/// <summary>
		/// The camera replaces the image of the current entry, so the user is warned and told to
		/// create a new entry instead if that is not wanted.
		/// </summary>
		private async void buttonCamera_Click(object sender, EventArgs e)
		{
			if (await CheckIsEditable() &&
			    await MessageBox.ShowAsync("Wenn Sie fortfahren, wird das Bild in diesem Eintrag durch das neue Bild ersetzt. " +
			                         "Sollte das nicht erwünscht sein, drücken Sie bitte hier \"Abbrechen\" und erstellen Sie stattdessen einen neuen Eintrag.",
			                         "Neues Bild aufnehmen", "OK", "Abbrechen", true) == MessageBoxResult.OK)
			{
				TakePictureFromCamera();
			}
		}

		/// <summary>
		/// Checks editability again because it is also called from outside, not only from the
		/// camera button.
		/// </summary>
		public async void TakePictureFromCamera()
		{
			if (await CheckIsEditable())
			{
				ContentCaptureInterface.TakePictureFromCamera();
				UpdateContentCaptureInterfaceList();
			}
		}

		private async void buttonMarking_Click(object sender, EventArgs e)
		{
			if (await CheckIsEditable())
			{
				ContentCaptureInterface.markingClick();
			}
		}

		/// <summary>
		/// A missing interface counts as not editable and also shows the synced-entry message.
		/// </summary>
		public async Task<bool> CheckIsEditable()
		{
			if (ContentCaptureInterface != null && ContentCaptureInterface.IsEditEnabled)
				return true;
			await MessageBox.ShowAsync("Das Bearbeiten von synchronisierten Einträgen ist nur auf dem Server möglich.",
				"Synchronisierter Eintrag", "OK", "", true);
			return false;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Detaches the handlers wired in the constructor, the marking button's handler if one is
		/// held, and the selected entry's edit handler.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposing) return;
			if (ButtonMarking != null)
			{
				ButtonMarking.Click -= buttonMarking_Click;
			}

			ButtonCamera.Click -= buttonCamera_Click;
			ButtonClone.Click -= ButtonClone_Click;
			ButtonPrevious.Click -= buttonPrevious_Click;
			ButtonNext.Click -= buttonNext_Click;
			MenuItemAddMiscTag.Click -= MenuItemAddMiscTag_Click;
			MenuItemLibrary.Click -= MenuItemLibrary_Click;
			MenuItemReset.Click -= MenuItemReset_Click;
			MenuItemRemoveImage.Click -= MenuItemRemoveImage_Click;
			ContentCaptureInterface.EditOccured -= vm_EditOccured;

			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SupressFinalize to
			// take this object off the finalization queue
			// and prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}
		
	}
}
