/*
 * Relays SD-card-removal broadcasts: the receiver raises SDRemoved for every intent it gets, and a
 * WatchStorageAndroid built with it re-raises that as SDCardRemoved, with itself as sender and the
 * same args.
 */
using Android.Runtime;
using System;
using Android.Content;
using Android.OS;

namespace Torbeno.Mobile.Networking
{
    [BroadcastReceiver]
    public class SDCardRemovedBroadcastReceiver : BroadcastReceiver
    {
        public event EventHandler SDRemoved;

        public override void OnReceive(Context context, Intent intent)
        {
            SDRemoved?.Invoke(this, EventArgs.Empty);
        }
    }

    public class WatchStorageAndroid : ISDStorage
    {
        private void HandleSDRemoved(object sender, EventArgs e)
        {
            SDCardRemoved?.Invoke(this, e);
        }

        public event Action<object, EventArgs> SDCardRemoved;

        /// <summary>
        /// Subscribes to no receiver, so SDCardRemoved never fires for this instance.
        /// </summary>
        public WatchStorageAndroid()
		{
		}

        public WatchStorageAndroid(SDCardRemovedBroadcastReceiver _broadcastReceiver)
        {
            _broadcastReceiver.SDRemoved += HandleSDRemoved;
        }       
    }
}
