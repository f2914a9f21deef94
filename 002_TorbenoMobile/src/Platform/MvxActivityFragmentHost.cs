/*
 * An Android activity that shows one fragment at a time for the active screen of a FrameScreen
 * view model. Subclasses set ViewId and FragmentHostId and register a fragment factory per screen
 * type. When the frame view model is set, and on every later PropertyChanged from it, the active
 * screen is activated and a newly built fragment replaces the current one. Back presses go to the
 * frame view model of the shown fragment, which decides between navigating inside the frame and
 * leaving the activity.
 */
using System;
using System.Collections.Generic;
using AndroidX.Fragment.App;
using Android.OS;
using Android.Widget;
using Cirrious.MvvmCross.Droid.Fragging;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.ViewModels;

namespace Torbeno.Mobile.Platform
{
    public class MvxActivityFragmentHost : MvxFragmentActivity, IFragmentHost
    {
        /// <summary>
        /// This must be set before OnCreate, because SetContentView uses it. FragmentHostId must
        /// name a container inside that layout.
        /// </summary>
        protected int ViewId { get; set; }
        protected int FragmentHostId { get; set; }

        protected MvxActivityFragmentHost()
        {
        } 
        
        private AndroidX.Fragment.App.Fragment _currentFragment;
        private readonly Dictionary<Type, Func<MvxFragment>> lookup = new Dictionary<Type, Func<MvxFragment>>();

        public IMvxViewModel VM { get => _vm; set => _vm = value; }

        /// <summary>
        /// Lookup is by exact runtime type, so a subclass of a registered screen type is not found.
        /// Registering the same type twice throws ArgumentException from Dictionary.Add.
        /// </summary>
        public void Register(Type viewModelType, Func<MvxFragment> fragmentFactory)
        {
            lookup.Add(viewModelType, fragmentFactory);
        }

        public void Register<TViewModel>(Func<MvxFragment> fragmentFactory)
        {
            Register(typeof(TViewModel), fragmentFactory);
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            this.SetContentView(ViewId);
        }

        /// <summary>
        /// Any property change, even one unrelated to Active, rebuilds the fragment for the active
        /// screen.
        /// </summary>
        protected void OnContentViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var frameScreen = (NorroTor.FrameScreen)sender;
            ActivateContent(frameScreen);
        }

        /// <summary>
        /// Unsubscribing first means a repeated call cannot attach the handler twice. A view model
        /// that is not a FrameScreen throws InvalidCastException here.
        /// </summary>
        protected override void OnViewModelSet()
        {
            var frameScreen = (NorroTor.FrameScreen)ViewModel;

            frameScreen.PropertyChanged -= OnContentViewModelChanged;
            frameScreen.PropertyChanged += OnContentViewModelChanged;
            ActivateContent(frameScreen);
        }

        protected override void OnDestroy()
        {
            // A soft cast is used so that destroying with a null or different view model does not
            // throw.
            var frameScreen = ViewModel as NorroTor.FrameScreen;
            if (frameScreen != null)
                frameScreen.PropertyChanged -= OnContentViewModelChanged;
            base.OnDestroy();
        }

        /// <summary>
        /// With no active screen nothing changes. Otherwise the screen is activated before its
        /// fragment is shown.
        /// </summary>
        protected void ActivateContent(NorroTor.FrameScreen containerViewModel)
        {
            var screen = (Screen)containerViewModel.Active;
            if(screen != null)
            {
                var activatableScreen = screen as IActivate;
                if (activatableScreen != null)
                    activatableScreen.Activate();

                Show(screen);
            }
        }

        private IMvxViewModel _vm;
        /// <summary>
        /// A fresh fragment is built from the registered factory and bound to the screen, and its
        /// view model becomes VM for back handling. The old fragment is removed and the new one
        /// added in two separate transactions, both committed with state loss allowed so they do
        /// not throw after state is saved. The method returns true or throws.
        /// </summary>
        public bool Show(Screen screen)
        {
            Func<MvxFragment> factory;
            Type type = screen.GetType();
            if (!this.lookup.TryGetValue(type, out factory))
                throw new InvalidOperationException("No fragment registered for view model type: " + type.FullName);

            MvxFragment fragment = factory();
            fragment.ViewModel = screen;

            VM = fragment.ViewModel;

            var fragmentManager = SupportFragmentManager;
            var hideTransaction = fragmentManager.BeginTransaction();
            if (_currentFragment != null)
                hideTransaction.Remove(_currentFragment);
            hideTransaction.CommitAllowingStateLoss();

            var showTransaction = fragmentManager.BeginTransaction();
            showTransaction.Add(FragmentHostId, fragment);

            showTransaction.CommitAllowingStateLoss();
            _currentFragment =  fragment;

            return true;
        }

        /// <summary>
        /// When the shown view model can go home, the back press goes to the parent activity if
        /// there is one, or to the default handling. Otherwise the view model's SetActive is
        /// called. If VM is not a FrameViewModelBase, default back handling applies.
        /// </summary>
        public override void OnBackPressed()
        {
            NorroTor.ViewModels.FrameViewModelBase vm = VM as NorroTor.ViewModels.FrameViewModelBase;
            if (vm != null && vm.CanGoHome)
            {
                if (Parent == null)
                    base.OnBackPressed();
                else
                    Parent.OnBackPressed();
            }
            else
            {
                if (vm != null)
                    vm.SetActive();
                else
                    base.OnBackPressed();
            }
        }
    }
}
