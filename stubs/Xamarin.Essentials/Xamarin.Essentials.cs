// Stand-in for Xamarin.Essentials (Android build): the geolocation, platform and main-thread members the app calls.
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public enum GeolocationAccuracy
    {
        Best = 5
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }

        public GeolocationAccuracy DesiredAccuracy { get; set; }

        public TimeSpan Timeout { get; set; }
    }

    public class Location
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Altitude { get; set; }

        public double? Accuracy { get; set; }

        public DateTimeOffset Timestamp { get; set; }
    }

    // GPS is a device: positions come from the stand-in device.
    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync()
        {
            throw new NotImplementedException();
        }

        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            throw new NotImplementedException();
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public class PermissionException : UnauthorizedAccessException
    {
    }

    public static class Platform
    {
        static volatile Activity currentActivity;

        public static void Init(Activity activity, Bundle bundle)
        {
            currentActivity = activity;
        }

        public static void OnResume(Activity activity = null)
        {
            if (activity != null)
            {
                currentActivity = activity;
            }
        }

        // Completes this library's own pending permission requests; the app makes none through it.
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }

    public static class MainThread
    {
        public static bool IsMainThread => Looper.MainLooper.IsCurrentThread;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
            {
                action();
            }
            else
            {
                new Handler(Looper.MainLooper).Post(action);
            }
        }
    }
}
