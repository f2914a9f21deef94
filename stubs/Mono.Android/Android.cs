// Stand-in for the Android platform (Mono.Android): the Android namespace (Manifest permissions, framework resource ids).
// The host example plays the rest of Android: it reads the device's screens and dialogs.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AndroidHost")]
// The phone's GPS and camera (Android.App.Device) are read by the stand-ins of the libraries that use them.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Xamarin.Essentials")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ZXing.Net.Mobile")]

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Camera = "android.permission.CAMERA";
        }
    }

    public static class Resource
    {
        public static class Id
        {
            public const int Tabcontent = 16908305;
            public const int Tabhost = 16908306;
            public const int Tabs = 16908307;
            public const int Title = 16908310;
        }
    }
}
