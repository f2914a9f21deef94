/*
 * Runs one camera capture at a time and turns its result into a callback. TakePicture makes a
 * media-store entry, remembers it and the caller's settings in two fields, and starts the camera
 * app with that entry as its output. When the result arrives, ProcessMvxIntentResult reads the
 * photo back from the same entry, shrinks and compresses it, and calls exactly one of the two
 * callbacks before clearing the pending request.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Provider;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid;
using Cirrious.CrossCore.Droid.Views;
using Cirrious.CrossCore.Exceptions;
using Cirrious.CrossCore.Platform;

namespace Torbeno.Mobile.Core
{
    /// <summary>
    /// The camera twin of MvxPicturePathChooserTask: the camera app writes the photo to a new
    /// media-store entry, which is then decoded at most MaxPixelDimension on its longer side and
    /// handed back as a JPEG stream of PercentQuality. Only one request may be pending at a time.
    /// </summary>
    public class MvxPictureCameraChooserTask : MvxAndroidTask
    {
        /// <summary>
        /// The caller's settings and callbacks for the one pending request, kept until its result
        /// arrives.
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

            public Action<Stream> PictureAvailable { get; private set; }

            public Action AssumeCancelled { get; private set; }

            public int MaxPixelDimension { get; private set; }

            public int PercentQuality { get; private set; }
        }

        /// <summary>
        /// The media-store entry the camera app is told to write to; ProcessMvxIntentResult reads
        /// the photo back from it.
        /// </summary>
        private Android.Net.Uri _cachedUriLocation;

        /// <summary>
        /// Non-null only while a request is pending; the finally block in ProcessMvxIntentResult
        /// resets it.
        /// </summary>
        private RequestParameters _currentRequestParameters;

        public void TakePicture(int maxPixelDimension, int percentQuality, Action<Stream> pictureAvailable,
            Action assumeCancelled)
        {
            if (_currentRequestParameters != null)
                throw new MvxException("Cannot request a second picture while the first request is still pending");

            _cachedUriLocation = GetNewImageUri();
            var intent = new Intent(MediaStore.ActionImageCapture);
            // ExtraOutput makes the camera app save the full photo into this entry.
            intent.PutExtra(MediaStore.ExtraOutput, _cachedUriLocation);

            // Set before the activity starts, so that the result handler finds the pending
            // request.
            _currentRequestParameters = new RequestParameters(maxPixelDimension, percentQuality, pictureAvailable, assumeCancelled);

            StartActivityForResult((int)MvxIntentRequestCode.PickFromCamera, intent);
        }

        private static Android.Net.Uri GetNewImageUri()
        {
            var contentValues = new ContentValues();
            contentValues.Put(MediaStore.MediaColumns.Data, "");
            return Resolver.Insert(MediaStore.Images.Media.ExternalContentUri, contentValues);
        }

        private static ContentResolver Resolver
        {
            get { return Mvx.Resolve<IMvxAndroidGlobals>().ApplicationContext.ContentResolver; }
        }

        protected override void ProcessMvxIntentResult(MvxIntentResultEventArgs result)
        {
            // Results for other request codes are ignored and leave the pending request in place.
            if (result.RequestCode != (int)MvxIntentRequestCode.PickFromCamera)
            {
                MvxTrace.Trace("Unexpected request received from MvxIntentResult - request was {0}", result.RequestCode);
                return;
            }

            if (_currentRequestParameters == null)
            {
                MvxTrace.Error("Internal error - response received but _currentRequestParameters is null");
                return;
            }

            // A return inside the try still runs the finally block, so a non-OK result or a failed
            // decode ends in AssumeCancelled.
            var gotPicture = false;
            try
            {
                if (result.ResultCode != Result.Ok)
                {
                    MvxTrace.Trace("Non-OK result received from MvxIntentResult - {0} - request was {1}",
                        result.ResultCode, result.RequestCode);
                    return;
                }

                var memoryStream = LoadInMemoryBitmap(_cachedUriLocation);
                if (memoryStream == null)
                {
                    MvxTrace.Trace("No picture could be decoded from {0}", _cachedUriLocation);
                    return;
                }

                // Set before the callback runs, so that if PictureAvailable throws,
                // AssumeCancelled is not called as well.
                gotPicture = true;
                _currentRequestParameters.PictureAvailable(memoryStream);
            }
            finally
            {
                if (!gotPicture)
                    _currentRequestParameters.AssumeCancelled();

                // Clearing the request here lets TakePicture accept the next one.
                _currentRequestParameters = null;
            }
        }

        private MemoryStream LoadInMemoryBitmap(Android.Net.Uri uri)
        {
            var bitmap = LoadScaledBitmap(uri);
            if (bitmap == null)
                return null;

            var memoryStream = new MemoryStream();
            // The bitmap is disposed once compressed; the stream keeps the JPEG bytes.
            using (bitmap)
            {
                bitmap.Compress(Bitmap.CompressFormat.Jpeg, _currentRequestParameters.PercentQuality, memoryStream);
            }
            // Rewound so that the receiver reads the JPEG from its start.
            memoryStream.Seek(0L, SeekOrigin.Begin);
            return memoryStream;
        }

        /// <summary>
        /// Decodes with a sample size of ceil(longer side / MaxPixelDimension), so a picture no
        /// larger than MaxPixelDimension is decoded as it is.
        /// </summary>
        private Bitmap LoadScaledBitmap(Android.Net.Uri uri)
        {
            var resolver = Resolver;

            // The first decode reads only the width and height and makes no bitmap.
            var boundsOptions = new BitmapFactory.Options { InJustDecodeBounds = true };
            using (var inputStream = resolver.OpenInputStream(uri))
            {
                BitmapFactory.DecodeStream(inputStream, null, boundsOptions);
            }
            var maxDimension = Math.Max(boundsOptions.OutWidth, boundsOptions.OutHeight);

            // For a 4000×3000 photo and a MaxPixelDimension of 1024, 4000 / 1024 = 3.906, which
            // rounds up to a sample size of 4.
            var sampleSize = (int)Math.Ceiling(maxDimension / (double)_currentRequestParameters.MaxPixelDimension);
            // A longer side of 0, which comes from bounds that could not be read, would give a
            // sample size of 0, so it is raised to 1.
            if (sampleSize < 1)
                sampleSize = 1;

            // The stream is opened again because the first decode used up the first one.
            using (var inputStream = resolver.OpenInputStream(uri))
            {
                return BitmapFactory.DecodeStream(inputStream, null, new BitmapFactory.Options { InSampleSize = sampleSize });
            }
        }
    }
}
