/*
 * Classifies networking failures; Undefined is listed first, so it is the default value.
 */
namespace Torbeno.Mobile.Networking
{
    public enum NetworkingErrorType
	{
		Undefined,
		NameResolutionFailed,
		NotFound,
        InternalServerError,
        NotConnected,
        Timeout,
        Unauthorized,
        Unauthorized2FA,
    }
}
