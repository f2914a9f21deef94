/*
 * Exposes a read-only SiteViewName string.
 */
using Torbeno.Mobile.ViewModels;

namespace Torbeno.Mobile.NorroTor
{
    public interface ISwitchableView
    {
        string SiteViewName { get; }
    }
}
