/*
 * Base class for screens shown inside a fragment navigation. It keeps the app context and
 * navigation service given at construction and exposes them, together with the state and current
 * space read through the context. It also carries bindable waiting and title values and optional
 * app-bar buttons and menu items, which subclasses fill through the protected fields. Its helpers
 * step back, re-apply the active screen or cancel pending jumps on the context bus.
 */
using System;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public abstract class FrameViewModelBase : Screen
    {
        protected readonly AppContext context;
        /// <summary>
        /// Only the constructors assign this, and it is not checked for null, so every navigation
        /// helper below needs a non-null service.
        /// </summary>
        protected readonly IFragmentNavigationService gcn;

        protected AppContext Context
        {
            get
            {
                return context;
            }
        }

        protected IFragmentNavigationService Navigation
        {
            get
            {
                return gcn;
            }
        }

        protected AppState State
        {
            get
            {
                return Context.State;
            }
        }

        protected Space CurrentSpace
        {
            get
            {
                return Context.CurrentSpace;
            }
        }

        private bool _IsWaiting;
        public bool IsWaiting
        {
            get
            {
                return _IsWaiting;
            }
            set
            {
                _IsWaiting = value;
                NotifyOfPropertyChange(() => IsWaiting);
            }
        }

        private string _Title;
        public string Title
        {
            get
            {
                return _Title;
            }
            set
            {
                _Title = value;
                NotifyOfPropertyChange(() => Title);
            }
        }

        /// <summary>
        /// True as soon as a subclass assigns ButtonsInternal, even to an empty collection. No
        /// change notification is raised for it.
        /// </summary>
        public bool ShowApplicationBar
        {
            get
            {
                return Buttons != null;
            }
        }

        protected BindableCollection<ApplicationBarIconButton> ButtonsInternal;
        public BindableCollection<ApplicationBarIconButton> Buttons
        {
            get
            {
                return ButtonsInternal;
            }
        }

        protected BindableCollection<ApplicationBarMenuItem> ItemsInternal;
        public BindableCollection<ApplicationBarMenuItem> Items
        {
            get
            {
                return ItemsInternal;
            }
        }

        /// <summary>
        /// A null context throws ArgumentNullException before any field is set; navigation is
        /// stored without a check.
        /// </summary>
        public FrameViewModelBase(AppContext context, IFragmentNavigationService navigation)
            : base()
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            gcn = navigation;
            this.context = context;
        }

        public FrameViewModelBase(AppContext context, IFragmentNavigationService navigation, string Title)
            : base()
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            gcn = navigation;
            this.context = context;
            // Assigned through the property, so a Title change notification fires during
            // construction.
            this.Title = Title;
        }

        /// <summary>
        /// Reading this calls DoBack on the navigation service and returns the negated result, so
        /// each read also performs the back step.
        /// </summary>
        public bool CanGoHome
        {
            get
            {
                return !gcn.DoBack();
            }
        }

        public void DoBack()
        {
            gcn.DoBack();
        }

        /// <summary>
        /// Cancels three specific pending jumps on the bus: snags to file tree, picture shelf to
        /// file tree, and file tree to snags.
        /// </summary>
        public void CancelJump()
        {
            Context.Bus.Cancel<SnagsContainerViewModel, FileTreeContainerViewModel>();
            Context.Bus.Cancel<PictureShelfContainerViewModel, FileTreeContainerViewModel>();
            Context.Bus.Cancel<FileTreeContainerViewModel, SnagsContainerViewModel>();
        }

        /// <summary>
        /// Re-applies the service's own current active item.
        /// </summary>
        public void SetActive()
        {
            gcn.SetActive(gcn.Active);
        }

        public virtual void Actualise()
        {
        }
    }
}
