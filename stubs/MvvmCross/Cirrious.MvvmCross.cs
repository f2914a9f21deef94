// Stand-in for MvvmCross 3 (Cirrious.MvvmCross): view models, commands, the application, the views container, localization and plugins.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Core;
using Cirrious.CrossCore.Exceptions;

namespace Cirrious.MvvmCross.ViewModels
{
    public interface IMvxViewModel
    {
        void Start();
    }

    public abstract class MvxNotifyPropertyChanged : MvxMainThreadDispatchingObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            var member = property.Body as MemberExpression;
            if (member == null)
                throw new ArgumentException("The expression must name a property", "property");
            RaisePropertyChanged(member.Member.Name);
        }

        // Listeners are called on the main thread.
        public void RaisePropertyChanged(string whichProperty)
        {
            var args = new PropertyChangedEventArgs(whichProperty);
            InvokeOnMainThread(() =>
            {
                var handler = PropertyChanged;
                if (handler != null)
                    handler(this, args);
            });
        }
    }

    public abstract class MvxNavigatingObject : MvxNotifyPropertyChanged
    {
        // The view dispatcher shows the view of TViewModel, which then loads a new TViewModel.
        protected bool ShowViewModel<TViewModel>()
            where TViewModel : IMvxViewModel
        {
            return Mvx.Resolve<IMvxViewDispatcher>().ShowViewModel(new MvxViewModelRequest(typeof(TViewModel)));
        }
    }

    public abstract class MvxViewModel : MvxNavigatingObject, IMvxViewModel
    {
        public virtual void Start()
        {
        }
    }

    public class MvxCommand : ICommand
    {
        private readonly Action _execute;

        public MvxCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    public class MvxCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public MvxCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }

    public class MvxViewModelRequest
    {
        public MvxViewModelRequest(Type viewModelType)
        {
            ViewModelType = viewModelType;
        }

        public Type ViewModelType { get; private set; }
    }

    public interface IMvxViewModelLoader
    {
        IMvxViewModel LoadViewModel(MvxViewModelRequest request);
    }

    // Builds the view model by constructor injection and starts it.
    internal class MvxViewModelLoader : IMvxViewModelLoader
    {
        public IMvxViewModel LoadViewModel(MvxViewModelRequest request)
        {
            var viewModel = (IMvxViewModel)Mvx.IocConstruct(request.ViewModelType);
            // Only Start is called in this stub, whereas MvvmCross first calls the view model's
            // Init with the request's parameters and reloads any saved state.
            viewModel.Start();
            return viewModel;
        }
    }

    public interface IMvxViewDispatcher
    {
        bool ShowViewModel(MvxViewModelRequest request);
    }

    // The view model of a view that has nothing to show (the splash screen).
    internal sealed class MvxNullViewModel : MvxViewModel
    {
    }

    public interface IMvxApplication
    {
        void Initialize();
    }

    public interface IMvxAppStart
    {
        void Start(object hint = null);
    }

    public class MvxAppStart<TViewModel> : MvxNavigatingObject, IMvxAppStart
        where TViewModel : IMvxViewModel
    {
        public void Start(object hint = null)
        {
            ShowViewModel<TViewModel>();
        }
    }

    public abstract class MvxApplication : IMvxApplication
    {
        public virtual void Initialize()
        {
        }

        protected void RegisterAppStart<TViewModel>()
            where TViewModel : IMvxViewModel
        {
            Mvx.RegisterSingleton<IMvxAppStart>(new MvxAppStart<TViewModel>());
        }
    }
}

namespace Cirrious.MvvmCross.Views
{
    public interface IMvxViewsContainer
    {
        void AddAll(IDictionary<Type, Type> viewModelViewLookup);
    }

    // View-model type to view type; a later entry for a view-model type replaces the earlier one.
    internal class MvxViewsContainer : IMvxViewsContainer
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Type, Type> _bindingMap = new Dictionary<Type, Type>();

        public void AddAll(IDictionary<Type, Type> viewModelViewLookup)
        {
            lock (_lock)
            {
                foreach (var pair in viewModelViewLookup)
                    _bindingMap[pair.Key] = pair.Value;
            }
        }

        public Type GetViewType(Type viewModelType)
        {
            lock (_lock)
            {
                Type viewType;
                if (!_bindingMap.TryGetValue(viewModelType, out viewType))
                    throw new MvxException("View not found for " + viewModelType.FullName);
                return viewType;
            }
        }

        // For a view started without a request (deep link).
        public Type GetViewModelType(Type viewType)
        {
            lock (_lock)
            {
                foreach (var pair in _bindingMap)
                {
                    if (pair.Value == viewType)
                        return pair.Key;
                }
            }
            throw new MvxException("View model not found for view " + viewType.FullName);
        }
    }
}

namespace Cirrious.MvvmCross.Localization
{
    public class MvxLanguageConverter
    {
    }
}

namespace Cirrious.MvvmCross.Plugins.PictureChooser
{
    public interface IMvxPictureChooserTask
    {
    }
}

namespace Cirrious.MvvmCross.Plugins.PictureChooser.Droid
{
    public class MvxPictureChooserTask : IMvxPictureChooserTask
    {
    }
}

namespace Cirrious.MvvmCross.Plugins.JsonLocalization
{
    public interface IMvxTextProviderBuilder
    {
    }
}
