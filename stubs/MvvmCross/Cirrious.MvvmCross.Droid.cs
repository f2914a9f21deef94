// Stand-in for MvvmCross 3 (Cirrious.MvvmCross.Droid): the Android set-up, the view-model activities and fragments.
using System;
using System.Collections.Generic;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using Cirrious.CrossCore.Droid;
using Cirrious.CrossCore.IoC;
using Cirrious.CrossCore.Platform;
using Cirrious.MvvmCross.Binding.Bindings.Target.Construction;
using Cirrious.MvvmCross.ViewModels;

namespace Cirrious.MvvmCross.Droid.Platform
{
    public abstract class MvxAndroidSetup : IMvxAndroidGlobals
    {
        protected MvxAndroidSetup(Context applicationContext)
        {
            ApplicationContext = applicationContext;
        }

        public Context ApplicationContext { get; private set; }

        protected abstract IMvxApplication CreateApp();

        protected virtual void FillTargetFactories(IMvxTargetBindingFactoryRegistry registry)
        {
        }

        // A new list on every read: overrides add to it.
        protected virtual List<Assembly> ValueConverterAssemblies
        {
            get { return new List<Assembly> { GetType().Assembly }; }
        }

        protected virtual void FillViewTypes(IMvxTypeCache<View> cache)
        {
        }

        protected virtual void InitializeViewLookup()
        {
        }

        protected virtual IMvxTrace CreateDebugTrace()
        {
            return new MvxDebugTrace();
        }
    }
}

namespace Cirrious.MvvmCross.Droid.Views
{
    public abstract class MvxActivity : Activity
    {
        public IMvxViewModel ViewModel { get; set; }

        protected virtual void OnViewModelSet()
        {
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Needs the set-up and the view-model loader, which then set ViewModel and call OnViewModelSet.
            throw new NotImplementedException();
        }

        public override void SetContentView(int layoutResID)
        {
            // Needs the binding engine: the layout is inflated bound to ViewModel.
            throw new NotImplementedException();
        }
    }

    public abstract class MvxSplashScreenActivity : MvxActivity
    {
        private readonly int _resourceId;

        protected MvxSplashScreenActivity(int resourceId)
        {
            _resourceId = resourceId;
        }

        protected override void OnCreate(Bundle bundle)
        {
            // Needs the set-up, which shows _resourceId while it runs and then starts the app.
            throw new NotImplementedException();
        }
    }

    public abstract class MvxTabActivity : TabActivity
    {
        public IMvxViewModel ViewModel { get; set; }

        protected virtual void OnViewModelSet()
        {
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Needs the set-up and the view-model loader, which then set ViewModel and call OnViewModelSet.
            throw new NotImplementedException();
        }

        public override void SetContentView(int layoutResID)
        {
            // Needs the binding engine: the layout is inflated bound to ViewModel.
            throw new NotImplementedException();
        }

        // An intent for a tab's child activity that hands it this very view model.
        public Intent CreateIntentFor(IMvxViewModel subViewModel)
        {
            // Needs the views container lookup and the child view-model cache.
            throw new NotImplementedException();
        }
    }
}

namespace Cirrious.MvvmCross.Droid.Fragging
{
    public abstract class MvxFragmentActivity : FragmentActivity
    {
        public IMvxViewModel ViewModel { get; set; }

        protected virtual void OnViewModelSet()
        {
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Needs the set-up and the view-model loader, which then set ViewModel and call OnViewModelSet.
            throw new NotImplementedException();
        }

        public override void SetContentView(int layoutResID)
        {
            // Needs the binding engine: the layout is inflated bound to ViewModel.
            throw new NotImplementedException();
        }
    }
}

namespace Cirrious.MvvmCross.Droid.Fragging.Fragments
{
    public class MvxFragment : Fragment
    {
        // Set by the host before the fragment is attached; BindingInflate binds to it.
        public IMvxViewModel ViewModel { get; set; }

        public View BindingInflate(int resourceId, ViewGroup root, bool attachToRoot = false)
        {
            // Needs the binding engine.
            throw new NotImplementedException();
        }
    }
}
