using System;
using Android.Graphics;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "PointColor": the colour of the marking point on the zoomable plan view.
    /// </summary>
    public class SubsamplingScaleImageViewPointColorBinding : MvxTargetBinding
    {
        public SubsamplingScaleImageViewPointColorBinding(SubsamplingScaleImageView view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(Color); }
        }

        public override void SetValue(object value)
        {
            ((SubsamplingScaleImageView)Target).PointColor = (Color)value;
        }
    }
}
