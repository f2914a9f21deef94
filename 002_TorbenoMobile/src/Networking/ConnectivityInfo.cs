/*
 * Snapshot of network state, a connected flag plus a display label, that outside callers can only
 * read, and the EventArgs wrapper that carries one snapshot to connectivity-change subscribers.
 */
using System;

namespace Torbeno.Mobile.Networking
{
    public class ConnectivityChangedEventArgs : EventArgs
	{
        public ConnectivityInfo Info { get; protected set; }

        public ConnectivityChangedEventArgs(ConnectivityInfo info)
		{
            Info = info;
		}
	}

    public class ConnectivityInfo
    {
        public bool Connected { get; protected set; }

        public string InterfaceName { get; protected set; }

        public ConnectivityInfo(bool connected, string interfaceName)
        {
            Connected = connected;
            InterfaceName = interfaceName;
        }
    }
}
