/*
 * Checks the binding engine against views built in code or inflated from an app layout. Each test
 * sets MvxBind text on views, binds them to a view model with MvxBindingEngine.Bind, then changes
 * one side and checks the other. The constructor registers an inline dispatcher and this
 * instance's target binding factory registry as Mvx singletons, so property changes reach the
 * views before the next assert. NoteViewModel supplies the properties, commands and collections
 * the bindings name. UpperValueConverter and RecordingBinding serve the converter test and the
 * factory-override test.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using Android.Content;
using Android.Views;
using Android.Widget;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Converters;
using Cirrious.CrossCore.Core;
using Cirrious.MvvmCross.Binding.Binders;
using Cirrious.MvvmCross.Binding.Bindings.Target;
using Cirrious.MvvmCross.Binding.Bindings.Target.Construction;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Binding.Droid.Views;
using Cirrious.MvvmCross.ViewModels;
using DeapExtensions.Binding.Droid.Views;
using Torbeno;
using Torbeno.Mobile;
using Torbeno.Mobile.NorroTor;
using Torbeno.Mobile.NorroTor.ViewModels;
using Xunit;

namespace TorbenoMobile.Tests
{
    // Views are built in code with the MvxBind text the layout inflater would record.
    [Collection(MvxStartTests.Collection)]
    public class BindingTests
    {
        /// <summary>
        /// One context shared by every view a test builds; it wraps no base context.
        /// </summary>
        private readonly Context context = new ContextWrapper(null);
        /// <summary>
        /// Registered as the registry the binding engine consults, so a factory added here in a
        /// test takes part in that test's bindings.
        /// </summary>
        private readonly MvxTargetBindingFactoryRegistry registry = new MvxTargetBindingFactoryRegistry();

        /// <summary>
        /// xUnit builds a new instance for each test, so these registrations run again before every
        /// test.
        /// </summary>
        public BindingTests()
        {
            Mvx.RegisterSingleton<IMvxMainThreadDispatcher>(new InlineDispatcher());
            Mvx.RegisterSingleton<IMvxTargetBindingFactoryRegistry>(registry);
        }

        /// <summary>
        /// Checks a dotted source path in both directions, including the case where the object in
        /// the middle of the path is replaced.
        /// </summary>
        [Fact]
        public void TextFieldFollowsTheDottedPathBothWays()
        {
            var vm = new NoteViewModel { Note = Value("alt") };
            var field = new EditText(context) { BindingText = "Text Note.Value" };
            var root = new LinearLayout(context);
            root.AddView(field);

            MvxBindingEngine.Bind(root, vm);
            Assert.Equal("alt", field.Text);

            field.Text = "getippt";
            Assert.Equal("getippt", vm.Note.Value);

            // Replacing Note raises its change. The next assert only holds if the binding moved to
            // the new object, because the old one no longer receives changes.
            vm.Note = Value("neu");
            vm.Note.Value = "vom Modell";
            Assert.Equal("vom Modell", field.Text);
        }

        /// <summary>
        /// Two screens are pushed so that there is one to go back to. shelf ignores its callback,
        /// and addTag records the tag it reports.
        /// </summary>
        [Fact]
        public async Task TagTypedIntoTheAppLayoutIsAddedAndTheScreenGoesBack()
        {
            using var app = await AppOnDevice.StartAsync();
            var frame = new FrameScreen();
            var shelf = new PictureShelfAddMiscTagViewModel(app.Context, frame.Navigation, null, tag => { });
            string added = null;
            var addTag = new PictureShelfAddMiscTagViewModel(app.Context, frame.Navigation, null, tag => added = tag);
            frame.Navigation.Go(shelf);
            frame.Navigation.Go(addTag);
            // Inflates the real app layout, so the bindings come from the MvxBind attributes in
            // the resource, not from BindingText.
            var view = LayoutInflater.FromContext(context).Inflate(Resource.Layout.PictureShelfAddMiscTagView, null);
            MvxBindingEngine.Bind(view, addTag);

            view.FindViewById<EditText>(Resource.Id.editText1).Text = "Gerüst";
            Assert.Equal("Gerüst", addTag.NewMiscTagValue);
            view.FindViewById<Button>(Resource.Id.btn_one).PerformClick();

            Assert.Equal("Gerüst", added);
            // The click must both report the tag and navigate back, leaving the first pushed
            // screen active.
            Assert.Same(shelf, frame.Active);
        }

        /// <summary>
        /// Status starts as null, so IsSaved is false and the Visible binding hides the text view.
        /// The click sets Status, and both of its changes reach the view.
        /// </summary>
        [Fact]
        public void ClickRunsTheCommandAndItsResultReachesTheView()
        {
            var vm = new NoteViewModel();
            var button = new Button(context) { BindingText = "Click SaveCommand" };
            var status = new TextView(context) { BindingText = "Text Status; Visible IsSaved" };
            var root = new LinearLayout(context);
            root.AddView(button);
            root.AddView(status);

            MvxBindingEngine.Bind(root, vm);
            Assert.Equal(ViewStates.Gone, status.Visibility);

            button.PerformClick();
            Assert.Equal("gespeichert", status.Text);
            Assert.Equal(ViewStates.Visible, status.Visibility);
        }

        [Fact]
        public void ListFollowsTheBindableCollectionAndClicksRunTheItemCommand()
        {
            var vm = new NoteViewModel { Items = new BindableCollection<string> { "a" } };
            var list = new MvxListView(context, null) { BindingText = "ItemsSource Items; ItemClick OpenCommand" };

            MvxBindingEngine.Bind(list, vm);
            Assert.Equal(1, list.Count);

            // Trace: the list starts as [a]. AddRange makes it [a, b, c], and RemoveAt(0) leaves
            // [b, c]. That gives a count of 2, and position 1 is "c".
            vm.Items.AddRange(new[] { "b", "c" });
            vm.Items.RemoveAt(0);
            Assert.Equal(2, list.Count);
            list.PerformItemClick(null, 1, 1);
            Assert.Equal("c", vm.Opened);
        }

        [Fact]
        public void GroupListCountsHeadersAndClicksReachGroupOrItem()
        {
            var vm = new NoteViewModel();
            vm.Groups.Add(new BindableCollection<string> { "a", "b" });
            vm.Groups.Add(new BindableCollection<string> { "c" });
            var list = new BindableGroupListView(context, null) { BindingText = "ItemsSource Groups; ItemClick OpenCommand; GroupClick OpenGroupCommand" };

            MvxBindingEngine.Bind(list, vm);
            // The count includes one header per group: 2 headers plus 3 items is 5. Position 0 is
            // the header of the first group, 1 is a, 2 is b, 3 is the header of the second group
            // and 4 is c.
            Assert.Equal(5, list.Count);

            list.PerformItemClick(null, 4, 4);
            Assert.Equal("c", vm.Opened);
            // Position 3 is a header, so GroupClick runs with the group object instead of
            // ItemClick.
            list.PerformItemClick(null, 3, 3);
            Assert.Same(vm.Groups[1], vm.OpenedGroup);
        }

        [Fact]
        public void AppRegistrationWinsOverTheStandardBindingOfTheSameName()
        {
            // A factory under the standard name "Visible" is registered in this test's registry.
            registry.RegisterFactory(new MvxCustomBindingFactory<View>("Visible", view => new RecordingBinding()));
            // Last is static and shared by all tests, so it is cleared to be sure the assert sees
            // an instance from this bind.
            RecordingBinding.Last = null;
            var view = new TextView(context) { BindingText = "Visible IsSaved" };

            MvxBindingEngine.Bind(view, new NoteViewModel());

            Assert.Equal(false, RecordingBinding.Last.Value);
            // The view keeps its default visibility. If the standard Visible binding had run,
            // false would have hidden it, as in the click test.
            Assert.Equal(ViewStates.Visible, view.Visibility);
        }

        [Fact]
        public void ConverterIsFoundByNameAndConvertsBothWays()
        {
            var converters = new MvxValueConverterRegistry();
            // The converter is found from the test assembly by class name. "Upper" refers to
            // UpperValueConverter, with the ValueConverter suffix dropped by the MvvmCross naming
            // convention.
            converters.AddOrOverwriteFrom(new[] { typeof(BindingTests).Assembly });
            Mvx.RegisterSingleton<IMvxValueConverterLookup>(converters);
            var vm = new NoteViewModel { Note = Value("alt") };
            var field = new EditText(context) { BindingText = "Text Note.Value, Converter=Upper, ConverterParameter='!'" };

            MvxBindingEngine.Bind(field, vm);
            // Forward trace: "alt" is upper-cased and then gets the parameter appended, giving
            // "ALT!".
            Assert.Equal("ALT!", field.Text);

            field.Text = "NEU!";
            // Back trace: "NEU!" loses its trailing '!' and is then lower-cased, giving "neu".
            Assert.Equal("neu", vm.Note.Value);
        }

        /// <summary>
        /// Builds the object the Note property holds, with fixed field info; the tests only read
        /// and write its Value.
        /// </summary>
        private static Tree3Value<string> Value(string text)
        {
            return new Tree3Value<string>(new Tree3Info.Field { Intern = "Note", Head = "Notiz" }, text);
        }

        public class UpperValueConverter : IMvxValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return ((string)value).ToUpperInvariant() + parameter;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // TrimEnd removes every trailing copy of the parameter's first character, so
                // "NEU!!" also comes back as "neu".
                return ((string)value).TrimEnd(((string)parameter)[0]).ToLowerInvariant();
            }
        }

        private sealed class InlineDispatcher : IMvxMainThreadDispatcher
        {
            public bool RequestMainThreadAction(Action action)
            {
                // Runs the action at once on the calling thread; returning true reports it as
                // handled.
                action();
                return true;
            }
        }

        /// <summary>
        /// Created by the factory registered in the override test. It records the value it is given
        /// instead of touching the view.
        /// </summary>
        private sealed class RecordingBinding : MvxTargetBinding
        {
            public static RecordingBinding Last;

            public RecordingBinding()
                : base(null)
            {
                // Keeps the instance the factory created, so the test can reach it after binding.
                Last = this;
            }

            public object Value { get; private set; }

            public override Type TargetType
            {
                get { return typeof(bool); }
            }

            public override void SetValue(object value)
            {
                Value = value;
            }
        }

        public class NoteViewModel : MvxViewModel
        {
            private Tree3Value<string> note;
            private string status;

            public Tree3Value<string> Note
            {
                get { return note; }
                set
                {
                    note = value;
                    RaisePropertyChanged(() => Note);
                }
            }

            public string Status
            {
                get { return status; }
                set
                {
                    status = value;
                    RaisePropertyChanged(() => Status);
                    RaisePropertyChanged(() => IsSaved);
                }
            }

            public bool IsSaved
            {
                get { return status != null; }
            }

            public BindableCollection<string> Items { get; set; }
            /// <summary>
            /// Created up front so that tests can add groups before binding.
            /// </summary>
            public BindableCollection<BindableCollection<string>> Groups { get; } = new BindableCollection<BindableCollection<string>>();
            public string Opened { get; private set; }
            public object OpenedGroup { get; private set; }

            public ICommand SaveCommand => new MvxCommand(() => Status = "gespeichert");
            public ICommand OpenCommand => new MvxCommand<string>(item => Opened = item);
            public ICommand OpenGroupCommand => new MvxCommand<object>(group => OpenedGroup = group);
        }
    }
}
