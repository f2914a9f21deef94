using System;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "ImgBtnBackground": the background of an ImageButton from the name of a drawable
    /// resource, such as "outline_visibility_white_24".
    /// </summary>
    public class ImageButtonBackgroundBinding : MvxAndroidTargetBinding
    {
        public ImageButtonBackgroundBinding(ImageButton view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        protected override void SetValueImpl(object target, object value)
        {
            var button = (ImageButton)target;
            var name = (string)value;
            if (string.IsNullOrWhiteSpace(name))
                return;

            var context = button.Context;
            button.SetBackgroundResource(context.Resources.GetIdentifier(name, "drawable", context.PackageName));
        }
    }
}
