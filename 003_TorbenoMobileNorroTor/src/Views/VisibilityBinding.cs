using System;
using System.Windows;
using Android.Views;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "Visible": shows the view for Visibility.Visible (or true) and removes it from the
    /// layout (Gone) for Collapsed (or false).
    /// </summary>
    public class VisibilityBinding : MvxTargetBinding
    {
        public VisibilityBinding(View view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(Visibility); }
        }

        public override void SetValue(object value)
        {
            var visible = value is Visibility ? (Visibility)value == Visibility.Visible : value is bool && (bool)value;
            ((View)Target).Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }
    }
}
