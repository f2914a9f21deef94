/*
 * Exposes read-only settings for one server connection: flags for the account and authentication
 * kind, user name, password, access, refresh and identity tokens, project name, WsName, host,
 * project coordinates, linked office settings with a nullable OfficeSettingsId, and
 * GetHostBaseUrl.
 */
namespace Torbeno.Mobile
{
    using Torbeno;

    public interface IServerSettings
	{
        bool AreOfficeAccountBacked { get; }
        bool AreDirectOfficeCredentials { get; }
        bool ExternAuth { get; }
        string UserName { get; }
        string Password { get; }
        string ProjectName { get; }
        string WsName { get; }
        string Host { get; }
        string AccessKey { get; }
        string AccessToken { get; }
        string RefreshToken { get; }
        string IdentityToken { get; }
        GeoCoordinate ProjectGeoCoordinates { get; }
        ServerSettings OfficeSettings { get; }
        int Id { get; }

        string GetHostBaseUrl();
        int? OfficeSettingsId { get; }
    }
}
