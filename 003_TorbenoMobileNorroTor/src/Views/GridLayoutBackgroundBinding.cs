using System;
using Android.Graphics;
using Android.Widget;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.Binding.Bindings.Target;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Binding "GridBackground": colours a home tile with the tile colour of the current space.
    /// The bound value (the module's Kachel) only signals a change; HomeViewModel.Refresh raises it
    /// on every tile after the colours changed.
    /// </summary>
    public class GridLayoutBackgroundBinding : MvxTargetBinding
    {
        public GridLayoutBackgroundBinding(GridLayout view)
            : base(view)
        {
        }

        public override Type TargetType
        {
            get { return typeof(string); }
        }

        public override void SetValue(object value)
        {
            var space = Mvx.Resolve<Torbeno.Mobile.AppContext>().CurrentSpace;
            ((GridLayout)Target).SetBackgroundColor(Color.ParseColor(space.GetTilesBackgroundColor()));
        }
    }
}
