using System;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "Action": hands the view model's drawing action (draw, paint, undo, save ...) to the
    /// zoomable plan view.
    /// </summary>
    public class SubsamplingScaleImageViewActionBinding : MvxAndroidTargetBinding
    {
        public SubsamplingScaleImageViewActionBinding(SubsamplingScaleImageView view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(ViewAction); }
        }

        protected override void SetValueImpl(object target, object value)
        {
            ((SubsamplingScaleImageView)target).Action = (ViewAction)value;
        }
    }
}
