// Stand-in for MvvmCross 3 (Cirrious.MvvmCross.Binding): the binding engine: MvxBind parsing, source paths, converters, the standard Android targets, list adapters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows.Input;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Converters;
using Cirrious.CrossCore.Core;
using Cirrious.CrossCore.IoC;
using Cirrious.CrossCore.Platform;
using Cirrious.MvvmCross.Binding.Binders;
using Cirrious.MvvmCross.Binding.Bindings;
using Cirrious.MvvmCross.Binding.Bindings.Source;
using Cirrious.MvvmCross.Binding.Bindings.Target;
using Cirrious.MvvmCross.Binding.Bindings.Target.Construction;
using Cirrious.MvvmCross.Binding.Droid.Binders;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Binding.Droid.Target;
using Cirrious.MvvmCross.Binding.Droid.Views;

namespace Cirrious.CrossCore.Converters
{
    public interface IMvxValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}

namespace Cirrious.MvvmCross.Binding.Binders
{
    // One "Target Path, Converter=..., ConverterParameter=..., Mode=..." clause of an MvxBind text.
    public class MvxBindingDescription
    {
        public string TargetName { get; set; }
        public string SourcePath { get; set; }
        public string Converter { get; set; }
        public string ConverterParameter { get; set; }
        public MvxBindingMode Mode { get; set; }
    }

    public static class MvxBindingDescriptionParser
    {
        public static List<MvxBindingDescription> Parse(string text)
        {
            var result = new List<MvxBindingDescription>();
            foreach (var clause in Split(text, ';'))
            {
                if (clause.Trim().Length == 0)
                    continue;
                var parts = Split(clause, ',');
                var head = parts[0].Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
                if (head.Length == 0)
                    throw new FormatException("MvxBind clause without a target: " + clause);
                var description = new MvxBindingDescription
                {
                    TargetName = head[0],
                    SourcePath = head.Length > 1 ? head[1].Trim() : "",
                    Mode = MvxBindingMode.Default
                };
                foreach (var part in parts.Skip(1))
                {
                    var equals = part.IndexOf('=');
                    if (equals < 0)
                        throw new FormatException("MvxBind option without '=': " + part);
                    var key = part.Substring(0, equals).Trim();
                    var value = Unquote(part.Substring(equals + 1).Trim());
                    switch (key.ToLowerInvariant())
                    {
                        case "path":
                            description.SourcePath = value;
                            break;
                        case "converter":
                            description.Converter = value;
                            break;
                        case "converterparameter":
                            description.ConverterParameter = value;
                            break;
                        case "mode":
                            description.Mode = (MvxBindingMode)Enum.Parse(typeof(MvxBindingMode), value, true);
                            break;
                        default:
                            // Options that MvvmCross 3 also reads, such as FallbackValue, end here
                            // with a FormatException in this stub, so BindView catches it and
                            // drops every binding in that view's MvxBind text.
                            throw new FormatException("Unknown MvxBind option: " + key);
                    }
                }
                result.Add(description);
            }
            return result;
        }

        // Splits at the separator outside quotes.
        private static List<string> Split(string text, char separator)
        {
            var result = new List<string>();
            var start = 0;
            char quote = '\0';
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '\'' || c == '"')
                    quote = c;
                else if (c == separator)
                {
                    result.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            result.Add(text.Substring(start));
            return result;
        }

        private static string Unquote(string value)
        {
            if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[value.Length - 1] == value[0])
                return value.Substring(1, value.Length - 2);
            return value;
        }
    }

    public interface IMvxValueConverterLookup
    {
        IMvxValueConverter Find(string converterName);
    }

    // Converters by name: a FooValueConverter or FooConverter class is used as "Foo".
    public class MvxValueConverterRegistry : IMvxValueConverterLookup
    {
        private readonly Dictionary<string, IMvxValueConverter> _converters = new Dictionary<string, IMvxValueConverter>();

        public void AddOrOverwriteFrom(IEnumerable<Assembly> assemblies)
        {
            foreach (var assembly in assemblies)
            {
                foreach (var type in assembly.GetExportedTypes())
                {
                    if (type.IsAbstract || type.IsGenericTypeDefinition || !typeof(IMvxValueConverter).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null)
                        continue;
                    _converters[ConverterName(type.Name)] = (IMvxValueConverter)Activator.CreateInstance(type);
                }
            }
        }

        public IMvxValueConverter Find(string converterName)
        {
            IMvxValueConverter converter;
            return _converters.TryGetValue(converterName, out converter) ? converter : null;
        }

        private static string ConverterName(string typeName)
        {
            foreach (var suffix in new[] { "ValueConverter", "Converter" })
            {
                if (typeName.EndsWith(suffix, StringComparison.Ordinal) && typeName.Length > suffix.Length)
                    return typeName.Substring(0, typeName.Length - suffix.Length);
            }
            return typeName;
        }
    }
}

namespace Cirrious.MvvmCross.Binding.Bindings.Target
{
    public abstract class MvxTargetBinding : IMvxTargetBinding
    {
        protected MvxTargetBinding(object target)
        {
            Target = target;
        }

        protected object Target { get; private set; }

        public abstract Type TargetType { get; }

        public virtual MvxBindingMode DefaultMode
        {
            get { return MvxBindingMode.OneWay; }
        }

        public event EventHandler<MvxTargetChangedEventArgs> ValueChanged;

        public abstract void SetValue(object value);

        public virtual void SubscribeToEvents()
        {
        }

        protected void FireValueChanged(object newValue)
        {
            var handler = ValueChanged;
            if (handler != null)
                handler(this, new MvxTargetChangedEventArgs(newValue));
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool isDisposing)
        {
        }
    }

    // Binds a public property of the target; two-way when the target has an event named <Property>Changed.
    public class MvxPropertyInfoTargetBinding : MvxTargetBinding
    {
        private readonly PropertyInfo _targetProperty;
        private readonly EventInfo _changedEvent;
        private Delegate _changedHandler;

        public MvxPropertyInfoTargetBinding(object target, PropertyInfo targetProperty)
            : base(target)
        {
            _targetProperty = targetProperty;
            _changedEvent = target.GetType().GetEvent(targetProperty.Name + "Changed");
        }

        public override Type TargetType
        {
            get { return _targetProperty.PropertyType; }
        }

        public override MvxBindingMode DefaultMode
        {
            get { return _changedEvent != null ? MvxBindingMode.TwoWay : MvxBindingMode.OneWay; }
        }

        public override void SetValue(object value)
        {
            _targetProperty.SetValue(Target, MvxValueCoercion.To(value, _targetProperty.PropertyType));
        }

        public override void SubscribeToEvents()
        {
            if (_changedEvent == null || _changedHandler != null)
                return;
            var method = typeof(MvxPropertyInfoTargetBinding).GetMethod("OnTargetChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            _changedHandler = Delegate.CreateDelegate(_changedEvent.EventHandlerType, this, method);
            _changedEvent.AddEventHandler(Target, _changedHandler);
        }

        private void OnTargetChanged(object sender, EventArgs e)
        {
            FireValueChanged(_targetProperty.GetValue(Target));
        }

        protected override void Dispose(bool isDisposing)
        {
            if (_changedHandler != null)
                _changedEvent.RemoveEventHandler(Target, _changedHandler);
            _changedHandler = null;
        }
    }

    // Binds an EventHandler event of the target to a command: each time the event is raised the command runs.
    public class MvxEventHandlerEventInfoTargetBinding : MvxTargetBinding
    {
        private readonly EventInfo _targetEvent;
        private readonly EventHandler _handler;
        private ICommand _command;

        public MvxEventHandlerEventInfoTargetBinding(object target, EventInfo targetEvent)
            : base(target)
        {
            _targetEvent = targetEvent;
            _handler = OnEvent;
            _targetEvent.AddEventHandler(target, _handler);
        }

        public override Type TargetType
        {
            get { return typeof(ICommand); }
        }

        public override void SetValue(object value)
        {
            _command = value as ICommand;
        }

        private void OnEvent(object sender, EventArgs e)
        {
            if (_command != null && _command.CanExecute(null))
                _command.Execute(null);
        }

        protected override void Dispose(bool isDisposing)
        {
            _targetEvent.RemoveEventHandler(Target, _handler);
        }
    }

    public class MvxPropertyInfoTargetBinding<TView> : MvxPropertyInfoTargetBinding
        where TView : class
    {
        public MvxPropertyInfoTargetBinding(object target, PropertyInfo targetProperty)
            : base(target, targetProperty)
        {
        }

        protected TView View
        {
            get { return Target as TView; }
        }
    }

    internal static class MvxValueCoercion
    {
        // Makes a value fit a property type: as it is, as text, or through IConvertible.
        public static object To(object value, Type type)
        {
            if (value == null)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(string))
                return value.ToString();
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying.IsEnum)
                return value is string ? Enum.Parse(underlying, (string)value, true) : Enum.ToObject(underlying, value);
            if (value is string && ((string)value).Length == 0 && underlying != type)
                return null;
            return System.Convert.ChangeType(value, underlying, CultureInfo.CurrentCulture);
        }

        public static PropertyInfo FindProperty(Type type, string name)
        {
            // The most derived declaration wins, so a property hidden with "new" is not ambiguous.
            for (var t = type; t != null; t = t.BaseType)
            {
                var property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0)
                    return property;
            }
            return null;
        }
    }
}

namespace Cirrious.MvvmCross.Binding.Bindings.Target.Construction
{
    // The app's registrations come first, then the standard Android targets, then any public property
    // of the view. Within each, the most derived registered view type wins. RegisterFactory only
    // ever writes the app's table, so the standard set never replaces an app registration.
    public class MvxTargetBindingFactoryRegistry : IMvxTargetBindingFactoryRegistry
    {
        private readonly Dictionary<Tuple<Type, string>, IMvxPluginTargetBindingFactory> _registered = new Dictionary<Tuple<Type, string>, IMvxPluginTargetBindingFactory>();
        private readonly Dictionary<Tuple<Type, string>, IMvxPluginTargetBindingFactory> _standard = new Dictionary<Tuple<Type, string>, IMvxPluginTargetBindingFactory>();

        public MvxTargetBindingFactoryRegistry()
        {
            Add(_standard, new MvxCustomBindingFactory<TextView>("Text", view => new MvxTextViewTextTargetBinding(view)));
            Add(_standard, new MvxCustomBindingFactory<View>("Click", view => new MvxEventHandlerEventInfoTargetBinding(view, typeof(View).GetEvent("Click"))));
            Add(_standard, new MvxCustomBindingFactory<View>("Visibility", view => new MvxViewVisibilityBinding(view)));
            Add(_standard, new MvxCustomBindingFactory<View>("Visible", view => new MvxViewVisibilityBinding(view)));
            Add(_standard, new MvxCustomBindingFactory<CompoundButton>("Checked", view => new MvxCompoundButtonCheckedTargetBinding(view)));
        }

        public void RegisterFactory(IMvxPluginTargetBindingFactory factory)
        {
            Add(_registered, factory);
        }

        public bool TryCreateBinding(object target, string targetName, out IMvxTargetBinding binding)
        {
            binding = Create(_registered, target, targetName) ?? Create(_standard, target, targetName);
            if (binding == null)
            {
                var property = MvxValueCoercion.FindProperty(target.GetType(), targetName);
                if (property != null && property.CanWrite)
                    binding = new MvxPropertyInfoTargetBinding(target, property);
            }
            if (binding == null)
            {
                var targetEvent = target.GetType().GetEvent(targetName);
                if (targetEvent != null && targetEvent.EventHandlerType == typeof(EventHandler))
                    binding = new MvxEventHandlerEventInfoTargetBinding(target, targetEvent);
            }
            return binding != null;
        }

        private static void Add(Dictionary<Tuple<Type, string>, IMvxPluginTargetBindingFactory> table, IMvxPluginTargetBindingFactory factory)
        {
            foreach (var pair in factory.SupportedTypes)
                table[Tuple.Create(pair.Type, pair.Name)] = factory;
        }

        private static IMvxTargetBinding Create(Dictionary<Tuple<Type, string>, IMvxPluginTargetBindingFactory> table, object target, string targetName)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                IMvxPluginTargetBindingFactory factory;
                if (table.TryGetValue(Tuple.Create(type, targetName), out factory))
                {
                    var binding = factory.CreateBinding(target, targetName);
                    if (binding != null)
                        return binding;
                }
            }
            return null;
        }
    }
}

namespace Cirrious.MvvmCross.Binding.Bindings.Source
{
    // Follows a dotted property path from a source object, listening to INotifyPropertyChanged at
    // every step; when an intermediate object changes, the steps after it are listened to anew.
    public sealed class MvxSourcePathObserver : IDisposable
    {
        public static readonly object UnsetValue = new object();

        private readonly object _lock = new object();
        private readonly string[] _steps;
        private readonly object _root;
        private readonly object[] _sources;
        private readonly PropertyChangedEventHandler[] _handlers;

        public MvxSourcePathObserver(object root, string path)
        {
            _root = root;
            // Each dotted step is taken as a plain property name, so an indexed step such as
            // Items[0] finds no property in this stub, while MvvmCross 3 source paths accept
            // indexers.
            _steps = string.IsNullOrEmpty(path) || path == "." ? new string[0] : path.Split('.').Select(s => s.Trim()).ToArray();
            _sources = new object[_steps.Length];
            _handlers = new PropertyChangedEventHandler[_steps.Length];
            for (var i = 0; i < _steps.Length; i++)
            {
                var step = i;
                _handlers[i] = (sender, e) => OnPropertyChanged(step, e.PropertyName);
            }
            lock (_lock)
                Listen(0, root);
        }

        public event EventHandler Changed;

        public Type ValueType
        {
            get
            {
                var parent = Parent();
                var property = parent == null ? null : MvxValueCoercion.FindProperty(parent.GetType(), _steps[_steps.Length - 1]);
                return property == null ? typeof(object) : property.PropertyType;
            }
        }

        // UnsetValue when a step names no property; null when an intermediate object is null.
        public object GetValue()
        {
            object current = _root;
            foreach (var step in _steps)
            {
                if (current == null)
                    return null;
                var property = MvxValueCoercion.FindProperty(current.GetType(), step);
                if (property == null)
                {
                    MvxTrace.Error("Binding: property {0} not found on {1}", step, current.GetType().Name);
                    return UnsetValue;
                }
                current = property.GetValue(current);
            }
            return current;
        }

        public void SetValue(object value)
        {
            var parent = Parent();
            if (parent == null)
                return;
            var property = MvxValueCoercion.FindProperty(parent.GetType(), _steps[_steps.Length - 1]);
            if (property == null || !property.CanWrite)
            {
                MvxTrace.Error("Binding: property {0} on {1} cannot be set", _steps[_steps.Length - 1], parent.GetType().Name);
                return;
            }
            property.SetValue(parent, MvxValueCoercion.To(value, property.PropertyType));
        }

        public void Dispose()
        {
            lock (_lock)
                Listen(0, null);
            Changed = null;
        }

        private object Parent()
        {
            if (_steps.Length == 0)
                return null;
            object current = _root;
            for (var i = 0; i < _steps.Length - 1 && current != null; i++)
            {
                var property = MvxValueCoercion.FindProperty(current.GetType(), _steps[i]);
                current = property == null ? null : property.GetValue(current);
            }
            return current;
        }

        private void OnPropertyChanged(int step, string propertyName)
        {
            if (!string.IsNullOrEmpty(propertyName) && propertyName != _steps[step])
                return;
            lock (_lock)
            {
                if (_sources[step] == null)
                    return;
                Listen(step + 1, Read(_sources[step], _steps[step]));
            }
            var handler = Changed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        // Listens to source at the given step and to the objects reached from it along the rest of the path.
        private void Listen(int step, object source)
        {
            for (var i = step; i < _steps.Length; i++)
            {
                var old = _sources[i] as INotifyPropertyChanged;
                if (old != null)
                    old.PropertyChanged -= _handlers[i];
                _sources[i] = source;
                var notifying = source as INotifyPropertyChanged;
                if (notifying != null)
                    notifying.PropertyChanged += _handlers[i];
                source = source == null ? null : Read(source, _steps[i]);
            }
        }

        private static object Read(object source, string step)
        {
            var property = MvxValueCoercion.FindProperty(source.GetType(), step);
            return property == null ? null : property.GetValue(source);
        }
    }
}

namespace Cirrious.MvvmCross.Binding.Bindings
{
    // One source path bound to one target: source changes reach the target on the main thread;
    // in TwoWay and OneWayToSource modes target changes are written back to the source.
    public sealed class MvxFullBinding : IDisposable
    {
        private readonly MvxBindingDescription _description;
        private readonly IMvxTargetBinding _target;
        private readonly IMvxValueConverter _converter;
        private readonly MvxBindingMode _mode;
        private MvxSourcePathObserver _source;
        private bool _updatingTarget;

        public MvxFullBinding(MvxBindingDescription description, IMvxTargetBinding target, IMvxValueConverter converter)
        {
            _description = description;
            _target = target;
            _converter = converter;
            _mode = description.Mode != MvxBindingMode.Default ? description.Mode
                : target.DefaultMode != MvxBindingMode.Default ? target.DefaultMode : MvxBindingMode.OneWay;
            if (_mode == MvxBindingMode.TwoWay || _mode == MvxBindingMode.OneWayToSource)
            {
                _target.SubscribeToEvents();
                _target.ValueChanged += OnTargetChanged;
            }
        }

        public void SetDataContext(object dataContext)
        {
            if (_source != null)
                _source.Dispose();
            var source = new MvxSourcePathObserver(dataContext, _description.SourcePath);
            _source = source;
            if (_mode == MvxBindingMode.OneWay || _mode == MvxBindingMode.TwoWay)
                source.Changed += (sender, e) => Mvx.Resolve<IMvxMainThreadDispatcher>().RequestMainThreadAction(() =>
                {
                    if (_source == source)
                        UpdateTarget();
                });
            if (_mode != MvxBindingMode.OneWayToSource)
                UpdateTarget();
        }

        public void Dispose()
        {
            if (_source != null)
                _source.Dispose();
            _source = null;
            _target.ValueChanged -= OnTargetChanged;
            _target.Dispose();
        }

        private void UpdateTarget()
        {
            try
            {
                var value = _source.GetValue();
                if (value == MvxSourcePathObserver.UnsetValue)
                    return;
                if (_converter != null)
                    value = _converter.Convert(value, _target.TargetType, _description.ConverterParameter, CultureInfo.CurrentUICulture);
                _updatingTarget = true;
                _target.SetValue(value);
            }
            catch (Exception e)
            {
                MvxTrace.Error("Binding: setting {0} from {1} failed: {2}", _description.TargetName, _description.SourcePath, e);
            }
            finally
            {
                _updatingTarget = false;
            }
        }

        private void OnTargetChanged(object sender, MvxTargetChangedEventArgs e)
        {
            if (_updatingTarget || _source == null)
                return;
            try
            {
                var value = e.Value;
                if (_converter != null)
                    value = _converter.ConvertBack(value, _source.ValueType, _description.ConverterParameter, CultureInfo.CurrentUICulture);
                _source.SetValue(value);
            }
            catch (Exception ex)
            {
                MvxTrace.Error("Binding: setting {0} from {1} failed: {2}", _description.SourcePath, _description.TargetName, ex);
            }
        }
    }
}

namespace Cirrious.MvvmCross.Binding.Droid.Target
{
    public class MvxTextViewTextTargetBinding : MvxTargetBinding
    {
        public MvxTextViewTextTargetBinding(TextView view)
            : base(view)
        {
        }

        private TextView View
        {
            get { return (TextView)Target; }
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        // What the user types in a field goes back to the source.
        public override MvxBindingMode DefaultMode
        {
            get { return Target is EditText ? MvxBindingMode.TwoWay : MvxBindingMode.OneWay; }
        }

        public override void SetValue(object value)
        {
            var text = value == null ? "" : value.ToString();
            if (View.Text != text)
                View.Text = text;
        }

        public override void SubscribeToEvents()
        {
            View.TextChanged += OnTextChanged;
        }

        private void OnTextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            FireValueChanged(View.Text);
        }

        protected override void Dispose(bool isDisposing)
        {
            View.TextChanged -= OnTextChanged;
        }
    }

    // A bool shows (Visible) or removes (Gone) the view; ViewStates are used as they are; other
    // enums (such as a Visibility with Visible and Collapsed) by the name of their value.
    public class MvxViewVisibilityBinding : MvxTargetBinding
    {
        public MvxViewVisibilityBinding(View view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(ViewStates); }
        }

        public override void SetValue(object value)
        {
            ((View)Target).Visibility = ToViewState(value);
        }

        private static ViewStates ToViewState(object value)
        {
            if (value is ViewStates)
                return (ViewStates)value;
            if (value is bool)
                return (bool)value ? ViewStates.Visible : ViewStates.Gone;
            switch (value == null ? "" : value.ToString())
            {
                case "Visible":
                    return ViewStates.Visible;
                case "Hidden":
                case "Invisible":
                    return ViewStates.Invisible;
                default:
                    return ViewStates.Gone;
            }
        }
    }

    public class MvxCompoundButtonCheckedTargetBinding : MvxTargetBinding
    {
        public MvxCompoundButtonCheckedTargetBinding(CompoundButton view)
            : base(view)
        {
        }

        private CompoundButton View
        {
            get { return (CompoundButton)Target; }
        }

        public override Type TargetType
        {
            get { return typeof(bool); }
        }

        public override MvxBindingMode DefaultMode
        {
            get { return MvxBindingMode.TwoWay; }
        }

        public override void SetValue(object value)
        {
            View.Checked = value is bool && (bool)value;
        }

        public override void SubscribeToEvents()
        {
            View.CheckedChange += OnCheckedChange;
        }

        private void OnCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            FireValueChanged(e.IsChecked);
        }

        protected override void Dispose(bool isDisposing)
        {
            View.CheckedChange -= OnCheckedChange;
        }
    }
}

namespace Cirrious.MvvmCross.Binding.Droid.Binders
{
    // The layout inflater factory of bound layouts: "Mvx.<Name>" is the binding view of that name, other
    // names are looked up in the view-type cache that MvxAndroidSetup.FillViewTypes filled (short names,
    // full names); anything else is left to the device's inflater.
    internal sealed class MvxAndroidViewFactory : LayoutInflater.IFactory
    {
        private const string MvxPrefix = "Mvx.";

        // A clone of the inflater, in the same context, that asks this factory first.
        public static LayoutInflater BindingInflater(LayoutInflater inflater)
        {
            var clone = inflater.CloneInContext(inflater.Context);
            clone.Factory = new MvxAndroidViewFactory();
            return clone;
        }

        public View OnCreateView(string name, Context context, IAttributeSet attrs)
        {
            var type = Resolve(name);
            if (type == null)
                return null;
            var withAttrs = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
            var constructor = withAttrs ?? type.GetConstructor(new[] { typeof(Context) });
            if (constructor == null)
                throw new InvalidOperationException("Error inflating class " + type.FullName + ": no (Context, IAttributeSet) or (Context) constructor");
            try
            {
                return (View)constructor.Invoke(withAttrs != null ? new object[] { context, attrs } : new object[] { context });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // Before the set-up has filled the cache (the splash screen), only the Mvx names are known.
        private static Type Resolve(string name)
        {
            if (name.StartsWith(MvxPrefix, StringComparison.Ordinal))
                return typeof(MvxListView).Assembly.GetType("Cirrious.MvvmCross.Binding.Droid.Views." + name.Substring(MvxPrefix.Length));
            if (!Mvx.CanResolve<IMvxTypeCache<View>>())
                return null;
            var cache = (MvxTypeCache<View>)Mvx.Resolve<IMvxTypeCache<View>>();
            Type type;
            if (name.Contains("."))
                return cache.FullNameCache.TryGetValue(name, out type) || cache.LowerCaseFullNameCache.TryGetValue(name.ToLowerInvariant(), out type) ? type : null;
            return cache.NameCache.TryGetValue(name, out type) ? type : null;
        }
    }
}

namespace Cirrious.MvvmCross.Binding.Droid.BindingContext
{
    // The bindings of one view tree (a layout, or a list row) to one data context.
    public class MvxAndroidBindingContext : IMvxAndroidBindingContext
    {
        private readonly List<MvxFullBinding> _bindings = new List<MvxFullBinding>();
        private object _dataContext;

        public MvxAndroidBindingContext(object dataContext)
        {
            _dataContext = dataContext;
        }

        // Setting it points every binding of the tree at the new source.
        public object DataContext
        {
            get { return _dataContext; }
            set
            {
                _dataContext = value;
                foreach (var binding in _bindings)
                    binding.SetDataContext(value);
            }
        }

        // Binds the view and its descendants by their MvxBind texts. The rows of list views are
        // left to their adapters, which bind each row to its item.
        public void BindView(View view)
        {
            if (!string.IsNullOrEmpty(view.BindingText))
            {
                List<MvxBindingDescription> descriptions;
                try
                {
                    descriptions = MvxBindingDescriptionParser.Parse(view.BindingText);
                }
                catch (Exception e)
                {
                    MvxTrace.Error("Binding: cannot read MvxBind \"{0}\": {1}", view.BindingText, e.Message);
                    descriptions = new List<MvxBindingDescription>();
                }
                foreach (var description in descriptions)
                    Add(view, description);
            }
            if (view is AdapterView)
                return;
            var group = view as ViewGroup;
            if (group != null)
            {
                for (var i = 0; i < group.ChildCount; i++)
                    BindView(group.GetChildAt(i));
            }
        }

        private void Add(View view, MvxBindingDescription description)
        {
            IMvxTargetBinding target;
            if (!Mvx.Resolve<IMvxTargetBindingFactoryRegistry>().TryCreateBinding(view, description.TargetName, out target))
            {
                MvxTrace.Error("Binding: no target {0} on {1}", description.TargetName, view.GetType().Name);
                return;
            }
            IMvxValueConverter converter = null;
            if (!string.IsNullOrEmpty(description.Converter))
            {
                converter = Mvx.Resolve<IMvxValueConverterLookup>().Find(description.Converter);
                if (converter == null)
                    MvxTrace.Error("Binding: no converter named {0}", description.Converter);
            }
            var binding = new MvxFullBinding(description, target, converter);
            binding.SetDataContext(_dataContext);
            _bindings.Add(binding);
        }
    }

    public static class MvxBindingEngine
    {
        // Binds an inflated view tree to its data context (a view model, or a list item).
        public static MvxAndroidBindingContext Bind(View root, object dataContext)
        {
            var context = new MvxAndroidBindingContext(dataContext);
            context.BindView(root);
            return context;
        }
    }
}

namespace Cirrious.MvvmCross.Binding.Droid.Views
{
    // Rows for a list of items: each row is the item template, inflated and bound to its item.
    // Rows are read from ItemsSource as it is now; collection changes are announced on the main thread.
    public class MvxAdapter : BaseAdapter
    {
        private readonly ConditionalWeakTable<View, RowBinding> _rows = new ConditionalWeakTable<View, RowBinding>();
        private IEnumerable _itemsSource;

        public MvxAdapter(Context context)
        {
            Context = context;
        }

        protected Context Context { get; private set; }

        public int ItemTemplateId { get; set; }

        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                var old = _itemsSource as INotifyCollectionChanged;
                if (old != null)
                    old.CollectionChanged -= OnCollectionChanged;
                _itemsSource = value;
                var observable = value as INotifyCollectionChanged;
                if (observable != null)
                    observable.CollectionChanged += OnCollectionChanged;
                NotifyDataSetChanged();
            }
        }

        public override int Count
        {
            get { return _itemsSource == null ? 0 : _itemsSource.Cast<object>().Count(); }
        }

        public virtual object GetRawItem(int position)
        {
            return _itemsSource == null || position < 0 ? null : _itemsSource.Cast<object>().ElementAtOrDefault(position);
        }

        public virtual int GetPosition(object item)
        {
            var position = 0;
            if (_itemsSource != null)
            {
                foreach (var candidate in _itemsSource)
                {
                    if (Equals(candidate, item))
                        return position;
                    position++;
                }
            }
            return AdapterView.InvalidPosition;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            return GetBindableView(convertView, GetRawItem(position), ItemTemplateId);
        }

        // Every row passes here, as in MvvmCross 3; a subclass may pick another template per item.
        protected virtual View GetBindableView(View convertView, object dataContext, int templateId)
        {
            return GetBoundView(convertView, templateId, dataContext);
        }

        // A row made for the same template is re-pointed at the new item; otherwise the template is
        // inflated and bound. Without a template the row is a text view showing the item.
        protected View GetBoundView(View convertView, int templateId, object dataContext)
        {
            // Without a template this stub builds a new TextView on every call and ignores
            // convertView, while MvvmCross 3 inflates Android's simple_list_item_1 layout for such
            // rows and reuses convertView.
            if (templateId == 0)
                return new TextView(Context) { Text = dataContext == null ? "" : dataContext.ToString() };
            RowBinding row;
            if (convertView != null && _rows.TryGetValue(convertView, out row) && row.TemplateId == templateId)
            {
                row.Context.DataContext = dataContext;
                return convertView;
            }
            var view = MvxAndroidViewFactory.BindingInflater(LayoutInflater.FromContext(Context)).Inflate(templateId, null);
            _rows.Add(view, new RowBinding { TemplateId = templateId, Context = MvxBindingEngine.Bind(view, dataContext) });
            return view;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Mvx.Resolve<IMvxMainThreadDispatcher>().RequestMainThreadAction(NotifyDataSetChanged);
        }

        private sealed class RowBinding
        {
            public int TemplateId;
            public MvxAndroidBindingContext Context;
        }
    }

    internal static class MvxAdapterViewHelpers
    {
        public static void Execute(ICommand command, object item)
        {
            if (command != null && command.CanExecute(item))
                command.Execute(item);
        }

        public static int TemplateId(IAttributeSet attrs, string name)
        {
            return attrs == null ? 0 : attrs.GetAttributeResourceValue(null, name, 0);
        }
    }

    // A list view whose rows come from ItemsSource through the MvxItemTemplate layout;
    // a tap on a row runs ItemClick with the row's item and makes it the SelectedItem.
    public class MvxListView : ListView
    {
        private readonly MvxAdapter _adapter;
        private object _selectedItem;

        public MvxListView(Context context, IAttributeSet attrs)
            : this(context, attrs, new MvxAdapter(context))
        {
        }

        // As in MvvmCross 3, a subclass may hand in its own adapter; it gets the MvxItemTemplate.
        public MvxListView(Context context, IAttributeSet attrs, MvxAdapter adapter)
            : base(context, attrs)
        {
            // A null adapter throws here in this stub, while the MvvmCross 3 list view returns
            // early on a null adapter and leaves the template and the adapter to the subclass.
            _adapter = adapter;
            _adapter.ItemTemplateId = MvxAdapterViewHelpers.TemplateId(attrs, "MvxItemTemplate");
            Adapter = _adapter;
            base.ItemClick += OnItemClick;
        }

        public IEnumerable ItemsSource
        {
            get { return _adapter.ItemsSource; }
            set { _adapter.ItemsSource = value; }
        }

        public int ItemTemplateId
        {
            get { return _adapter.ItemTemplateId; }
            set { _adapter.ItemTemplateId = value; }
        }

        /// <summary>
        /// This stub has no ItemLongClick command, which the MvvmCross 3 list view also offers for
        /// a long press on a row.
        /// </summary>
        public new ICommand ItemClick { get; set; }

        public event EventHandler SelectedItemChanged;

        public object SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (Equals(_selectedItem, value))
                    return;
                _selectedItem = value;
                var handler = SelectedItemChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        private void OnItemClick(object sender, ItemClickEventArgs e)
        {
            var item = _adapter.GetRawItem(e.Position);
            SelectedItem = item;
            MvxAdapterViewHelpers.Execute(ItemClick, item);
        }
    }

    // A spinner whose entries come from ItemsSource through the MvxItemTemplate layout;
    // SelectedItem follows the selection both ways.
    public class MvxSpinner : Spinner
    {
        private readonly MvxAdapter _adapter;
        private object _selectedItem;
        private bool _selecting;

        public MvxSpinner(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            _adapter = new MvxAdapter(context) { ItemTemplateId = MvxAdapterViewHelpers.TemplateId(attrs, "MvxItemTemplate") };
            Adapter = _adapter;
            ItemSelected += OnItemSelected;
        }

        public IEnumerable ItemsSource
        {
            get { return _adapter.ItemsSource; }
            set { _adapter.ItemsSource = value; }
        }

        public int ItemTemplateId
        {
            get { return _adapter.ItemTemplateId; }
            set { _adapter.ItemTemplateId = value; }
        }

        public event EventHandler SelectedItemChanged;

        public object SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (Equals(_selectedItem, value))
                    return;
                _selectedItem = value;
                _selecting = true;
                SetSelection(_adapter.GetPosition(value));
                _selecting = false;
                var handler = SelectedItemChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        private void OnItemSelected(object sender, ItemSelectedEventArgs e)
        {
            if (!_selecting)
                SelectedItem = _adapter.GetRawItem(e.Position);
        }
    }
}
