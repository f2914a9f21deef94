/*
 * Edits a snag's geo-coordinate and keeps two values apart: Value, the coordinate to be stored,
 * and LiveCoordinate with its display string CurrentLiveValue, the reading shown to the user. On
 * construction a local-only snag without a coordinate either starts a position fix or is set to
 * unknown, depending on captureGpsData; otherwise the display shows the stored value. The update
 * and delete commands ask for confirmation first. An update runs on a background task, resets both
 * values to unknown, awaits GetCurrentGeoPosition and writes the fix into Value only if nothing
 * else was set meanwhile. AcceptCurrentLiveValue copies the live reading into Value.
 */
using System;
using System.Linq.Expressions;
using System.Windows.Input;
using Torbeno;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Cirrious.MvvmCross.ViewModels;
using NLog;
using System.Threading.Tasks;
using System.Windows;
using Xamarin.Essentials;
using System.Diagnostics;

namespace Torbeno.Mobile.ViewModels.Tree3
{
    public class GeoCoordinateEditViewModel : EditViewModelBase<GeoCoordinate>
    {
        private string _CurrentLiveValue;
        private GeoCoordinate LiveCoordinate;
        public string CurrentLiveValue
        {
            get
            {
                return _CurrentLiveValue;
            }
            set
            {
                _CurrentLiveValue = value;
                this.NotifyOfPropertyChange(() => CurrentLiveValue);
            }
        }

        private string _StatusText;
        public string StatusText
        {
            get
            {
                return _StatusText;
            }
            set
            {
                _StatusText = value;
                this.NotifyOfPropertyChange(() => StatusText);
            }
        }

        public GeoCoordinateEditViewModel(SnagRecord snag, bool captureGpsData)
            : base(snag.Coordinate)
        {
            // Both branches set the live display themselves, so the early return skips the display
            // of the empty stored value.
            if (snag.IsLocalOnly && snag.Coordinate.Value == null)
            {
                if (captureGpsData)
                {
                    UpdateGeoCoordinates();
                }
                else
                {
                    DeleteGeoCoordinates();
                }
                return;
            }

            SetCurrentLiveValue(TreeValue == null ? null : TreeValue.Value);
        }

        #region MVC commands

        public System.Windows.Input.ICommand UpdateGCCommand
        {
            get
            {
                return new MvxCommand(new Action(UpdateGeoCoordinatesDialog));
            }
        }

        private async void UpdateGeoCoordinatesDialog()
        {
            var result = await MessageBox.ShowAsync("Wollen Sie die Koordinaten aktualisieren?", "Standortkoordinaten", "OK", "Abbrechen", true);

            if (result == MessageBoxResult.OK)
            {
                UpdateGeoCoordinates();
            }
        }

        /// <summary>
        /// The property setters and their change notifications run on a thread-pool thread here;
        /// GetCurrentGeoPosition catches its own exceptions, so a failed fix ends as an unknown
        /// coordinate with status "Fertig!".
        /// </summary>
        private void UpdateGeoCoordinates()
        {
            _ = Task.Run(async () =>     // -> fire and forget
            {
                SetStatusText("Ermittle Position");
                Value = GeoCoordinate.Unknown;
                SetCurrentLiveValue(GeoCoordinate.Unknown);

                var gc = await GetCurrentGeoPosition();
                // Value is overwritten only if it is still null or unknown, so a coordinate
                // accepted while the fix was pending is kept; the live display always gets the new
                // reading.
                if (Value == null || Value.IsUnknown)
                {
                    Value = gc;
                }
                SetCurrentLiveValue(gc);
                SetStatusText("Fertig!");
            });
        }

        public System.Windows.Input.ICommand DeleteGCCommand
        {
            get
            {
                return new MvxCommand(new Action(DeleteGeoCoordinatesDialog));
            }
        }

        private async void DeleteGeoCoordinatesDialog()
        {
            var result = await MessageBox.ShowAsync("Wollen Sie die Koordinaten löschen?", "Standortkoordinaten", "OK", "Abbrechen", true);

            if (result == MessageBoxResult.OK)
            {
                DeleteGeoCoordinates();
            }
        }

        /// <summary>
        /// Deleting stores GeoCoordinate.Unknown rather than null, for both the stored and the
        /// displayed value.
        /// </summary>
        private void DeleteGeoCoordinates()
        {
            Value = GeoCoordinate.Unknown;
            SetCurrentLiveValue(GeoCoordinate.Unknown);
        }

        #endregion MVC commands

        /// <summary>
        /// Reuses the last known fix when it is recent and precise enough; otherwise it requests a
        /// best-accuracy fix with a 10-second timeout and logs its timing and values. Every
        /// exception, and a null result, ends in GeoCoordinate.Unknown.
        /// </summary>
        public static async Task<GeoCoordinate> GetCurrentGeoPosition()
        {
            Location location = null;
            try
            {
              
                var location1 = await Geolocation.GetLastKnownLocationAsync();
                if (location1 != null)
                {
                    // Both limits must hold: a fix 4 s old with accuracy 8 is reused, while one 15
                    // s old or with accuracy 25 triggers a new request.
                    if ((DateTimeOffset.Now - location1.Timestamp).TotalSeconds < 10 && location1.Accuracy < 20)
                    {
                        // Recent and precise enough, no new fix needed.
                        return GetGeoCoordinate(location1);
                    }
                }

                var sw = Stopwatch.StartNew();
                location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10)));
                sw.Stop();

                // A null location is written into the log line as text, so the line is logged even
                // when no fix arrived.
                NLog.LogManager.GetLogger("gps").Log(NLog.LogLevel.Info, "[GeoLocationEditVM] UTCTime, LocationTimeStamp, Dauer, Latitude, Longitude, Accuracy : " 
                    + DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss ttt") + ", " 
                    + (location == null ? " location is null" : location.Timestamp.ToString("dd.MM.yyyy HH:mm:ss ttt")) + ", " 
                    + sw.ElapsedMilliseconds.ToString() + "ms, "
                    + (location == null ? " location is null" : location.Latitude.ToString()) + ", "
                    + (location == null ? " location is null" : location.Longitude.ToString()) + ", "
                    + (location == null ? " location is null" : location.Accuracy.ToString()));
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                // Handle not supported on device exception
                location = null;
                LogManager.GetLogger("gps").Error(fnsEx, "[GeoLocationEditVM_FeatureNotSupportedException] Error:" + fnsEx.Message);
            }
            catch (PermissionException pEx)
            {
                // Handle permission exception
                location = null;
                LogManager.GetLogger("gps").Error(pEx, "[GeoLocationEditVM_PermissionException] Error:" + pEx.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Handle permission exception
                location = null;
                LogManager.GetLogger("gps").Error(ex, "[GeoLocationEditVM_UnauthorizedAccessException] Error:" + ex.Message);
            }
            catch (TaskCanceledException tcEx)
            {
                // Catches case where user cancels dialog.
                location = null;
                LogManager.GetLogger("gps").Error(tcEx, "[GeoLocationEditVM_TaskCanceledException] Error:" + tcEx.Message);
            }
            catch (Exception ex)
            {
                // Unable to get location
                location = null;
                LogManager.GetLogger("gps").Error(ex, "[GeoLocationEditVM_Exception] Error:" + ex.Message);
            }

            if (location != null)
            {
                return GetGeoCoordinate(location);
            }

            return GeoCoordinate.Unknown;
        }

        private void SetStatusText(string status)
        {
            StatusText = "Ortungsdienst-Status: " + status;
        }

        private void SetCurrentLiveValue(GeoCoordinate gc)
        {
            LiveCoordinate = gc;
            // A null coordinate, or a null ToString result, becomes an empty display string.
            var v = gc == null ? "" : gc.ToString();
            CurrentLiveValue = v ?? "";
        }

        /// <summary>
        /// Only latitude, longitude and altitude are carried over; the accuracy and the timestamp
        /// of the Location are dropped.
        /// </summary>
        private static Torbeno.GeoCoordinate GetGeoCoordinate(Location c)
        {
            return new Torbeno.GeoCoordinate(c.Latitude, c.Longitude, c.Altitude);
        }

        /// <summary>
        /// Value becomes whatever SetCurrentLiveValue last stored, which is null if the stored tree
        /// value was null when the view model was built.
        /// </summary>
        public void AcceptCurrentLiveValue()
        {
            Value = LiveCoordinate;
        }
    }
}
