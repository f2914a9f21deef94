// Stand-in for Xamarin.Essentials (Android build): the geolocation, platform, main-thread and secure-storage members the app calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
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

    // GPS is a device: the stand-in phone's position is in its settings file (see Android.App.Device), a
    // fresh fix each time it is asked. A phone without a fix answers null; here at once, not after the
    // request's timeout.
    public static class Geolocation
    {
        /// <summary>
        /// Xamarin.Essentials answers here with the platform's cached fix, which may be old; this
        /// stub gives the same current reading from the settings file that GetLocationAsync gives,
        /// stamped with the present time.
        /// </summary>
        public static Task<Location> GetLastKnownLocationAsync()
        {
            return Task.FromResult(DevicePosition());
        }

        /// <summary>
        /// The request's desired accuracy is ignored, and no permission check is made, so this stub
        /// never throws the PermissionException that Xamarin.Essentials raises when location access
        /// has not been granted.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            return Task.FromResult(DevicePosition());
        }

        static Location DevicePosition()
        {
            if (!File.Exists(Device.SettingsFile))
            {
                return null;
            }
            using (var settings = JsonDocument.Parse(File.ReadAllText(Device.SettingsFile)))
            {
                var root = settings.RootElement;
                if (!root.TryGetProperty("Latitude", out var latitude) || !root.TryGetProperty("Longitude", out var longitude))
                {
                    return null;
                }
                return new Location
                {
                    Latitude = latitude.GetDouble(),
                    Longitude = longitude.GetDouble(),
                    Altitude = root.TryGetProperty("Altitude", out var altitude) ? altitude.GetDouble() : (double?)null,
                    Accuracy = root.TryGetProperty("Accuracy", out var accuracy) ? accuracy.GetDouble() : (double?)null,
                    Timestamp = DateTimeOffset.Now,
                };
            }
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

    // The device's secure storage: on the stand-in device a file in the device data folder (the
    // Personal folder), keeping each key's text as it was set.
    public static class SecureStorage
    {
        static readonly object padlock = new object();

        static string FilePath => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "securestorage.json");

        static Dictionary<string, string> Load()
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
        }

        static void Store(Dictionary<string, string> values)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }

        public static Task<string> GetAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            lock (padlock)
            {
                return Task.FromResult(Load().TryGetValue(key, out var value) ? value : null);
            }
        }

        public static Task SetAsync(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            lock (padlock)
            {
                var values = Load();
                values[key] = value;
                Store(values);
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            lock (padlock)
            {
                var values = Load();
                if (!values.Remove(key))
                {
                    return false;
                }
                Store(values);
                return true;
            }
        }
    }
}
