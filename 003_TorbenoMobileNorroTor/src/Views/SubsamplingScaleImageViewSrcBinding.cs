using System;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "ImageSrc": the plan picture file the zoomable view loads (its ImageFile).
    /// </summary>
    public class SubsamplingScaleImageViewSrcBinding : MvxTargetBinding
    {
        public SubsamplingScaleImageViewSrcBinding(SubsamplingScaleImageView view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        public override void SetValue(object value)
        {
            ((SubsamplingScaleImageView)Target).ImageFile = (string)value;
        }
    }
}
