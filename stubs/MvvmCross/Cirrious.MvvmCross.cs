// Stand-in for MvvmCross 3 (Cirrious.MvvmCross): view models, commands, the application, the views container, localization and plugins.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Core;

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
        protected bool ShowViewModel<TViewModel>()
            where TViewModel : IMvxViewModel
        {
            // Needs the view presenter.
            throw new NotImplementedException();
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
