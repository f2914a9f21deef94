// Stand-in for DeapExtensions (grouped-list binding for MvvmCross on Android): the group list view the layouts name.
using Android.Content;
using Android.Util;
using Android.Widget;

namespace DeapExtensions.Binding.Droid.Views
{
    // Grouped list (group headers and their items). FirstVisiblePosition, Count and
    // SetSelectionFromTop, which the app calls, come from ListView.
    public class BindableGroupListView : ListView
    {
        public BindableGroupListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}

namespace DeapExtensions.Binding.Droid.Target
{
    // Setup imports this namespace but uses nothing from it; the type keeps the namespace in the assembly.
    public static class DeapTargetBindings
    {
    }
}
