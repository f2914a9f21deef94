/*
 * Mutable holder grouping a title, ModuleInfo, Screen, navigation service and two flags for one
 * home entry, with no behaviour of its own.
 */
using Torbeno.Mobile;

namespace Torbeno.Mobile.ViewModels
{
    public class HomeItemViewModel
    {
        public HomeItemViewModel() : base()
        {
        }

        public string Title { get; set; }
        public ModuleInfo Info { get; set; }
        public Screen ViewModel { get; set; }
        public IFragmentNavigationService Navigation { get; set; }

        public bool ShowInTabNavigation { get; set; }

        public bool Resetted { get; set; }
    }
}
