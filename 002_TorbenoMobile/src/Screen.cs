using System;
using System.Linq.Expressions;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.ViewModels;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Base of the screen view models that MvvmCross shows. Activate runs OnInitialize once, on the
    /// first activation, and OnActivate on every activation; activating an active screen does
    /// nothing until it is deactivated. Starting the view model through MvvmCross activates it.
    /// </summary>
    public class Screen : MvxViewModel, IActivate, IDeactivate
    {
        private bool isInitialized;

        public bool IsActive { get; private set; }

        public event EventHandler<ActivationEventArgs> Activated;

        public override void Start()
        {
            base.Start();
            Activate();
        }

        public void Activate()
        {
            if (IsActive)
                return;

            bool initializedNow = false;
            if (!isInitialized)
            {
                isInitialized = true;
                initializedNow = true;
                OnInitialize();
            }

            IsActive = true;
            OnActivate();

            EventHandler<ActivationEventArgs> handler = Activated;
            if (handler != null)
                handler(this, new ActivationEventArgs { WasInitialized = initializedNow });
        }

        public void Deactivate()
        {
            IsActive = false;
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnActivate()
        {
        }

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            RaisePropertyChanged(property);
        }

        public virtual void Refresh()
        {
            RaisePropertyChanged(string.Empty);
        }
    }
}
