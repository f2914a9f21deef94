/*
 * Declares a fragment navigator that moves forward with Go, goes back through DoBack or the GoBack
 * overloads, and reports Active, CanGoBack and the navigation stack count.
 */
using System;

namespace Torbeno.Mobile
{
    public interface IFragmentNavigationService
    {
        object Active { get; }

        event Action<object, FragmentNavigatingEventArgs> Navigating;
        event Action<object, EventArgs> NavigatingBack;

        bool CanGoBack { get; }
        /// <summary>
        /// DoBack returns a bool, while every GoBack overload returns nothing.
        /// </summary>
        bool DoBack();
        void GoBack();
        void GoBack(bool invisible);
        void GoBack(bool invisible, bool setActive);
        void Go(object viewModel);
        void Activate(object viewModel);
        void Reset();
        void FullReset();
        void ActualiseCurrent();
        void CancelJump();
        void SetActive(object viewModel);
        void Refresh();
        int GetNavStackCount { get; }
    }
}
