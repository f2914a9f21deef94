/*
 * Subclasses the Android NumberPicker so that each constructor registers a change listener, and
 * adds a ValueChanged event that InternalSetValueAndRaiseChanged raises after setting the value.
 */
namespace Torbeno.Mobile.NorroTor.Views
{
  #region Using Directive.
  using Android.Content;
  using Android.Util;
  using Android.Widget;
  using System;
  using static Android.Widget.NumberPicker;
  #endregion

  public class TorbenoNumberPicker : NumberPicker
  {
    public event EventHandler ValueChanged;

    public TorbenoNumberPicker (Context context) : base (context)
    {
      SetOnValueChangedListener (new TorbenoNumberPickerChangedListener (this, null));
    }

    public TorbenoNumberPicker (Context context, IAttributeSet attrs) : base (context, attrs)
    {
      processAttributeSet (attrs);
      // The context is cast to MvxActivityFragmentHost so its VM can be passed to the listener, so
      // inflating this view outside such a host throws InvalidCastException.
      SetOnValueChangedListener(new TorbenoNumberPickerChangedListener (this, ((Torbeno.Mobile.Platform.MvxActivityFragmentHost)base.Context).VM));
    }

    public TorbenoNumberPicker (Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
    {
      processAttributeSet (attrs);
      SetOnValueChangedListener(new TorbenoNumberPickerChangedListener (this, null));
    }

    private void processAttributeSet (IAttributeSet attrs)
    { }

    public void InternalSetValueAndRaiseChanged (int val)
    {
      this.Value = val;
      // The event is raised only after Value has been assigned, so handlers read the new value.
      ValueChanged?.Invoke (this, new EventArgs ());
    }

  }
}
