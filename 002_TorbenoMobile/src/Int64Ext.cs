using Torbeno.Mobile.NorroTor.ViewModels;

namespace Torbeno.Mobile
{
    public static class Int64Ext
    {
        /// <summary>
        /// A byte count in the largest fitting unit, e.g. "1,50 KB"; see
        /// FileTreeListItemViewModel.ToScaledByteString.
        /// </summary>
        public static string ToScaledByteString(this long bytes)
        {
            return FileTreeListItemViewModel.ToScaledByteString(bytes);
        }
    }
}
