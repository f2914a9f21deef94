// Stand-in for the Android platform (Mono.Android): Android.Net (Uri, connectivity).
using System;
using System.Net.NetworkInformation;
using System.Text;
using Android.OS;

namespace Android.Net
{
    // android.net.Uri as parsed by Uri.parse: the string is kept as given, parts are cut out of it.
    public sealed class Uri : Java.Lang.Object, IParcelable
    {
        readonly string uriString;

        Uri(string uriString)
        {
            this.uriString = uriString;
            var colon = uriString.IndexOf(':');
            var firstDelimiter = uriString.IndexOfAny(new[] { '/', '?', '#' });
            var schemeEnd = colon >= 0 && (firstDelimiter < 0 || colon < firstDelimiter) ? colon : -1;
            Scheme = schemeEnd >= 0 ? uriString.Substring(0, schemeEnd) : null;

            var hash = uriString.IndexOf('#', schemeEnd + 1);
            EncodedFragment = hash >= 0 ? uriString.Substring(hash + 1) : null;
            EncodedSchemeSpecificPart = hash >= 0 ? uriString.Substring(schemeEnd + 1, hash - schemeEnd - 1) : uriString.Substring(schemeEnd + 1);

            IsHierarchical = schemeEnd < 0 || (uriString.Length > schemeEnd + 1 && uriString[schemeEnd + 1] == '/');
            if (!IsHierarchical)
            {
                return;
            }

            var ssp = EncodedSchemeSpecificPart;
            var question = ssp.IndexOf('?');
            EncodedQuery = question >= 0 ? ssp.Substring(question + 1) : null;
            var beforeQuery = question >= 0 ? ssp.Substring(0, question) : ssp;
            if (beforeQuery.StartsWith("//", StringComparison.Ordinal))
            {
                var slash = beforeQuery.IndexOf('/', 2);
                EncodedAuthority = slash >= 0 ? beforeQuery.Substring(2, slash - 2) : beforeQuery.Substring(2);
                EncodedPath = slash >= 0 ? beforeQuery.Substring(slash) : "";
            }
            else
            {
                EncodedPath = beforeQuery;
            }
        }

        internal bool IsHierarchical { get; }
        internal string Scheme { get; }
        internal string EncodedSchemeSpecificPart { get; }
        internal string EncodedAuthority { get; }
        internal string EncodedPath { get; }
        internal string EncodedQuery { get; }
        internal string EncodedFragment { get; }

        public string Path => Decode(EncodedPath);
        public string Query => Decode(EncodedQuery);

        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));

        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + Encode(file.AbsolutePath, "/"));

        static string Decode(string s) => s == null ? null : System.Uri.UnescapeDataString(s);

        // android.net.Uri.encode: letters, digits, "_-!.~'()*" and the allowed characters stay, the rest is %-escaped UTF-8.
        static string Encode(string s, string allow)
        {
            if (s == null)
            {
                return null;
            }
            var sb = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(s))
            {
                var c = (char)b;
                if (b < 128 && (char.IsAsciiLetterOrDigit(c) || "_-!.~'()*".IndexOf(c) >= 0 || (allow != null && allow.IndexOf(c) >= 0)))
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }

        public override string ToString() => uriString;
    }

    /// <summary>
    /// Only these two types exist in this stub. Android defines more, such as Ethernet and
    /// Bluetooth.
    /// </summary>
    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1,
    }

    // The device's one network is the machine's: Wi-Fi, connected while an interface other than loopback is up.
    public class ConnectivityManager : Java.Lang.Object
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";

        internal ConnectivityManager()
        {
        }

        // As on Android, null while no network is connected.
        public NetworkInfo ActiveNetworkInfo => NetworkInterface.GetIsNetworkAvailable() ? GetNetworkInfo(ConnectivityType.Wifi) : null;

        public NetworkInfo GetNetworkInfo(ConnectivityType networkType)
        {
            // Mobile always gives null in this stub. Android gives null only for a type the device
            // does not support, and on a phone it also returns the Mobile network's state.
            if (networkType != ConnectivityType.Wifi)
            {
                return null;
            }
            return new NetworkInfo(networkType, NetworkInterface.GetIsNetworkAvailable() ? NetworkInfo.State.Connected : NetworkInfo.State.Disconnected);
        }
    }

    public class NetworkInfo : Java.Lang.Object
    {
        readonly State state;

        internal NetworkInfo(ConnectivityType type, State state)
        {
            Type = type;
            this.state = state;
        }

        internal ConnectivityType Type { get; }
        public bool IsConnected => state == State.Connected;

        public State GetState() => state;

        /// <summary>
        /// Only CONNECTED and DISCONNECTED exist in this stub. Android's State also has CONNECTING,
        /// SUSPENDED, DISCONNECTING and UNKNOWN.
        /// </summary>
        public sealed class State : Java.Lang.Object
        {
            State(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            public static State Connected { get; } = new State("CONNECTED");
            internal static State Disconnected { get; } = new State("DISCONNECTED");

        }
    }
}
