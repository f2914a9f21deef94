using System;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "Background" on a LinearLayout: the picture file at the bound path (the home
    /// screen's background image) as background. A blank path clears the background.
    /// </summary>
    public class LinearLayoutBackgroundBinding : MvxAndroidTargetBinding
    {
        public LinearLayoutBackgroundBinding(LinearLayout view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        protected override void SetValueImpl(object target, object value)
        {
            var layout = (LinearLayout)target;
            var path = (string)value;
            if (string.IsNullOrWhiteSpace(path))
            {
                layout.Background = null;
                return;
            }

            layout.Background = new BitmapDrawable(layout.Context.Resources, BitmapFactory.DecodeFile(path));
        }
    }
}
