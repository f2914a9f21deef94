using System;
using Android.Views;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "ContainerSize": makes the thumbnail a square of the bound size in dp (for example
    /// 40), converted to pixels with the screen density.
    /// </summary>
    public class ImageViewContainerSizeBinding : MvxTargetBinding
    {
        public ImageViewContainerSizeBinding(ImageView view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(int); }
        }

        public override void SetValue(object value)
        {
            var imageView = (ImageView)Target;
            var pixels = (int)((int)value * imageView.Context.Resources.DisplayMetrics.Density);

            var layoutParameters = imageView.LayoutParameters;
            if (layoutParameters == null)
            {
                layoutParameters = new ViewGroup.LayoutParams(pixels, pixels);
            }
            else
            {
                layoutParameters.Width = pixels;
                layoutParameters.Height = pixels;
            }
            imageView.LayoutParameters = layoutParameters;
        }
    }
}
