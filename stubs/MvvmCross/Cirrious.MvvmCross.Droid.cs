// Stand-in for MvvmCross 3 (Cirrious.MvvmCross.Droid): the Android set-up, the view-model activities and fragments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Core;
using Cirrious.CrossCore.Droid;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.CrossCore.Droid.Views;
using Cirrious.CrossCore.Exceptions;
using Cirrious.CrossCore.IoC;
using Cirrious.CrossCore.Platform;
using Cirrious.MvvmCross.Binding.Binders;
using Cirrious.MvvmCross.Binding.Bindings.Target.Construction;
using Cirrious.MvvmCross.Binding.Droid.Binders;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Binding.Droid.Views;
using Cirrious.MvvmCross.Droid.Platform;
using Cirrious.MvvmCross.Droid.Views;
using Cirrious.MvvmCross.ViewModels;
using Cirrious.MvvmCross.Views;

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

        // The Android widgets, the binding views and the app's own views.
        protected virtual void FillViewTypes(IMvxTypeCache<View> cache)
        {
            cache.AddAssembly(typeof(View).Assembly);
            cache.AddAssembly(typeof(MvxListView).Assembly);
            cache.AddAssembly(GetType().Assembly);
        }

        protected virtual void InitializeViewLookup()
        {
        }

        protected virtual IMvxTrace CreateDebugTrace()
        {
            return new MvxDebugTrace();
        }

        // The start sequence, in the order its parts need each other; run once by MvxAndroidSetupSingleton.
        internal void Initialize()
        {
            Mvx.RegisterSingleton<IMvxTrace>(CreateDebugTrace());
            Mvx.RegisterSingleton<IMvxAndroidGlobals>(this);
            Mvx.RegisterSingleton<IMvxMainThreadDispatcher>(new MvxAndroidMainThreadDispatcher());
            Mvx.RegisterSingleton<IMvxAndroidCurrentTopActivity>(MvxAndroidCurrentTopActivity.Instance);

            var app = CreateApp();
            Mvx.RegisterSingleton<IMvxApplication>(app);
            app.Initialize();

            Mvx.RegisterSingleton<IMvxViewsContainer>(new MvxViewsContainer());
            InitializeViewLookup();

            // The registry keeps the standard targets apart, so the app's registrations win.
            var registry = new MvxTargetBindingFactoryRegistry();
            Mvx.RegisterSingleton<IMvxTargetBindingFactoryRegistry>(registry);
            FillTargetFactories(registry);

            var converters = new MvxValueConverterRegistry();
            converters.AddOrOverwriteFrom(ValueConverterAssemblies);
            Mvx.RegisterSingleton<IMvxValueConverterLookup>(converters);

            var viewTypes = new MvxTypeCache<View>();
            Mvx.RegisterSingleton<IMvxTypeCache<View>>(viewTypes);
            FillViewTypes(viewTypes);

            Mvx.RegisterSingleton<IMvxViewModelLoader>(new MvxViewModelLoader());
            Mvx.RegisterSingleton<IMvxViewDispatcher>(new MvxAndroidViewPresenter());
        }
    }

    // The one set-up of the process: the app's MvxAndroidSetup subclass, found by reflection.
    internal static class MvxAndroidSetupSingleton
    {
        private static readonly object Lock = new object();
        private static MvxAndroidSetup _setup;

        // Callers that come while the set-up runs wait for it.
        public static MvxAndroidSetup EnsureInitialized(Context context)
        {
            lock (Lock)
            {
                if (_setup == null)
                {
                    var setupType = FindSetupType(context.GetType().Assembly);
                    var setup = (MvxAndroidSetup)Activator.CreateInstance(setupType, context.ApplicationContext);
                    setup.Initialize();
                    _setup = setup;
                }
                return _setup;
            }
        }

        // The starting activity's assembly first, then every loaded assembly.
        private static Type FindSetupType(Assembly activityAssembly)
        {
            var candidates = SetupTypes(activityAssembly).ToList();
            if (candidates.Count == 0)
                candidates = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(SetupTypes).Distinct().ToList();
            if (candidates.Count != 1)
                throw new MvxException("Expected one MvxAndroidSetup subclass, found " + candidates.Count + ": " + string.Join(", ", candidates.Select(t => t.FullName)));
            return candidates[0];
        }

        private static IEnumerable<Type> SetupTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t => !t.IsAbstract && typeof(MvxAndroidSetup).IsAssignableFrom(t));
        }
    }
}

namespace Cirrious.MvvmCross.Droid.Views
{
    // Runs inline on the main looper's thread, otherwise posts in order; an exception of posted
    // work is traced and does not end the looper.
    internal sealed class MvxAndroidMainThreadDispatcher : IMvxMainThreadDispatcher
    {
        public bool RequestMainThreadAction(Action action)
        {
            var looper = Looper.MainLooper;
            if (looper.IsCurrentThread)
                action();
            else
                new Handler(looper).Post(() => ExceptionMaskedAction(action));
            return true;
        }

        private static void ExceptionMaskedAction(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                MvxTrace.Error("Exception masked on the main thread: {0}", exception);
            }
        }
    }

    // Shows a view-model request as its view's activity, started from the top activity.
    internal sealed class MvxAndroidViewPresenter : IMvxViewDispatcher
    {
        public bool ShowViewModel(MvxViewModelRequest request)
        {
            return Mvx.Resolve<IMvxMainThreadDispatcher>().RequestMainThreadAction(() =>
            {
                Context context = MvxAndroidCurrentTopActivity.Instance.Activity ?? Mvx.Resolve<IMvxAndroidGlobals>().ApplicationContext;
                context.StartActivity(MvxActivityHelper.CreateIntent(context, request.ViewModelType));
            });
        }
    }

    // What the Mvx activities share: intents for view models, loading the view model in OnCreate,
    // the top-activity tracker, activity results and inflating bound layouts.
    internal static class MvxActivityHelper
    {
        private const string LaunchDataKey = "MvxLaunchData";
        private const string SubViewModelKey = "MvxSubViewModelKey";

        // View models handed to child activities by CreateIntentFor. An entry is kept, weakly,
        // after it is read: a tab host may create the child again from the same intent.
        private static readonly object Lock = new object();
        private static readonly Dictionary<int, WeakReference<IMvxViewModel>> SubViewModels = new Dictionary<int, WeakReference<IMvxViewModel>>();
        private static int _nextKey;

        private static MvxViewsContainer ViewsContainer
        {
            get { return (MvxViewsContainer)Mvx.Resolve<IMvxViewsContainer>(); }
        }

        public static Intent CreateIntent(Context context, Type viewModelType)
        {
            var intent = new Intent(context, ViewsContainer.GetViewType(viewModelType));
            intent.PutExtra(LaunchDataKey, viewModelType.AssemblyQualifiedName);
            return intent;
        }

        public static Intent CreateIntentFor(Context context, IMvxViewModel viewModel)
        {
            var intent = CreateIntent(context, viewModel.GetType());
            int key;
            lock (Lock)
            {
                key = ++_nextKey;
                SubViewModels[key] = new WeakReference<IMvxViewModel>(viewModel);
            }
            intent.PutExtra(SubViewModelKey, key.ToString(CultureInfo.InvariantCulture));
            return intent;
        }

        // The handed-over instance, else a new one from the request, else (started without a
        // request, as by a deep link) one for the view model the views container maps to this view.
        public static IMvxViewModel LoadViewModel(Activity activity)
        {
            MvxAndroidSetupSingleton.EnsureInitialized(activity);
            var intent = activity.Intent;
            var key = intent == null ? null : intent.GetStringExtra(SubViewModelKey);
            if (key != null)
            {
                lock (Lock)
                {
                    WeakReference<IMvxViewModel> entry;
                    IMvxViewModel handedOver;
                    if (SubViewModels.TryGetValue(int.Parse(key, CultureInfo.InvariantCulture), out entry) && entry.TryGetTarget(out handedOver))
                        return handedOver;
                }
            }
            var typeName = intent == null ? null : intent.GetStringExtra(LaunchDataKey);
            var viewModelType = typeName != null ? Type.GetType(typeName, true) : ViewsContainer.GetViewModelType(activity.GetType());
            return Mvx.Resolve<IMvxViewModelLoader>().LoadViewModel(new MvxViewModelRequest(viewModelType));
        }

        public static void OnCreateOrResume(Activity activity)
        {
            MvxAndroidCurrentTopActivity.Instance.OnCreateOrResume(activity);
        }

        public static void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            MvxIntentResultSource.OnResult(new MvxIntentResultEventArgs(requestCode, resultCode, data));
        }

        // Inflated by a clone of the inflater that knows the MvvmCross view names; its context (the
        // activity) is the views' Context. Only the new views are bound, then attached if asked.
        public static View BindingInflate(LayoutInflater inflater, int resourceId, ViewGroup root, bool attachToRoot, object dataContext)
        {
            var view = MvxAndroidViewFactory.BindingInflater(inflater).Inflate(resourceId, root, false);
            MvxBindingEngine.Bind(view, dataContext);
            if (root == null || !attachToRoot)
                return view;
            root.AddView(view);
            return root;
        }
    }

    public abstract class MvxActivity : Activity
    {
        public IMvxViewModel ViewModel { get; set; }

        protected virtual void OnViewModelSet()
        {
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            MvxActivityHelper.OnCreateOrResume(this);
            ViewModel = LoadViewModel();
            OnViewModelSet();
        }

        internal virtual IMvxViewModel LoadViewModel()
        {
            return MvxActivityHelper.LoadViewModel(this);
        }

        protected override void OnResume()
        {
            base.OnResume();
            MvxActivityHelper.OnCreateOrResume(this);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            MvxActivityHelper.OnActivityResult(requestCode, resultCode, data);
        }

        public override void SetContentView(int layoutResID)
        {
            SetContentView(MvxActivityHelper.BindingInflate(LayoutInflater, layoutResID, null, false, ViewModel));
        }
    }

    // Shows its layout while the set-up runs on a worker thread, then starts the app's start view model.
    public abstract class MvxSplashScreenActivity : MvxActivity
    {
        private readonly int _resourceId;

        protected MvxSplashScreenActivity(int resourceId)
        {
            _resourceId = resourceId;
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(_resourceId);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                MvxAndroidSetupSingleton.EnsureInitialized(this);
                RunOnUiThread(() => Mvx.Resolve<IMvxAppStart>().Start());
            });
        }

        internal override IMvxViewModel LoadViewModel()
        {
            return new MvxNullViewModel();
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
            MvxActivityHelper.OnCreateOrResume(this);
            ViewModel = MvxActivityHelper.LoadViewModel(this);
            OnViewModelSet();
        }

        protected override void OnResume()
        {
            base.OnResume();
            MvxActivityHelper.OnCreateOrResume(this);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            MvxActivityHelper.OnActivityResult(requestCode, resultCode, data);
        }

        public override void SetContentView(int layoutResID)
        {
            SetContentView(MvxActivityHelper.BindingInflate(LayoutInflater, layoutResID, null, false, ViewModel));
        }

        // An intent for a tab's child activity that hands it this very view model.
        public Intent CreateIntentFor(IMvxViewModel subViewModel)
        {
            return MvxActivityHelper.CreateIntentFor(this, subViewModel);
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
            MvxActivityHelper.OnCreateOrResume(this);
            ViewModel = MvxActivityHelper.LoadViewModel(this);
            OnViewModelSet();
        }

        protected override void OnResume()
        {
            base.OnResume();
            MvxActivityHelper.OnCreateOrResume(this);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            MvxActivityHelper.OnActivityResult(requestCode, resultCode, data);
        }

        public override void SetContentView(int layoutResID)
        {
            SetContentView(MvxActivityHelper.BindingInflate(LayoutInflater, layoutResID, null, false, ViewModel));
        }
    }
}

namespace Cirrious.MvvmCross.Droid.Fragging.Fragments
{
    public class MvxFragment : Fragment
    {
        // May be set before the fragment is attached; BindingInflate binds to it.
        public IMvxViewModel ViewModel { get; set; }

        // Inflated by the host activity's inflater, so the views' Context is the activity.
        public View BindingInflate(int resourceId, ViewGroup root, bool attachToRoot = false)
        {
            return MvxActivityHelper.BindingInflate(Activity.LayoutInflater, resourceId, root, attachToRoot, ViewModel);
        }
    }
}
