/*
 * Lets an Android app pick an image from the device library and get back its content URI and,
 * where one can be resolved, a filesystem path. A caller starts the pick through either overload
 * of ChoosePicturePathFromLibrary, which records a single pending request and launches a
 * get-content intent. The activity result arrives in ProcessMvxIntentResult, which passes it to
 * ProcessPictureUri. That method invokes either the success or the cancel callback and then clears
 * the pending request. Path resolution first looks the picked item up in the media store by id,
 * then falls back to reading the data column of the URI itself.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Provider;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.CrossCore.Droid.Views;
using Cirrious.CrossCore.Exceptions;
using Cirrious.CrossCore.Platform;
using Android.Media;
using Android.Net;
using Android.Database;

namespace Torbeno.Mobile.Core
{
    public class MvxPicturePathChooserTask : MvxAndroidTask
    {
        /// <summary>
        /// Result handed to the success callback; Path is "" when neither lookup resolves the URI,
        /// while PictureUri is the URI the picker returned.
        /// </summary>
        public class ChoserResponseParameters
        {
            public ChoserResponseParameters(string path, Android.Net.Uri uri)
            {
            	PictureUri = uri;   
				Path = path;
            }

			public Android.Net.Uri PictureUri {
				get;
				private set;
			}

			public string Path {
				get;
				private set;
			}
        }

        /// <summary>
        /// Callbacks for the one outstanding request, kept in _currentRequestParameters until the
        /// activity result is processed.
        /// </summary>
        private class RequestParameters
        {
            public RequestParameters(int maxPixelDimension, int percentQuality, Action<Stream> pictureAvailable,
                Action assumeCancelled)
            {
                PercentQuality = percentQuality;
                MaxPixelDimension = maxPixelDimension;
                AssumeCancelled = assumeCancelled;
                PictureAvailable = pictureAvailable;
            }

            /// <summary>
            /// Used by the path-based flow: only the URI callback and the cancel callback are set,
            /// while the stream callback and size settings keep their defaults.
            /// </summary>
            public RequestParameters(Action<ChoserResponseParameters> pictureAvailableUri, Action assumeCancelled)
            {
                AssumeCancelled = assumeCancelled;
                PictureAvailableUri = pictureAvailableUri;
            }

			public Action<ChoserResponseParameters> PictureAvailableUri { get; private set; }

			public Action<Stream> PictureAvailable { get; private set; }

            public Action AssumeCancelled { get; private set; }

            public int MaxPixelDimension { get; private set; }

            public int PercentQuality { get; private set; }
        }

        private Android.Net.Uri _cachedUriLocation;

        /// <summary>
        /// Set by ChoosePicturePathCommon and cleared in ProcessPictureUri's finally block; while
        /// it is non-null, any new request is rejected.
        /// </summary>
        private RequestParameters _currentRequestParameters;

        public void ContinueFileOpenPicker(object args)
        {
        }

        /// <summary>
        /// Uses ACTION_GET_CONTENT limited to image MIME types and tags the result with
        /// PickFromFile, the only request code ProcessMvxIntentResult handles.
        /// </summary>
        public void ChoosePicturePathFromLibrary(Action<ChoserResponseParameters> pictureAvailable, Action assumeCancelled)
        {
            var pickerIntent = new Intent(Intent.ActionGetContent);
            pickerIntent.SetType("image/*"); 
			ChoosePicturePathCommon(MvxIntentRequestCode.PickFromFile, pickerIntent, pictureAvailable, assumeCancelled);
        }

  

        /// <summary>
        /// Wraps the callback overload in a Task that completes with the response on success and
        /// with null on cancellation. A second call while one is pending throws synchronously from
        /// ChoosePicturePathCommon instead of returning a task.
        /// </summary>
        public Task<ChoserResponseParameters> ChoosePicturePathFromLibrary()
        {
            var task = new TaskCompletionSource<ChoserResponseParameters>();
            ChoosePicturePathFromLibrary(
                pictureUri => task.SetResult(pictureUri),
                () => task.SetResult(null)
            );
            return task.Task;
        }
    
        public void ChoosePicturePathCommon(MvxIntentRequestCode pickId, Intent intent,
            Action<ChoserResponseParameters> pictureAvailableUri, Action assumeCancelled)
        {
            // Only one pick may be in flight, because this single field holds the callbacks the
            // result is routed to.
            if (_currentRequestParameters != null)
                throw new MvxException("Cannot request a second picture while the first request is still pending");

            _currentRequestParameters = new RequestParameters(pictureAvailableUri, assumeCancelled);

            StartActivityForResult((int)pickId, intent);
        }

        /// <summary>
        /// Results with any request code other than PickFromFile are logged and ignored, and the
        /// pending request is left untouched.
        /// </summary>
        protected override void ProcessMvxIntentResult(MvxIntentResultEventArgs result)
        {
            MvxTrace.Trace("ProcessMvxIntentResult started...");

            Android.Net.Uri uri;
            if (result.RequestCode == (int)MvxIntentRequestCode.PickFromFile)
                uri = result.Data?.Data;
            else
            {
                MvxTrace.Trace("Unexpected request received from MvxIntentResult - request was {0}", result.RequestCode);
                return;
            }

            ProcessPictureUri(result, uri);
        }

        private void ProcessPictureUri(MvxIntentResultEventArgs result, Android.Net.Uri uri)
        {
            if (_currentRequestParameters == null)
            {
                MvxTrace.Error("Internal error - response received but _currentRequestParameters is null");
                return;
            }

            // The finally block reads gotPicture to decide whether the cancel callback runs.
            // Because it is set before the success callback, an exception thrown by that callback
            // does not also trigger AssumeCancelled.
            var gotPicture = false;
            try
            {
                // A non-OK result, such as the user backing out of the picker, is reported as a
                // cancellation through the finally block.
                if (result.ResultCode != Result.Ok)
                {
                    MvxTrace.Trace("Non-OK result received from MvxIntentResult - {0} - request was {1}",
                        result.ResultCode, result.RequestCode);
                    return;
                }

                // A null URI, or one with an empty path, also counts as cancelled.
                if (string.IsNullOrEmpty(uri?.Path))
                {
                    MvxTrace.Trace("Empty uri or file path received for MvxIntentResult");
                    return;
                }
                gotPicture = true;
                MvxTrace.Trace("Sending pictureAvailable...");
                var resp = new ChoserResponseParameters(GetRealPathFromUri(uri), uri);
                _currentRequestParameters.PictureAvailableUri(resp);
                MvxTrace.Trace("pictureAvailable completed...");
            }
            finally
            {
                if (!gotPicture)
                {
                    _currentRequestParameters.AssumeCancelled();
                }

                // Cleared on every exit, including exceptions, so a new request can start
                // afterwards.
                _currentRequestParameters = null;
            }
        }

        /// <summary>
        /// First strategy: read the first column of the first row returned for the picked URI as an
        /// id and look it up in the external images table of MediaStore. Any exception is logged as
        /// a warning and leaves the path empty.
        /// </summary>
        private string GetRealPathFromUri(Android.Net.Uri uri)
        {
            var path = "";

            try
            {
					var globals = Mvx.Resolve<IMvxAndroidGlobals>();
					var resolver = globals.ApplicationContext.ContentResolver;

                    var pro_cursor = resolver.Query(uri, null, null, null, null);
                    pro_cursor.MoveToFirst();
                    var document_id = pro_cursor.GetString(0);
                // Keeps the part after the first colon when there is one, e.g. "image:42" gives
                // "42" and a bare "42" stays "42". With more colons, only the second segment is
                // used.
                document_id = document_id.Split(':').Length > 1 ? document_id.Split(':')[1] : document_id.Split(':')[0];
                    pro_cursor.Close();

                    // Matches the id against the _ID column of external images and takes the DATA
                    // column of the first matching row as the path.
                    var mp_cursor = resolver.Query(Android.Provider.MediaStore.Images.Media.ExternalContentUri, null,
                        MediaStore.Images.Media.InterfaceConsts.Id + " = ? ", new string[] {document_id}, null);

                    mp_cursor.MoveToFirst();
                    path = mp_cursor.GetString(mp_cursor.GetColumnIndex(MediaStore.MediaColumns.Data));
                    mp_cursor.Close();
            }
            catch (Exception e)
            {
                NLog.LogManager.GetLogger("general").Warn(e, $"[GetRealPathFromUri] uri = {uri}");
            }

            // An empty or whitespace result triggers the fallback, so the caller gets "" only when
            // both strategies fail.
            if (string.IsNullOrWhiteSpace(path))
            {
                path = GetRealPathFromUri2(uri);
            }

            return path;
        }

        /// <summary>
        /// Second strategy: query the URI directly for its DATA column. Returns "" when the cursor
        /// is null or empty, or when an exception occurs, which is logged as an error.
        /// </summary>
        public string GetRealPathFromUri2(Android.Net.Uri uri)
        {
            var path = "";
            try
            { 
                var globals = Mvx.Resolve< IMvxAndroidGlobals>();
                var resolver = globals.ApplicationContext.ContentResolver;

                var cursor = resolver.Query(uri, new String[] { MediaStore.Images.ImageColumns.Data }, null, null, null);
                if (cursor != null)
                {
                    var columnIndex = cursor.GetColumnIndexOrThrow(MediaStore.Images.ImageColumns.Data);
                    cursor.MoveToFirst();
                    // Checked after MoveToFirst, so an empty cursor leaves the path as "" instead
                    // of reading a row that does not exist.
                    if (cursor.Count > 0)
                        path = cursor.GetString(columnIndex);
                    cursor.Close();
                }
            }
            catch (Exception e)
            {
                NLog.LogManager.GetLogger("general").Error(e, $"[GetRealPathFromUri2] uri = {uri}");
            }

            return path;
        }
    }
}
