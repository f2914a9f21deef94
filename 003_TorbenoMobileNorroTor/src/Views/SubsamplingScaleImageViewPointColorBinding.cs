using System;
using Android.Graphics;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "PointColor": the colour of the marking point on the zoomable plan view.
    /// </summary>
    public class SubsamplingScaleImageViewPointColorBinding : MvxAndroidTargetBinding
    {
        public SubsamplingScaleImageViewPointColorBinding(SubsamplingScaleImageView view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(Color); }
        }

        protected override void SetValueImpl(object target, object value)
        {
            ((SubsamplingScaleImageView)target).PointColor = (Color)value;
        }
    }
}
