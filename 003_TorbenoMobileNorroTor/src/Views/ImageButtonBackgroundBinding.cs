using System;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "ImgBtnBackground": the background of an ImageButton from the name of a drawable
    /// resource, such as "outline_visibility_white_24".
    /// </summary>
    public class ImageButtonBackgroundBinding : MvxTargetBinding
    {
        public ImageButtonBackgroundBinding(ImageButton view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        public override void SetValue(object value)
        {
            var button = (ImageButton)Target;
            var name = (string)value;
            if (string.IsNullOrWhiteSpace(name))
                return;

            var context = button.Context;
            button.SetBackgroundResource(context.Resources.GetIdentifier(name, "drawable", context.PackageName));
        }
    }
}
