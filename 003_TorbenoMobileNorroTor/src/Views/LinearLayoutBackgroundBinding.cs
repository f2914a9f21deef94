using System;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "Background" on a LinearLayout: the picture file at the bound path (the home
    /// screen's background image) as background. A blank path clears the background.
    /// </summary>
    public class LinearLayoutBackgroundBinding : MvxTargetBinding
    {
        public LinearLayoutBackgroundBinding(LinearLayout view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        public override void SetValue(object value)
        {
            var layout = (LinearLayout)Target;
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
