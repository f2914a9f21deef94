/*
 * Starts activities of this assembly through Android instrumentation and checks what MvvmCross
 * does for them: the loader builds the view model with the services TestSetup registered,
 * ShowViewModel opens the mapped view on top, a tab child takes the instance carried by its
 * intent, and property changes raised on a worker thread reach handlers on the main thread in
 * raise order. All tests share the process-wide container, so the collection runs them one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.MvvmCross.Droid.Platform;
using Cirrious.MvvmCross.Droid.Views;
using Cirrious.MvvmCross.ViewModels;
using Cirrious.MvvmCross.Views;
using Torbeno.Mobile;
using Xunit;

namespace TorbenoMobile.Tests
{
    // The MvvmCross start on the stand-in device: the set-up found by reflection, the view-model
    // loader and main-thread dispatching. The set-up of this assembly is found first because the
    // started activity lives here.
    [Collection(Collection)]
    public class MvxStartTests
    {
        // The classes that register in the process-wide Mvx container run one after another.
        public const string Collection = "Mvx container";

        static readonly Instrumentation Device = new Instrumentation();

        /// <summary>
        /// StartActivitySync returns once the activity is up, so the view model the loader built is
        /// already set.
        /// </summary>
        static ProjectView StartProjectView()
        {
            // Without a view-model request, as Android starts a deep link.
            return (ProjectView)Device.StartActivitySync(new Intent(Device.TargetContext, typeof(ProjectView)));
        }

        [Fact]
        public void LoaderBuildsTheViewModelWithItsRegisteredServices()
        {
            var viewModel = Assert.IsType<ProjectViewModel>(StartProjectView().ViewModel);

            Assert.Same(Mvx.Resolve<ICatalog>(), viewModel.Catalog);
            Assert.Same(Device.TargetContext, viewModel.Context);
            // Started shows that the loader called Start after building the view model.
            Assert.True(viewModel.Started);
        }

        [Fact]
        public void ShowViewModelStartsTheMappedViewFromTheTopActivity()
        {
            var project = StartProjectView();

            ((ProjectViewModel)project.ViewModel).ShowDetail();
            // ShowViewModel only asks for the new activity; waiting for idle lets it start before
            // the top activity is read.
            Device.WaitForIdleSync();

            var top = Assert.IsType<DetailView>(Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity);
            Assert.Same(Mvx.Resolve<ICatalog>(), Assert.IsType<DetailViewModel>(top.ViewModel).Catalog);
        }

        [Fact]
        public void TabChildActivityGetsTheViewModelInstanceOfItsIntent()
        {
            var tabs = (ProjectTabsView)Device.StartActivitySync(new Intent(Device.TargetContext, typeof(ProjectTabsView)));
            var detail = new DetailViewModel(new BasicCatalog());

            // CreateIntentFor puts the given instance into the intent, and the child activity
            // reads it back instead of getting a freshly built view model.
            var child = Device.StartActivitySync(tabs.CreateIntentFor(detail));

            Assert.Same(detail, ((DetailView)child).ViewModel);
        }

        [Fact]
        public void RaisePropertyChangedOffTheUiThreadIsPostedInOrderToTheUiThread()
        {
            var viewModel = StartProjectView().ViewModel as ProjectViewModel;
            var raised = new List<string>();
            var allOnUiThread = true;
            viewModel.PropertyChanged += (s, e) =>
            {
                // The &= keeps the flag false once any call arrives off the main thread, so a
                // single stray notification fails the test.
                allOnUiThread &= Looper.MainLooper.IsCurrentThread;
                raised.Add(e.PropertyName);
            };

            Task.Run(() =>
            {
                viewModel.RaisePropertyChanged("First");
                viewModel.RaisePropertyChanged("Second");
                viewModel.RaisePropertyChanged("Third");
            }).Wait();
            // The raises only post to the main looper; waiting for idle runs the posted handlers
            // before the list is checked.
            Device.WaitForIdleSync();

            Assert.Equal(new[] { "First", "Second", "Third" }, raised);
            Assert.True(allOnUiThread);
        }

        public class ProjectViewModel : MvxViewModel
        {
            /// <summary>
            /// Both arguments come from the container: ICatalog and Context are the singletons
            /// CreateApp registers.
            /// </summary>
            public ProjectViewModel(ICatalog catalog, Context context)
            {
                Catalog = catalog;
                Context = context;
            }

            public ICatalog Catalog { get; }
            public Context Context { get; }
            public bool Started { get; private set; }

            public override void Start()
            {
                Started = true;
            }

            public void ShowDetail()
            {
                ShowViewModel<DetailViewModel>();
            }
        }

        public class DetailViewModel : MvxViewModel
        {
            public DetailViewModel(ICatalog catalog)
            {
                Catalog = catalog;
            }

            public ICatalog Catalog { get; }
        }

        public class ProjectTabsViewModel : MvxViewModel
        {
        }

        public class ProjectView : MvxActivity
        {
        }

        public class ProjectTabsView : MvxTabActivity
        {
        }

        public class DetailView : MvxActivity
        {
        }

        public class TestApp : MvxApplication
        {
        }

        // Registers as the app's Setup does: the application context and an app service.
        public class TestSetup : MvxAndroidSetup
        {
            public TestSetup(Context applicationContext)
                : base(applicationContext)
            {
            }

            protected override IMvxApplication CreateApp()
            {
                // The registered Context is the application context, which the first test expects
                // to be the instrumentation's target context.
                Mvx.RegisterSingleton<Context>(ApplicationContext);
                Mvx.RegisterSingleton<ICatalog>(new BasicCatalog());
                return new TestApp();
            }

            protected override void InitializeViewLookup()
            {
                // Without these pairs no view is found for a view model, so
                // ShowViewModel<DetailViewModel> could not open DetailView.
                Mvx.Resolve<IMvxViewsContainer>().AddAll(new Dictionary<Type, Type>
                {
                    { typeof(ProjectViewModel), typeof(ProjectView) },
                    { typeof(DetailViewModel), typeof(DetailView) },
                    { typeof(ProjectTabsViewModel), typeof(ProjectTabsView) },
                });
            }
        }
    }
}
