/*
 * Declares a minimal navigation contract: a Navigating event of type NavigatingCancelEventHandler,
 * and GoBack.
 */
using System.Windows.Navigation;

namespace Torbeno.Mobile
{
    public interface INavigationService
    {
        event NavigatingCancelEventHandler Navigating;

        void GoBack();
    }
}
