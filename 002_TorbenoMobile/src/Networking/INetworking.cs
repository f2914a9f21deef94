/*
 * Reports connectivity through a change event, an async info query and a synchronous Connected
 * check; SetContext supplies the AppContext.
 */
using System;
using System.Threading.Tasks;

namespace Torbeno.Mobile.Networking
{

    public interface INetworking
    {
        event Action<object, ConnectivityChangedEventArgs> ConnectivityChanged;

        Task<ConnectivityInfo> GetConnectivityInfoAsync();

        void SetContext(AppContext context);

        bool Connected();
    }
}
