using System.Collections.Generic;

namespace Torbeno
{
    /// <summary>
    /// Answer to an office login: the project rooms (workspaces) of the account ("getWsList") or
    /// the account's external authentication data ("getExternAuthData", "getUserOverToken").
    /// </summary>
    public class OfficeLoginInfo
    {
        public List<WsItem> WsItems { get; set; }

        // Kept as the server sends it; the app only checks that it is there.
        public object AuthData { get; set; }

        public class WsItem
        {
            // The project name to log in with, and the room's display name.
            public string Login { get; set; }
            public string Name { get; set; }
        }
    }
}
