/*
 * Implements an Android action-mode callback that lets the mode start, consumes every item click
 * without acting on it, and does nothing when the mode ends.
 */
using Android.Runtime;
using Android.Views;
using Java.Interop;

namespace Torbeno.Mobile.NorroTor.Views
{
    public class EditSpaceActionMode : Java.Lang.Object, ActionMode.ICallback
    {
        public bool OnActionItemClicked(ActionMode mode, IMenuItem menu)
        {
            return true;
        }
        public bool OnCreateActionMode(ActionMode mode, IMenu menu)
        {
            return true;
        }

        public void OnDestroyActionMode(ActionMode mode)
        {
        }

        /// <summary>
        /// Returning false tells Android that the menu was not changed here.
        /// </summary>
        public bool OnPrepareActionMode(ActionMode mode, IMenu menu)
        {
            return false;
        }
    }
}
