using System;
using System.IO;
using Android.Graphics;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "Src": the picture of an ImageView from a path or Uri. A local file (a stored preview)
    /// is decoded from disk; any other path, such as "/Content/Icons/appbar.folder.blue.png", names
    /// a picture in the app's assets. A blank value or null clears the picture.
    /// </summary>
    public class ImageViewSrcBinding : MvxTargetBinding
    {
        public ImageViewSrcBinding(ImageView view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(object); }
        }

        public override void SetValue(object value)
        {
            var imageView = (ImageView)Target;
            var uri = value as Uri;
            var path = uri == null ? (string)value : (uri.IsAbsoluteUri && uri.IsFile ? uri.LocalPath : uri.OriginalString);
            if (string.IsNullOrWhiteSpace(path))
            {
                imageView.SetImageBitmap(null);
                return;
            }

            if (File.Exists(path))
            {
                imageView.SetImageBitmap(BitmapFactory.DecodeFile(path));
                return;
            }

            using (var stream = imageView.Context.Assets.Open(path.TrimStart('/')))
            {
                imageView.SetImageBitmap(BitmapFactory.DecodeStream(stream));
            }
        }
    }
}
