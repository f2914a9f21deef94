using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.Binding.Droid.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "GridBackground": colours a home tile with the tile colour of the current space.
    /// The bound value (the module's Kachel) only signals a change; HomeViewModel.Refresh raises it
    /// on every tile after the colours changed.
    /// </summary>
    public class GridLayoutBackgroundBinding : MvxAndroidTargetBinding
    {
        public GridLayoutBackgroundBinding(GridLayout view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        protected override void SetValueImpl(object target, object value)
        {
            var space = Mvx.Resolve<Torbeno.Mobile.AppContext>().CurrentSpace;
            ((GridLayout)target).SetBackgroundColor(Color.ParseColor(space.GetTilesBackgroundColor()));
        }
    }
}
