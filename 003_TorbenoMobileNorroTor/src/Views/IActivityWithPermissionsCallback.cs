using System;
using System.Threading.Tasks;
using Android.Content.PM;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// Implemented by an activity that can request Android runtime permissions and report the
    /// outcome asynchronously to its caller.
    /// </summary>
    public interface IActivityWithPermissionsCallback
    {
        /// <summary>
        /// Schedule request for permissions. See https://mcmap.net/q/47509/-xamarin-grant-camera-permission-programatically
        /// </summary>
        /// <param name="permissions">List of permissions to request</param>
        /// <returns>Granted permissions and whether they're denied</returns>
        Task<Tuple<string[], Permission[]>> StartRequestPermissions(string[] permissions);
    }
}
