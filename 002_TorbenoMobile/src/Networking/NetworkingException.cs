/*
 * Exception carrying a NetworkingErrorType; without an explicit message, the message is the enum
 * value's ToString name, and the type is stored either way.
 */
using System;

namespace Torbeno.Mobile.Networking
{
    public class NetworkingException : Exception
	{
        public NetworkingErrorType NetworkingErrorType { get; private set; }

        public NetworkingException(NetworkingErrorType networkingErrorType): base(networkingErrorType.ToString())
		{
            this.NetworkingErrorType = networkingErrorType;
		}

        public NetworkingException(NetworkingErrorType networkingErrorType, string message) : base(message)
        {
            this.NetworkingErrorType = networkingErrorType;
        }
    }
}
