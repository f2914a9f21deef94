/*
 * Turns Android network broadcasts into ConnectivityChanged events carrying a fresh
 * ConnectivityInfo. NetworkStatusBroadcastReceiver raises a bare event, and a NetworkingAndroid
 * built with it recomputes the snapshot on a thread-pool task and publishes it. The snapshot
 * queries the Wifi and Mobile types on the injected ConnectivityManager. Connected() is a separate
 * synchronous check of the active network.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Net;

using System.Net.NetworkInformation;


namespace Torbeno.Mobile.Networking
{
    [BroadcastReceiver]
    public class NetworkStatusBroadcastReceiver : BroadcastReceiver
    {
        public event EventHandler ConnectionStatusChanged;

        /// <summary>
        /// Ignores the intent's contents: every broadcast is forwarded with empty args, so
        /// listeners must re-query state themselves.
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NetworkingAndroid: INetworking
    {
        private readonly ICatalog catalog;
        private ConnectivityManager connectivityManager;
        
        /// <summary>
        /// Leaves connectivityManager null and subscribes to nothing; GetConnectivityInfo then
        /// reports not connected and Connected() returns false.
        /// </summary>
        public NetworkingAndroid()
		{
		}

        public event Action<object, ConnectivityChangedEventArgs> ConnectivityChanged;

        /// <summary>
        /// While null, every label uses the fixed literal instead of Context.Tr.
        /// </summary>
        private AppContext Context { get; set; }
        public void SetContext(AppContext context)
        { Context = context; }

        public NetworkingAndroid(ICatalog catalog, ConnectivityManager connectivityManager, NetworkStatusBroadcastReceiver _broadcastReceiver)
        {
            this.connectivityManager = connectivityManager;

            // A null receiver throws here.
            _broadcastReceiver.ConnectionStatusChanged += HandleConnectionStatusChanged;

            this.catalog = catalog;

        }

        /// <summary>
        /// Moves the blocking lookup off the caller's thread via GetConnectivityInfoAsync, then
        /// raises ConnectivityChanged with the result.
        /// </summary>
        private async void HandleConnectionStatusChanged(object sender, EventArgs e)
        {
            var args = new ConnectivityChangedEventArgs(await GetConnectivityInfoAsync());
            OnConnectivityChanged(this, args);
        }

        private async void DeviceNetworkInformation_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            try
            {
                var args = new ConnectivityChangedEventArgs(await GetConnectivityInfoAsync());
                OnConnectivityChanged(this, args);
            }
            catch (Exception ex)
            {
            }
        }

        private async void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            try
            {
                var args = new ConnectivityChangedEventArgs(await GetConnectivityInfoAsync());
                OnConnectivityChanged(this, args);
            }
            catch (Exception ex)
            {
            }

        }

        private async void NetworkInformation_NetworkStatusChanged(object sender)
        {
            var args = new ConnectivityChangedEventArgs(await GetConnectivityInfoAsync());
            OnConnectivityChanged(this, args);
        }

        /// <summary>
        /// The label is overwritten in stages, so the last match wins: the first literal stands
        /// only without a manager, then the no-connection label, then Wifi, then Mobile. Example:
        /// with both Wifi and Mobile Connected, connected is true and the label ends as the mobile
        /// one.
        /// </summary>
        private ConnectivityInfo GetConnectivityInfo()
        {
            try
            {
                string network = Context == null?
                    "konnte nicht ermittelt wedren":
                    Context.Tr("","konnte nicht ermittelt wedren","n'a pas pu déterminer");
                bool connected = false;
                if (connectivityManager != null)
                {
                    network = Context == null ?
                        "Keine Internetverbindung" :
                        Context.Tr("No connection", "Keine Internetverbindung", "Pas de connexion Internet");

                    NetworkInfo wlan = connectivityManager.GetNetworkInfo(ConnectivityType.Wifi);
                    if ((wlan != null) && (wlan.GetState() == NetworkInfo.State.Connected))
                    {
                        connected = true;
                        network = Context == null?
                            "WLAN-Netzwerk":
                            Context.Tr("WiFi network", "WLAN-Netzwerk", "Réseau WiFi");
                    }

                    NetworkInfo mobile = connectivityManager.GetNetworkInfo(ConnectivityType.Mobile);
                    if ((mobile != null) && (mobile.GetState() == NetworkInfo.State.Connected))
                    {
                        connected = true;
                        network = Context == null?
                            "Mobilfunknetzwerk":
                            Context.Tr("Mobile network", "Mobilfunknetzwerk", "Réseau cellulaire");
                    }
                }

                return new ConnectivityInfo(connected, network);
            }
            catch (Exception ex)
            {
                // Any exception yields a disconnected snapshot with a fixed error label instead of
                // propagating, so the async wrapper completes with a result.
                return new ConnectivityInfo(false, "Fehler bei Ermittlung des Netzwerkstatus");
            }
        }

        public Task<ConnectivityInfo> GetConnectivityInfoAsync()
        {
            return Task<ConnectivityInfo>.Run(() => GetConnectivityInfo());
        }

        private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            ConnectivityChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Reads only ActiveNetworkInfo, so it can disagree with GetConnectivityInfo. No active
        /// network, or any exception such as a null manager, gives false.
        /// </summary>
        public bool Connected()
        {
            try
            {
                NetworkInfo activeConnection = connectivityManager.ActiveNetworkInfo;

                if (activeConnection != null)
                    return activeConnection.IsConnected;
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
