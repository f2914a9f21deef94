using Android.OS;

namespace Torbeno
{
    /// <summary>
    /// Permissions the app asks for by its own rule.
    /// </summary>
    public static class AppPermissions
    {
        /// <summary>
        /// Reading the device's pictures: READ_MEDIA_IMAGES from Android 13 (API 33) on, where
        /// READ_EXTERNAL_STORAGE no longer grants it; READ_EXTERNAL_STORAGE before.
        /// </summary>
        public static string MediaAccessPermission
        {
            get
            {
                return Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu
                    ? "android.permission.READ_MEDIA_IMAGES"
                    : "android.permission.READ_EXTERNAL_STORAGE";
            }
        }
    }
}
