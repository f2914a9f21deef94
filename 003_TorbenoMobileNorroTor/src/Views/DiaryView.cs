/*
 * Hosts the diary screens in one Android activity and keeps their list scroll positions across
 * pauses. The activity registers, per view model type, a factory that builds the matching
 * fragment. Its back handling asks the current frame view model whether it may go home before
 * leaving. The list and edit fragments inflate a bound layout and keep its root. On pause they
 * write the list's first visible row into their view model's LVScrollIndex, and on resume they
 * read it back and scroll there, so the view model is the shared state that outlives each fragment
 * view.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;

using Android.OS;
using Android.App;
using Android.Views;
using Android.Widget;
using DeapExtensions.Binding.Droid.Views;

using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Binding.Droid.Views;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Cirrious.MvvmCross.Droid.Fragging;
using Android.Text.Method;
using Android.Runtime;
using Cirrious.CrossCore.Droid.Platform;

using System.Net.NetworkInformation;
using Android;

using Android.Graphics.Drawables.Shapes;
using Android.Graphics.Drawables;
using Android.Graphics;
using Torbeno.Mobile.NorroTor.ViewModels;
using Android.Content;
using Android.Text;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Fragment host activity for the diary; its constructor fills the factory registrations before
    /// OnCreate sets the layout and the frame the fragments go into.
    /// </summary>
    [Activity(Label = "NorroTor", Exported = true)]
	public class DiaryListContainerView : Torbeno.Mobile.Platform.MvxActivityFragmentHost
	{
		//------------------------------------------------------------------
		public DiaryListContainerView()
		{
			// Each lambda builds a new fragment only when invoked, so no fragment exists yet after
			// the constructor.
			Register(typeof(DiaryListViewModel), () => new DiaryListView());
			Register(typeof(DiaryCopyListViewModel), () => new DiaryCopyListView());
			Register (typeof(DiaryEditViewModel), () => new DiaryEditView ());
			Register (typeof(Torbeno.Mobile.NorroTor.ViewModels.Tree3.ImageViewModel), () => new SnagImageView ());

            Register(typeof(Torbeno.Mobile.ViewModels.SnagList.DiaryFilterListViewModel), () => new FilterListView());
        }
        //------------------------------------------------------------------------------
        protected override void OnCreate(Android.OS.Bundle bundle)
        {
			// Both ids are assigned before base.OnCreate, so they are already set while the base
			// implementation runs.
			ViewId = Resource.Layout.DiaryListContainerView;
			FragmentHostId = Resource.Id.content_frame_Diary;

			base.OnCreate(bundle);
		}
        //------------------------------------------------------------------------------
        /// <summary>
        /// Back-Button des Android-Endgerätes
        /// </summary>
        public override void OnBackPressed()
        {
            // hier wird abgefragt, ob es sich eventuell um eine SLideShowView handelt
            bool isHome = false;

            // Only a FrameViewModelBase can allow going home; for any other view model, or none,
            // vm is null and isHome stays false.
            Torbeno.Mobile.NorroTor.ViewModels.FrameViewModelBase vm  = this.VM as Torbeno.Mobile.NorroTor.ViewModels.FrameViewModelBase;
            if(vm != null)
            {
                isHome = vm.CanGoHome;
            }
            
            // Going home leaves this activity: back goes to the parent activity when there is one,
            // otherwise to the base handling.
            if (isHome)
            { 
                // das springt zur Activity zurück
				if (Parent == null)
                    base.OnBackPressed();
                else
					Parent.OnBackPressed();
            }
            // wenn es eine SlideShowView ist, dann den Stack auf PictureShelfHomeView setzen
            else
            {
                // Not going home keeps this activity open: the current view model gets SetActive,
                // and an edit view model also gets ReloadParent; the base back handling runs only
                // when there is no frame view model.
                if (vm != null)
                {
                    vm.SetActive();

                    if (vm is Torbeno.Mobile.NorroTor.ViewModels.DiaryEditViewModel)
                        ((Torbeno.Mobile.NorroTor.ViewModels.DiaryEditViewModel)vm).ReloadParent();
                }
                else
                    base.OnBackPressed();

                return;
            }
        }
	}
    //---------------------------------------
    public class DiaryListView : Cirrious.MvvmCross.Droid.Fragging.Fragments.MvxFragment
    {
        /// <summary>
        /// Root of the inflated layout; it is null until OnCreateView runs, which is what the null
        /// checks in OnPause and OnResume test.
        /// </summary>
        View thisView;
        int index;


        /// <summary>
        /// erstmaliges Aufbauen des Fragments
        /// </summary>
        /// <param name="inflater"></param>
        /// <param name="container"></param>
        /// <param name="savedInstanceState"></param>
        /// <returns></returns>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            // BindingInflate builds the layout bound to this fragment's view model; the null
            // parent leaves it unattached, since the view returned from OnCreateView is attached
            // by the fragment manager.
            thisView = this.BindingInflate(Resource.Layout.DiaryListView, null);

            return thisView;
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// NoInlining keeps this method as its own frame on the stack that the loop below walks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnViewStateRestored(Bundle savedInstanceState)
        {
            base.OnViewStateRestored(savedInstanceState);

            // StackFrame.ToString includes the method name, so the loop stops at the first frame
            // of an OnBackPressed call anywhere up the stack.
            foreach (StackFrame f in new StackTrace().GetFrames())
            {
                if (f.ToString().Contains("OnBackPressed"))
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Wird aufgerufen, bevor die Activity (von dem Fragment) in den Hintergrund wechselt; dementsprechend werden auch die Scrollwerte
        /// herausgequeriet und sichergestellt
        /// </summary>
        public override void OnPause()
        {
            if (thisView != null)
            {
                BindableGroupListView LV = thisView.FindViewById<BindableGroupListView>(Resource.Id.be_listView);

                // FirstVisiblePosition is the adapter index of the top shown row, e.g. 12 when
                // rows 0 to 11 are scrolled away; keeping it in the view model lets it survive the
                // view.
                index = LV.FirstVisiblePosition;
                DiaryListViewModel vm = (DiaryListViewModel)this.ViewModel;
                vm.LVScrollIndex = index;
            }

            base.OnPause();
        }
        /// <summary>
        /// Stellt den Wert der ListView-Scrollposition wieder her, wenn der (Main)Context wiederkehrt; siehe auch OnCreateView
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            if (thisView != null)
            {
                DiaryListViewModel vm = (DiaryListViewModel)this.ViewModel;

                index = vm.LVScrollIndex;

                BindableGroupListView LV = thisView.FindViewById<BindableGroupListView>(Resource.Id.be_listView);
                // An empty list selects nothing and leaves the stored index for a later resume; an
                // index past the end, e.g. 30 with 20 rows, falls back to the first row.
                if (LV.Count > 0)
                {
                    // Offset 0 puts that row flush with the top edge, so only the row is restored,
                    // not a partial scroll within it.
                    if (LV.Count > index)
                        LV.SetSelectionFromTop(index, 0);
                    else
                        LV.SetSelectionFromTop(0, 0);
                }
            }
        }
    }
    //---------------------------------------
    public class DiaryEditView : Cirrious.MvvmCross.Droid.Fragging.Fragments.MvxFragment
    {
        View thisView;

        int index;

        /// <summary>
        /// Edit list looked up once at creation to enable focusable rows; OnPause and OnResume look
        /// it up again by the same id.
        /// </summary>
        SnagEditExListView slv;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            thisView = this.BindingInflate(Resource.Layout.DiaryEditView, null);

            slv = thisView.FindViewById<SnagEditExListView>(Resource.Id.slv_listView);
            // ItemsCanFocus lets child views inside the rows take focus, not only the rows
            // themselves.
            slv.ItemsCanFocus = true;

            return thisView;
        }

        /// <summary>
        /// Wird aufgerufen, bevor die Activity (von dem Fragment) in den Hintergrund wechselt; dementsprechend werden auch die Scrollwerte
        /// herausgequeriet und sichergestellt
        /// </summary>
        public override void OnPause()
        {
            if (thisView != null)
            {
                SnagEditExListView LV = thisView.FindViewById<SnagEditExListView>(Resource.Id.slv_listView);

                // Same scroll saving as in DiaryListView, with the edit view model's LVScrollIndex
                // as the shared store.
                index = LV.FirstVisiblePosition;
                DiaryEditViewModel vm = (DiaryEditViewModel)this.ViewModel;
                vm.LVScrollIndex = index;
            }

            base.OnPause();
        }
        /// <summary>
        /// Stellt den Wert der ListView-Scrollposition wieder her, wenn der (Main)Context wiederkehrt; siehe auch OnCreateView
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            if (thisView != null)
            {
                DiaryEditViewModel vm = (DiaryEditViewModel)this.ViewModel;

                index = vm.LVScrollIndex;

                SnagEditExListView LV = thisView.FindViewById<SnagEditExListView>(Resource.Id.slv_listView);
                // Same bounds check as the list: restore when the index is inside the list, use
                // the top row otherwise, and do nothing when the list is empty.
                if (LV.Count > 0)
                {
                    if (LV.Count > index)
                        LV.SetSelectionFromTop(index, 0);
                    else
                        LV.SetSelectionFromTop(0, 0);
                }
            }
        }
    }
    //---------------------------------------
    public class DiaryCopyListView : Cirrious.MvvmCross.Droid.Fragging.Fragments.MvxFragment
    {
        View thisView;

        /// <summary>
        /// erstmaliges Aufbauen des Fragments
        /// </summary>
        /// <param name="inflater"></param>
        /// <param name="container"></param>
        /// <param name="savedInstanceState"></param>
        /// <returns></returns>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            // The copy list layout is bound and kept like the diary list, but this fragment saves
            // no scroll position.
            thisView = this.BindingInflate(Resource.Layout.DiaryCopyListView, null);

            return thisView;
        }
        /// <summary>
        /// Save Instance State
        /// </summary>
        /// <param name="outState"></param>
        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnViewStateRestored(Bundle savedInstanceState)
        {
            base.OnViewStateRestored(savedInstanceState);

            // Same stack walk as in DiaryListView, stopping at the first frame that names
            // OnBackPressed.
            foreach (StackFrame f in new StackTrace().GetFrames())
            {
                if (f.ToString().Contains("OnBackPressed"))
                {
                    break;
                }
            }
        }
    }
}
