/*
 * Wraps one DiaryRecord as a row in the diary list. It turns the record's fields into display
 * strings, colours and a thumbnail, and hands edit, delete and duplicate actions to the parent
 * list or to callbacks the parent supplies. Each display property hides its value when the field's
 * access is none. The constructor subscribes to the record's ModifiedAsync event, and each change
 * refreshes the bindings and recomputes the view name and thumbnail. Dispose detaches that handler
 * again.
 */
using System;
using Android.Graphics;
using Android.OS;
using Java.Util;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels;
using System.Threading.Tasks;
using System.Windows.Input;
using Android.Content;
using System.Collections.Generic;
using System.Linq;

namespace Torbeno.Mobile.NorroTor
{
	public class DiaryListItemViewModel : PropertyChangedBase, IDisposable, ISwitchableView
	{
		DiaryEditViewModel EditViewModel;
		DiaryListViewModel _Parent;
		AppContext Context;
		IFragmentNavigationService FragmentNavigation;
		IComposedNavigationService Navigation;
		bool? _ItemChecked;
		/// <summary>
		/// Starts at 1 and is kept within 0 to 10 by the CountToCreate setter.
		/// </summary>
		int _countToCreate = 1;
		string _RowColor;
		Uri _ThumbUri;

		readonly Func<DiaryRecord, Task> delete;
		readonly Func<DiaryRecord, Task> duplicate;
		readonly Func<DiaryRecord, Task> applyMostRecentValues;
		Tree3Info tree3Info;
		HomePageInfo HPI;
		/// <summary>
		/// Kept so the view name can be read again each time the record changes, not only at
		/// construction.
		/// </summary>
		Func<string> GetViewName;

		public DiaryListViewModel Parent
		{
			get { return _Parent; }
			set { _Parent = value; NotifyOfPropertyChange(() => Parent); }
		}

		public DiaryRecord DiaryRec { get; protected set; }

		public int CountToCreate
		{
			get { return _countToCreate; }
			set
			{
				// Clamps instead of rejecting: setting 15 stores 10, setting -3 stores 0, and the
				// change is announced in every case.
				if (value > 10) { _countToCreate = 10; }
				else if (value < 0) { _countToCreate = 0; }
				else { _countToCreate = value; }
				NotifyOfPropertyChange(() => CountToCreate);
			}
		}


		public bool? ItemChecked
		{

			get { return _ItemChecked; }
			set
			{
				_ItemChecked = value; NotifyOfPropertyChange(() => ItemChecked);

			}
		}

		public string SiteViewName
		{
			get;
			set;
		}

		public string LiableContractor
		{
			get
			{
				// SingleOrDefault throws if two users share the id. An unknown id yields null,
				// which gives an empty string, as does a field with no access.
				var user = UserInfo.Users.SingleOrDefault(u => u.Id == DiaryRec.LiableMemberId.Value);
				if (user == null || DiaryRec.LiableMemberId.FieldInfo.Access == Tree3Info.Field.AccEnum.none) return "";

				return user.Name;
			}
		}

		public string Creator
		{
			get
			{
				var user = UserInfo.Users.SingleOrDefault(u => u.Id == DiaryRec.Creator.Value);

				if (user == null || DiaryRec.Creator.FieldInfo.Access == Tree3Info.Field.AccEnum.none) return "";

				// Unlike LiableContractor, this shows the user's short name.
				return user.ShortName;
			}
		}


		public string ChangedText
		{
			get
			{
				// Records not yet synced show "!" in the list.
				if (DiaryRec.Synced) { return ""; }
				return "!";
			}
		}


		public string RowColor
		{
			get { return _RowColor; }
			set { _RowColor = value; NotifyOfPropertyChange(() => RowColor); }
		}


		public string RoomId { get { return ""; } }

		public string Type
		{
			get
			{
				var id = DiaryRec.Type.Value;
				// Each option is a string array whose first entry is the numeric id and whose
				// second entry is the label. ToInt makes an entry that doesn't parse simply never
				// match.
				var option = DiaryRec.Type.FieldInfo.OptionValues.SingleOrDefault(o => ToInt(o[0]) == id);

				if (option == null || DiaryRec.Type.FieldInfo.Access == Tree3Info.Field.AccEnum.none) return "";

				return option[1];
			}
		}

		public DateTime? Date
		{
			get
			{
				var returnValue = DiaryRec.Date.Value;
				// A missing date and a date the user may not see both come back as null.
				if (!returnValue.HasValue || DiaryRec.Date.FieldInfo.Access == Tree3Info.Field.AccEnum.none) { returnValue = default(DateTime?); return returnValue; }
				return DiaryRec.Date.Value;
			}
		}

		public string DateShort
		{
			get
			{
				if (!DiaryRec.Date.Value.HasValue || DiaryRec.Date.FieldInfo.Access == Tree3Info.Field.AccEnum.none) return "";

				// For example, 3 March gives "03.03".
				return DiaryRec.Date.Value.Value.ToString("dd.MM");
			}
		}



		public string InternalId
		{
			get
			{
				// Records without an internal id yet show "Neu".
				if (!string.IsNullOrEmpty(DiaryRec.InternalId.Value)) return DiaryRec.InternalId.Value; return "Neu"; }
		}

		public Uri ThumbUri
		{
			get
			{
				return _ThumbUri;
			}
			set
			{
				_ThumbUri = value;
				NotifyOfPropertyChange(() => ThumbUri);
			}
		}

		public string NameShort { get { return ""; } }

		public string NameLong { get { return ""; } }

		/// <summary>
		/// Parses with int.TryParse, so "12" gives 12 while "x", "" or null give null.
		/// </summary>
		public static int? ToInt(string s)
		{
			int i;
			if (int.TryParse(s, out i)) return i;
			return null;
		}

		public string TypeColor
		{
			get
			{
				var id = DiaryRec.Type.Value;
				var option = DiaryRec.Type.FieldInfo.OptionValues.SingleOrDefault(o => ToInt(o[0]) == id);
				var ret = "White";
				// Removes the word "color", colons and semicolons from the third option entry, so
				// "color: red;" becomes "red". With no matching option the row uses White. Unlike
				// Type, this ignores field access.
				if (option != null) { ret = option[2].Replace("color", "").Replace(":", "").Replace(";", "").Trim(); }

				return ret;
			}
		}

		public string CreatorColor
		{
			get
			{
				var id = DiaryRec.Type.Value;
				var option = DiaryRec.Type.FieldInfo.OptionValues.SingleOrDefault(o => ToInt(o[0]) == id);
				string creatorColor;
				// Records created by the member in HPI get the first colour literal, and all
				// others get the second.
				if (DiaryRec.Creator.Value == HPI.MemberId)
				{
					creatorColor = "#BBB8BB";
				}
				else { creatorColor = "#727172"; }

				return creatorColor;
			}
		}

		protected UserInfo UserInfo { get; set; }

		public DiaryListItemViewModel(
			AppContext context,
			IComposedNavigationService navigation,
			IFragmentNavigationService fragmentNavigation,
			DiaryListViewModel parentViewModel,
			DiaryRecord diaryRec,
			UserInfo userInfo,
			Uri[] thumbUris,

			Func<DiaryRecord, Task> delete,
			Func<DiaryRecord, Task> duplicate,
			Func<DiaryRecord, Task> applyMostRecentValues,
			Func<string> getViewName,
			 Tree3Info ti, HomePageInfo hpi
		)
		{
			this.Context = context;
			this.FragmentNavigation = fragmentNavigation;
			this.Navigation = navigation;
			this.DiaryRec = diaryRec;
			this.UserInfo = userInfo;
			this.Parent = parentViewModel;

			this.delete = delete;
			this.duplicate = duplicate;
			this.applyMostRecentValues = applyMostRecentValues;
			tree3Info = ti;
			HPI = hpi;
			this.GetViewName = getViewName;
			// The row starts with the phone's background colour.
			RowColor = Context.PhoneBackgroundColor;

			SiteViewName = getViewName();

			// This subscription keeps the item reachable from the record until Dispose removes it.
			DiaryRec.ModifiedAsync += DiaryRecModifiedAsync;
		}

		private async Task DiaryRecModifiedAsync(object sender, EventArgs e)
		{
			NotifyOfPropertyChange("");
			// SetThumbUri is async void and not awaited, so the thumbnail can change after this
			// handler has returned.
			SiteViewName = GetViewName();
			SetThumbUri(this, GetViewName());
		}

		public async void SetThumbUri(DiaryListItemViewModel vm, string viewName)
		{
			var isExtendendBTBPicFieldsEnabled = await Context.DataSource.IsExtendendBTBPicFieldsEnabledAsync();
			var rec = vm.DiaryRec;

			// The type mapping lists the fields hidden for this record type; with no mapping
			// nothing is hidden.
			var typeMapping = tree3Info.FieldTypeMappings.Where(m => m.TypeId == rec.Type.Value.ToString()).FirstOrDefault();
			var hiddenFields = new List<string>();

			if (typeMapping != null) hiddenFields = typeMapping.HiddenFields.ToList();

			var images = new List<Tree3Value<ImageInfo>>();

			// Image1 to Image4 are candidates whenever they are accessible and not hidden. Image5
			// to Image12 count only when the data source reports the extended picture fields
			// enabled.
			if (rec.Image1.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image1.FieldInfo.Intern))) images.Add(rec.Image1);
			if (rec.Image2.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image2.FieldInfo.Intern))) images.Add(rec.Image2);
			if (rec.Image3.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image3.FieldInfo.Intern))) images.Add(rec.Image3);
			if (rec.Image4.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image4.FieldInfo.Intern))) images.Add(rec.Image4);

			if (isExtendendBTBPicFieldsEnabled)
			{
				if (rec.Image5.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image5.FieldInfo.Intern))) images.Add(rec.Image5);
				if (rec.Image6.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image6.FieldInfo.Intern))) images.Add(rec.Image6);
				if (rec.Image7.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image7.FieldInfo.Intern))) images.Add(rec.Image7);
				if (rec.Image8.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image8.FieldInfo.Intern))) images.Add(rec.Image8);
				if (rec.Image9.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image9.FieldInfo.Intern))) images.Add(rec.Image9);
				if (rec.Image10.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image10.FieldInfo.Intern))) images.Add(rec.Image10);
				if (rec.Image11.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image11.FieldInfo.Intern))) images.Add(rec.Image11);
				if (rec.Image12.FieldInfo.Access != Tree3Info.Field.AccEnum.none && !hiddenFields.Any(f => f.Equals(rec.Image12.FieldInfo.Intern))) images.Add(rec.Image12);
			}

			// The thumbnail comes from the first candidate, in field order, that holds an image
			// with a positive Id.
			var thumbImage = images.Select(iv => iv.Value).FirstOrDefault(i => i != null && i.Id > 0);

			if (thumbImage != null)
			{
				// The "Default" view asks for preview size 40, and any other view asks for 100.
				var thumbSize = viewName == "Default" ? 40 : 100;
				var thumbUri = Context.CurrentSpace.GetLocalUri(thumbImage.GetPreviewRelativePath(thumbSize));

				// Assigning only when the path differs avoids a change notification for the same
				// file. If GetLocalUri returns null, the previous thumbnail stays.
				if (thumbUri != null && (vm.ThumbUri == null || thumbUri.AbsolutePath != vm.ThumbUri.AbsolutePath)) vm.ThumbUri = thumbUri;
			}
			else { vm.ThumbUri = null; }
		}

		/// <summary>
		/// Guards Edit against a second call while the first is still awaiting the data source.
		/// </summary>
		bool Navigating;
		public async void Edit()
		{
			if (Navigating) return;

			// The parent's selection moves to this row before navigation starts.
			Parent.SelectedItem = this;
			Navigating = true;
			// The edit screen gets FlashRow as its callback, plus the same delete, duplicate and
			// apply callbacks this row was built with.
			EditViewModel = new DiaryEditViewModel(Context, FragmentNavigation, DiaryRec, FlashRow, delete, duplicate, applyMostRecentValues, tree3Info, null, HPI, await Context.DataSource.IsExtendendBTBPicFieldsEnabledAsync());
			FragmentNavigation.Go(EditViewModel);
			Navigating = false;
		}

		public async Task FlashRow()
		{
			// Only waits one second; nothing else is done.
			await Task.Delay(1000);
		}


		public async void Delete()
		{
			// Only records that exist solely on the device can be deleted. The delete callback
			// runs after the user confirms with OK, and only if one was supplied.
			if (DiaryRec.IsLocalOnly)
			{
				if ((await System.Windows.MessageBox.ShowAsync("Bitte bestätigen Sie das löschen mit OK", "", "OK", "", true) == System.Windows.MessageBoxResult.OK) && delete != null)
				{
					await delete(DiaryRec);
				}
			}
			else
			{
				// Synced records show a message instead of being deleted.
				System.Windows.MessageBox.Show("Synchronisierte Mängel können nicht gelöscht werden.");
			}
		}

		public async void Duplicate()
		{
			// Forwards to the duplicate callback given at construction.
			await duplicate(DiaryRec);
		}

		#region IDisposable Support
		public void Dispose()
		{
			Dispose(true);
		}

		void Dispose(bool disposing)
		{
			// Runs on every call, so the binding sees a null thumbnail.
			ThumbUri = null;

			if (disposing)
			{
				// Detaches from the record so later modifications no longer refresh this row.
				DiaryRec.ModifiedAsync -= DiaryRecModifiedAsync;
				GC.SuppressFinalize(this);

			}

		}
		#endregion

		/// <summary>
		/// Each read creates a new command bound to Edit.
		/// </summary>
		public ICommand EditCommand { get { return new MvxCommand(Edit); } }

	}

}
