/*
 * Fragment that shows the file-tree list and keeps the list's first visible row in the view model
 * across pause and resume. It also reactivates the view model when its view state is restored
 * during a Back press.
 */
using System.Diagnostics;
using System.Runtime;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Cirrious.MvvmCross.Binding.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile.NorroTor.Views
{
	public class FileTreeListView : MvxFragment
	{
		View ourView;
		int index;

		public FileTreeListView() { }

		public override View OnCreateView(LayoutInflater inflater,
										  ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView(inflater, container, savedInstanceState);
			// With no container, nothing is inflated and ourView stays null, so OnPause and
			// OnResume also skip the scroll bookkeeping.
			if (container == null)
			{
				return null;
			}

			ourView = this.BindingInflate(Resource.Layout.FileTreeListPage, null);
			return ourView;
		}

		public override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
		}

		public override void OnViewStateRestored(Bundle savedInstanceState)
		{
			base.OnViewStateRestored(savedInstanceState);

			// Whether the restore came from Back is found by scanning the current call stack for a
			// frame whose text contains OnBackPressed. DoActivate runs only in that case.
			StackFrame[] sf = new StackTrace().GetFrames();
			bool done = false;
			foreach (StackFrame s in sf)
			{
				if (s.ToString().Contains("OnBackPressed"))
				{
					done = true;
					break;
				}
			}

			if (done) // got here through onback
			{
				((FileTreeListViewModel)ViewModel).DoActivate();
			}
		}

		public override void OnPause()
		{
			if (ourView != null)
			{
				SnagExListView LV = ourView.FindViewById<SnagExListView>(Resource.Id.FileTreeListView1);
				index = LV.FirstVisiblePosition;
				((FileTreeListViewModel)ViewModel).LVScrollIndex = index;
			}
			base.OnPause();
		}

		public override void OnResume()
		{
			base.OnResume();
			// set view to lvscrollindex
			if (ourView != null)
			{
				index = ((FileTreeListViewModel)ViewModel).LVScrollIndex;
				SnagExListView LV = ourView.FindViewById<SnagExListView>(Resource.Id.FileTreeListView1);
				// An empty list is left alone. A saved index past the last row, for example 12
				// when only 5 rows remain, falls back to the top.
				if(LV.Count > 0)
				{
                    if (LV.Count > index)
                    {
                        LV.SetSelectionFromTop(index, 0);
                    }
                    else
                    {
                        LV.SetSelectionFromTop(0, 0); // Array index out of range
                    }
				}

			}
		}
	}
}
