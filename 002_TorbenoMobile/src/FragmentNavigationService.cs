/*
 * Keeps a stack of view models shown in a fragment frame and shows each one through the frame's
 * Activate. Go deactivates the current item, pushes the new one, raises the level and activates
 * it. GoBack and DoBack pop the top item and unhook its missing-data handler. They then call
 * Leave, Deactivate and Dispose on it, force a garbage collection and make the new top active. Go,
 * DoBack and GoBack with activation raise Navigating, and the backward moves then raise
 * NavigatingBack. CanGoBack reads the stack count, while DoBack checks the separate
 * NavigationLevelActual.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Torbeno.Mobile.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.NorroTor;
using Cirrious.CrossCore.Core;
using Cirrious.MvvmCross.Views;

namespace Torbeno.Mobile
{
    public class FragmentNavigationService : IFragmentNavigationService
    {
        /// <summary>
        /// Set in the constructor to call the frame's Activate; SetActive, Go and GoBack with
        /// activation switch the visible item through it.
        /// </summary>
        private Action<object> SetActiveItem;

        /// <summary>
        /// Navigation depth, raised by Go and lowered by each pop; DoBack tests this counter rather
        /// than the stack count.
        /// </summary>
        private int _navigationLevelActual = 0;

        public object Active { get; private set; }

        public event Action<object, EventArgs> NavigatingBack;

        public event Action<object, FragmentNavigatingEventArgs> Navigating;

        protected void OnNavigatingBack(object sender, EventArgs e)
        {
            if (NavigatingBack != null)
            {
                NavigatingBack(sender, e);
            }
        }

        protected void OnNavigating(object sender, FragmentNavigatingEventArgs e)
        {
            if (Navigating != null)
            {
                Navigating(sender, e);
            }
        }

        /// <summary>
        /// True only with more than one stacked item, so Reset stops at the bottom item.
        /// </summary>
        public bool CanGoBack
        {
            get { return NavigationStack.Count > 1; }
        }

        public int GetNavStackCount
        {
            get { return NavigationStack.Count; }
        }

        public int NavigationLevelActual
        {
            get { return _navigationLevelActual; }
            // Negative values are clamped, e.g. assigning -1 stores 0.
            set
            {
                _navigationLevelActual = value;
                if (_navigationLevelActual < 0) _navigationLevelActual = 0;
            }
        }

        private Stack<object> NavigationStack = new Stack<object>();

        /// <summary>
        /// Subscribes to the frame's missing-data event, whose handler shows a prompt to
        /// synchronize first.
        /// </summary>
        public FragmentNavigationService(FrameScreen frame)
        {
            frame.MissingServerData += frame_MissingServerData;
            this.SetActiveItem = (o) => { frame.Activate(o); };  
        }

        private void frame_MissingServerData(object sender, EventArgs e)
        {
            MessageBox.ShowAsync("Bitte führen Sie zunächst eine Synchronisierung durch. Es fehlen noch Daten.", "Keine Daten vorhanden", "OK", "", true);
        }

        /// <summary>
        /// Just go back. This must be used if it's not necessary to Jump or if it's known that no event must
        /// be invoked (like navigation change on other screens).
        /// </summary>
        /// <returns>
        /// true if SetActiveItem was invoked, false otherwise
        /// </returns>
        public bool DoBack()
        {
            // Needs a level above 1. Example: after two Go calls the level is 2, so DoBack pops
            // and leaves level 1, and a further DoBack returns false without touching the stack.
            if (NavigationLevelActual > 1)
            {
                NavigationLevelActual--;
                bool cancel = false;
                var current = NavigationStack.Peek();
                NavigationStack.Pop();
                if (current is FrameScreen) ((FrameScreen)current).MissingServerData -= frame_MissingServerData;
                var viewLifecycle = current as ILeave;
                if (viewLifecycle != null)
                {
                    viewLifecycle.Leave(cancel);
                }
                // Each popped item goes through Leave, then Deactivate, then Dispose.
                Deactivate(current);
                if (current is IDisposable)
                {
                    ((IDisposable)current).Dispose();
                }
                current = null;
                //Trying to save my app from the ever-growing memory consumption
                GC.Collect();
                // Blocks the calling thread until pending finalizers have run.
                GC.WaitForPendingFinalizers();

                object navstackTop = null;
                if (NavigationStack.Count > 0)
                {
                    navstackTop = NavigationStack.Peek();
                }
                // DoBack does not call SetActiveItem; it only records the new top as Active and
                // raises the events. Active becomes null if the stack is now empty.
                Active = navstackTop;
                OnNavigating(this, new FragmentNavigatingEventArgs(navstackTop as Torbeno.Mobile.NorroTor.ViewModels.FrameViewModelBase, cancel));
                OnNavigatingBack(this, new EventArgs());
                return true;
            }
            return false;
        }

        public void SetActive(object vm)
        {
            SetActiveItem(vm);
        }

        public void GoBack(bool invisible)
        {
            GoBack(invisible, true);
        }

        public void GoBack(bool invisible, bool doOnActivate)
        {
            // Needs at least two stacked items: Stack.Peek throws InvalidOperationException on an
            // empty stack, here and again at the second Peek below. Reset meets this by looping on
            // CanGoBack.
            var current = NavigationStack.Peek();
            NavigationStack.Pop();
            NavigationLevelActual--;
            if (current is FrameScreen) ((FrameScreen)current).MissingServerData -= frame_MissingServerData;
            var viewLifecycle = current as ILeave;
            if (viewLifecycle != null)
            {
                viewLifecycle.Leave(invisible);
            }
            Deactivate(current);
            if (current is IDisposable)
            {
                ((IDisposable)current).Dispose();
            }
            current = null;
            // Trying to save my app from the ever-growing memory consumption
            GC.Collect();
            GC.WaitForPendingFinalizers();

            object navstackTop = NavigationStack.Peek();
            if (doOnActivate)
            {
                // The ViewModel is actually the WorkSpace, i.e. a UIElement
                SetActiveItem(navstackTop);
                Active = navstackTop;

                OnNavigating(this, new FragmentNavigatingEventArgs(navstackTop as Torbeno.Mobile.NorroTor.ViewModels.FrameViewModelBase, invisible));
                OnNavigatingBack(this, new EventArgs());
            } 
            else 
            {
                // Workspace is on top of the list (see Go(...)) or navstackTop is the FrameScreen
                // Anyway - it's is visible - no need to call SetActiveItem
                Active = navstackTop;
            }
        }

        public void GoBack()
        {
            GoBack(false);
        }

        /// <summary>
        /// Only raises Navigating for the given view model; it neither stacks nor activates it.
        /// </summary>
        public void Activate(object viewModel)
        {
            OnNavigating(this, new FragmentNavigatingEventArgs(viewModel as Torbeno.Mobile.NorroTor.ViewModels.FrameViewModelBase, false));
        }

        /// <summary>
        /// Acts only when Active is a FrameViewModelBase; null or any other object is ignored.
        /// </summary>
        public void ActualiseCurrent()
        {
            var current = Active;
            if (current != null && current is FrameViewModelBase)
            {
                ((FrameViewModelBase)current).Actualise();
            }
        }

        /// <summary>
        /// Same guard as ActualiseCurrent, forwarding to the view model's CancelJump.
        /// </summary>
        public void CancelJump()
        {
            var current = Active;
            if (current != null && current is FrameViewModelBase)
            {
                ((FrameViewModelBase)current).CancelJump();
            }
        }

        /// <summary>
        /// Pushes the viewModel to the NavigationStack, Deactivates the Current, Activates the new one via SetActiveItem
        /// </summary>
        /// <param name="viewModel"></param>
        public void Go(object viewModel)
        {
            // Deactivate ignores null, so the first Go, with no Active yet, is fine.
            Deactivate(Active);
            NavigationStack.Push(viewModel);
            NavigationLevelActual++;
            SetActiveItem(viewModel);
            Active = viewModel;

            OnNavigating(this, new FragmentNavigatingEventArgs(viewModel as Torbeno.Mobile.NorroTor.ViewModels.FrameViewModelBase, false));
        }

        private static void Deactivate(object current)
        {
            var deact = current as IDeactivate;
            if (deact != null)
            {
                deact.Deactivate();
            }
        }

        /// <summary>
        /// Pops with invisible set until one item remains, which then stays as Active.
        /// </summary>
        public void Reset()
        {
            while (CanGoBack)
            {
                GoBack(true);
            }
        }

        /// <summary>
        /// After Reset's loop, clears the last item without Leave, Deactivate or Dispose, then
        /// zeroes the level and Active.
        /// </summary>
        public void FullReset()
        {
            while (CanGoBack)
            {
                GoBack(true);
            }

            if (NavigationStack.Count > 0)
            {
                NavigationStack.Clear();
                NavigationLevelActual = 0;
                Active = null;
            }
        }

        /// <summary>
        /// Raises Navigating again for the top item without changing the stack; an empty stack does
        /// nothing.
        /// </summary>
        public void Refresh()
        {
            if (NavigationStack.Count > 0)
            {
                var vm = NavigationStack.Peek();
                OnNavigating(this, new FragmentNavigatingEventArgs(vm as Torbeno.Mobile.NorroTor.ViewModels.FrameViewModelBase, false));
            }
        }

    }
}
