using System;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "ImageSrc": the plan picture file the zoomable view loads (its ImageFile).
    /// </summary>
    public class SubsamplingScaleImageViewSrcBinding : MvxAndroidTargetBinding
    {
        public SubsamplingScaleImageViewSrcBinding(SubsamplingScaleImageView view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        protected override void SetValueImpl(object target, object value)
        {
            ((SubsamplingScaleImageView)target).ImageFile = (string)value;
        }
    }
}
