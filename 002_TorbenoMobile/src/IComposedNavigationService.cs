/*
 * Declares navigation that spans fragment navigators: a Navigating event, switching the active
 * IFragmentNavigationService, resets and application bar setup.
 */
using System;
using Torbeno.Mobile.NorroTor;
using PageFiles.Tree;

namespace Torbeno.Mobile
{
    public interface IComposedNavigationService
    {
        event Action<object, ComposedNavigatingEventArgs> Navigating;

        void SetActiveFragmentNavigation(IFragmentNavigationService navigation);
        void Reset(bool gotostart);
        /// <summary>
        /// SoftReset is awaitable, unlike Reset, which is synchronous and takes a gotostart flag.
        /// </summary>
        System.Threading.Tasks.Task SoftReset();
        void SetApplicationBar(IFragmentNavigationService navigation);
        void SetApplicationBar2(object vm);
    }
}
