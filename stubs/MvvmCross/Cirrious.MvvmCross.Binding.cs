// Stand-in for MvvmCross 3 (Cirrious.MvvmCross.Binding): target bindings, the target-binding factory registry and context anchors.
using System;
using System.Collections.Generic;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Cirrious.MvvmCross.Binding
{
    public enum MvxBindingMode
    {
        Default = 0,
        TwoWay,
        OneWay,
        OneTime,
        OneWayToSource
    }
}

namespace Cirrious.MvvmCross.Binding.Bindings.Target
{
    public class MvxTargetChangedEventArgs : EventArgs
    {
        public MvxTargetChangedEventArgs(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public interface IMvxTargetBinding : IDisposable
    {
        Type TargetType { get; }
        MvxBindingMode DefaultMode { get; }
        void SetValue(object value);
        void SubscribeToEvents();
        event EventHandler<MvxTargetChangedEventArgs> ValueChanged;
    }
}

namespace Cirrious.MvvmCross.Binding.Bindings.Target.Construction
{
    public class MvxTypeAndNamePair
    {
        public MvxTypeAndNamePair(Type type, string name)
        {
            Type = type;
            Name = name;
        }

        public Type Type { get; private set; }
        public string Name { get; private set; }
    }

    public interface IMvxPluginTargetBindingFactory
    {
        IEnumerable<MvxTypeAndNamePair> SupportedTypes { get; }
        IMvxTargetBinding CreateBinding(object target, string targetName);
    }

    public interface IMvxTargetBindingFactoryRegistry
    {
        void RegisterFactory(IMvxPluginTargetBindingFactory factory);
        bool TryCreateBinding(object target, string targetName, out IMvxTargetBinding binding);
    }

    public class MvxCustomBindingFactory<TTarget> : IMvxPluginTargetBindingFactory
        where TTarget : class
    {
        private readonly string _targetName;
        private readonly Func<TTarget, IMvxTargetBinding> _targetBindingCreator;

        public MvxCustomBindingFactory(string targetName, Func<TTarget, IMvxTargetBinding> targetBindingCreator)
        {
            _targetName = targetName;
            _targetBindingCreator = targetBindingCreator;
        }

        public IEnumerable<MvxTypeAndNamePair> SupportedTypes
        {
            get { return new[] { new MvxTypeAndNamePair(typeof(TTarget), _targetName) }; }
        }

        public IMvxTargetBinding CreateBinding(object target, string targetName)
        {
            var castTarget = target as TTarget;
            return castTarget == null ? null : _targetBindingCreator(castTarget);
        }
    }

    // Creates bindingType with the constructor (target, PropertyInfo of targetName on the target).
    public class MvxSimplePropertyInfoTargetBindingFactory : IMvxPluginTargetBindingFactory
    {
        private readonly Type _bindingType;
        private readonly Type _targetType;
        private readonly string _targetName;

        public MvxSimplePropertyInfoTargetBindingFactory(Type bindingType, Type targetType, string targetName)
        {
            _bindingType = bindingType;
            _targetType = targetType;
            _targetName = targetName;
        }

        public IEnumerable<MvxTypeAndNamePair> SupportedTypes
        {
            get { return new[] { new MvxTypeAndNamePair(_targetType, _targetName) }; }
        }

        public IMvxTargetBinding CreateBinding(object target, string targetName)
        {
            var property = target.GetType().GetProperty(_targetName);
            return property == null ? null : (IMvxTargetBinding)Activator.CreateInstance(_bindingType, target, property);
        }
    }

    public static class MvxTargetBindingFactoryRegistryExtensions
    {
        public static void RegisterCustomBindingFactory<TView>(this IMvxTargetBindingFactoryRegistry registry, string customName, Func<TView, IMvxTargetBinding> creator)
            where TView : class
        {
            registry.RegisterFactory(new MvxCustomBindingFactory<TView>(customName, creator));
        }
    }
}

namespace Cirrious.MvvmCross.Binding.BindingContext
{
    public interface IMvxBindingContext
    {
    }
}

namespace Cirrious.MvvmCross.Binding.Droid.BindingContext
{
    public interface IMvxAndroidBindingContext : Cirrious.MvvmCross.Binding.BindingContext.IMvxBindingContext
    {
    }
}

namespace Cirrious.MvvmCross.Binding.Droid.Target
{
    // Shows the asset image whose path is bound.
    public class MvxImageViewImageTargetBinding : IMvxTargetBinding
    {
        private readonly ImageView _imageView;

        public MvxImageViewImageTargetBinding(ImageView imageView)
        {
            _imageView = imageView;
        }

        public Type TargetType
        {
            get { return typeof(string); }
        }

        public MvxBindingMode DefaultMode
        {
            get { return MvxBindingMode.OneWay; }
        }

        public event EventHandler<MvxTargetChangedEventArgs> ValueChanged;

        /// <summary>
        /// In this stub every value passed in throws, unlike MvvmCross, whose binding loads the
        /// image at the bound path into the ImageView.
        /// </summary>
        public void SetValue(object value)
        {
            // Needs the asset image loading of the binding engine.
            throw new NotImplementedException();
        }

        public void SubscribeToEvents()
        {
        }

        public void Dispose()
        {
        }
    }
}
