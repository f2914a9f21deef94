/*
 * Extension returning a WeakReference<T>'s target, or null once it has been collected; a null
 * reference throws ArgumentNullException.
 */
using System;

namespace Torbeno.Mobile.NorroTor.Views
{
    using System;

    public static class WeakReferenceExt
    {
        public static T GetTargetOrNull<T>(this WeakReference<T> wr) where T : class
        {
            if (wr == null) throw new System.ArgumentNullException("wr");

            T t;

            if(wr.TryGetTarget(out t)) return t;
            else
                return null;
        }
    }
}
