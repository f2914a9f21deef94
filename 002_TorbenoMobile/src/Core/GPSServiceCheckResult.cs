/*
 * Holds the outcome of a service-and-permission check as two availability flags plus a message,
 * all set once through the constructor.
 */
namespace Torbeno.Mobile.Core
{
    public class GPSServiceCheckResult
    {
        public GPSServiceCheckResult(bool serviceAvailable, bool permissionsAvailable, string message)
        {
            ServiceAvailable = serviceAvailable;
            PermissionsAvailable = permissionsAvailable;
            Message = message;
        }

        public bool ServiceAvailable { get; private set; }

        public bool PermissionsAvailable { get; private set; }

        public string Message { get; private set; }
    }
}
