using System;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "Action": hands the view model's drawing action (draw, paint, undo, save ...) to the
    /// zoomable plan view.
    /// </summary>
    public class SubsamplingScaleImageViewActionBinding : MvxTargetBinding
    {
        public SubsamplingScaleImageViewActionBinding(SubsamplingScaleImageView view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(ViewAction); }
        }

        public override void SetValue(object value)
        {
            ((SubsamplingScaleImageView)Target).Action = (ViewAction)value;
        }
    }
}
