/*
 * Hosts the file-tree screens as fragments inside one activity, pairing each view model type with
 * the fragment built for it. It also intercepts Back so the file-tree list can clear a search or
 * settle a tab change before the activity handles the press.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Torbeno.Mobile.Platform;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.ViewModels.SnagList;

namespace Torbeno.Mobile.NorroTor.Views
{
	[Activity(Label = "NorroTor", Exported = true)]
	public class FileTreeContainerView : MvxActivityFragmentHost
	{
		public FileTreeContainerView()
		{
            Register<FileTreeListViewModel>(() => new FileTreeListView());
            Register<FileTreeImageViewModel>(() => new FileTreeImageView());
			Register<RoomPickerViewModel>(() => new RoomPickerView());
			Register<MemberPickerViewModel>(() => new MemberPickerView());
			Register<FilterListViewModel>(() => new FilterListView());
			Register<QRCodeScanViewModel>(() => new QRCodeScanView());
		}
		protected override void OnCreate(Bundle bundle)
		{
			ViewId = Resource.Layout.fileTreeContainer;
			FragmentHostId = Resource.Id.fragmentHost;
			base.OnCreate(bundle);
		}
		/// <summary>
		/// Not read anywhere in the app.
		/// </summary>
		public bool dontinflate { get; set; }

		/// <summary>
		/// Back first clears a non-empty search and stops there. At navigation level 1 it runs
		/// TabCheck and goes back only if GetTabChangedVal reports false. At any other level, or
		/// for any other view model, the default Back runs.
		/// </summary>
		public override void OnBackPressed()
		{
			// The as-cast yields null for a missing or non-frame view model, and such a view model
			// falls through to the default branch.
			FrameViewModelBase v = VM as FrameViewModelBase;
			if (v is FileTreeListViewModel)
			{
				if (!string.IsNullOrEmpty(((FileTreeListViewModel)v).SearchText))
				{
					((FileTreeListViewModel)v).SearchText = "";
					((FileTreeListViewModel)v).ValueSearch_Changed();
					return; // don't process event!
				}
				if (((FileTreeListViewModel)v).GetNavLevel() == 1)
				{
					((FileTreeListViewModel)v).TabCheck();
					if (!((FileTreeListViewModel)v).GetTabChangedVal())
					{
						base.OnBackPressed();
					}
				}
				else
				{
					base.OnBackPressed();
					return;
				}
			}
			else
			{
				base.OnBackPressed();
			}
		}
	}
}
