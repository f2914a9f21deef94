using System;
using Newtonsoft.Json;

namespace Torbeno.Mobile
{
    /// <summary>
    /// One stored login (state.json, AppState.KnownServerLogins): a project room on a server, or
    /// an office login (project name "office"), whose project rooms the user can add from a list.
    /// A project room added that way is linked to its office login (OfficeSettingsId) and uses the
    /// office login's host, user name, password and access key.
    /// </summary>
    public class ServerSettings : IServerSettings, IIdentifyable
    {
        private const string OfficeProjectName = "office";

        private string host;
        private string userName;
        private string password;
        private string accessKey;

        public int Id { get; set; }

        public string Host
        {
            get { return UsesOfficeLogin ? OfficeSettings.Host : host; }
            set { host = value; }
        }
        public string UserName
        {
            get { return UsesOfficeLogin ? OfficeSettings.UserName : userName; }
            set { userName = value; }
        }
        /// <summary>
        /// Plain text, as the server takes it in the query ("pass").
        /// </summary>
        public string Password
        {
            get { return UsesOfficeLogin ? OfficeSettings.Password : password; }
            set { password = value; }
        }
        /// <summary>
        /// Stands in for the password of an office login made by key exchange ("acckey").
        /// </summary>
        public string AccessKey
        {
            get { return UsesOfficeLogin ? OfficeSettings.AccessKey : accessKey; }
            set { accessKey = value; }
        }

        public string ProjectName { get; set; }
        /// <summary>
        /// The project's long name, as the server reports it.
        /// </summary>
        public string WsName { get; set; }

        /// <summary>
        /// An office login that signs in through the browser (OIDC) with AuthenticationSettings;
        /// the tokens are what that sign-in returned.
        /// </summary>
        public bool ExternAuth { get; set; }
        public Torbeno.AuthenticationOption AuthenticationSettings { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string IdentityToken { get; set; }

        /// <summary>
        /// The two-factor data of this login. They are kept in the secure storage under SettingsKey
        /// and loaded from there, so they are not written with the login.
        /// </summary>
        [JsonIgnore]
        public Torbeno.TwoFactorParameterInfo Authentication2FASettings { get; set; }

        public bool IsCurrentOfficeSettings { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? LastActivateDate { get; set; }
        public Torbeno.GeoCoordinate ProjectGeoCoordinates { get; set; }

        /// <summary>
        /// Id of the office login this project room was added from; null or 0 when there is none.
        /// </summary>
        public int? OfficeSettingsId { get; set; }
        /// <summary>
        /// The office login of OfficeSettingsId, set when the login is loaded (AppState.GetCredentials);
        /// it is stored by its id only.
        /// </summary>
        [JsonIgnore]
        public ServerSettings OfficeSettings { get; set; }

        /// <summary>
        /// True for an office login itself ("Direkte Office-Credentials").
        /// </summary>
        public bool AreDirectOfficeCredentials
        {
            get { return string.Equals(ProjectName?.Trim(), OfficeProjectName, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// True for a project room added from an office login.
        /// </summary>
        public bool AreOfficeAccountBacked
        {
            get { return OfficeSettingsId.HasValue && OfficeSettingsId.Value != 0; }
        }

        private bool UsesOfficeLogin
        {
            get { return AreOfficeAccountBacked && OfficeSettings != null; }
        }

        /// <summary>
        /// Names the login in the secure storage: host, project and user name, in lower case, e.g.
        /// "demo.server.example_office_anna".
        /// </summary>
        public string SettingsKey
        {
            get
            {
                return string.Join("_",
                    (Host ?? "").Trim().ToLowerInvariant(),
                    (ProjectName ?? "").Trim().ToLowerInvariant(),
                    (UserName ?? "").Trim().ToLowerInvariant());
            }
        }

        /// <summary>
        /// The login a new install starts with: the demo server.
        /// </summary>
        public static ServerSettings Default
        {
            get
            {
                return new ServerSettings
                {
                    Host = "demo.server.example",
                    ProjectName = "demo",
                    UserName = "demo",
                    Password = "demo"
                };
            }
        }

        /// <summary>
        /// The server's address without a trailing slash. A host given without a scheme is
        /// reached by https: "demo.server.example" gives "https://demo.server.example", while
        /// "http://127.0.0.1:5000" stays as it is.
        /// </summary>
        public string GetHostBaseUrl()
        {
            string h = (Host ?? "").Trim().TrimEnd('/');
            return h.Contains("//") ? h : "https://" + h;
        }
    }
}
