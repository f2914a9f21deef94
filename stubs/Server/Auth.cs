// Stands in for the project server: who is calling. Checks the login the app sends in the query
// (user, pass, proj, isOffice, acckey) or as a Bearer token against the data folder, and keeps the
// two-factor sign-ins.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Torbeno.Server
{
    /// <summary>
    /// A signed-in caller: an office account (Office) or a project login, and, when a project is
    /// named, its folder and the caller's member entry there.
    /// </summary>
    public sealed class Caller
    {
        public string Login;
        public bool Office;
        public string ProjectDir;
        public JsonObject Member;
    }

    /// <summary>
    /// The outcome of a login check: the caller, or why it was refused. TwoFactor holds the
    /// parameters of a two-factor sign-in the caller still has to finish; Extern is set when an
    /// account that signs in through the browser came without a token.
    /// </summary>
    public sealed class AuthResult
    {
        public Caller Caller;
        public string Message;
        public JsonObject TwoFactor;
        public bool Extern;
    }

    public sealed class Auth
    {
        public const string WrongLogin = "Login und/oder Passwort sind nicht korrekt.";

        private readonly DataFolder data;
        private readonly Oidc oidc;

        public Auth(DataFolder data, Oidc oidc)
        {
            this.data = data;
            this.oidc = oidc;
        }

        public JsonArray OfficeUsers() => DataFolder.ReadArray(data.Office("users.json"));

        public JsonObject OfficeUser(string login)
        {
            return OfficeUsers().OfType<JsonObject>().FirstOrDefault(u => string.Equals(DataFolder.Str(u, "Login"), login?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An office account that signs in through the browser: its login ends with the user-name
        /// suffix of a browser sign-in option (office/auth.json).
        /// </summary>
        public JsonObject ExternOption(string login)
        {
            return DataFolder.ReadObject(data.Office("auth.json"))["Options"]?.AsArray().OfType<JsonObject>()
                .FirstOrDefault(o => !string.IsNullOrEmpty(DataFolder.Str(o, "RequiredUserNameSuffix")) && (login ?? "").EndsWith(DataFolder.Str(o, "RequiredUserNameSuffix"), StringComparison.OrdinalIgnoreCase));
        }

        public static JsonObject Member(string projectDir, string login)
        {
            return DataFolder.ReadArray(Path.Combine(projectDir, "users.json")).OfType<JsonObject>()
                .FirstOrDefault(u => string.Equals(DataFolder.Str(u, "Login"), login?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Office logins (proj "office", isOffice True, or a Bearer token) are checked against the
        /// office accounts: password, else access key, or the token of a browser sign-in; an account
        /// with a TwoFactorEmail must also send a finished two-factor sign-in. A project named by an
        /// office login must list the account as a member. Project logins are checked against the
        /// project's members (Login, Password).
        /// </summary>
        public AuthResult Check(HttpContext ctx, bool skipTwoFactor)
        {
            var q = ctx.Request.Query;
            string user = q["user"], pass = q["pass"], proj = q["proj"], acckey = q["acckey"];
            var officeProject = string.Equals(proj?.Trim(), "office", StringComparison.OrdinalIgnoreCase);
            var tokenLogin = oidc.ReadAccessToken(ctx.Request.Headers.Authorization.ToString());

            if (officeProject || string.Equals(q["isOffice"], "True", StringComparison.OrdinalIgnoreCase) || tokenLogin != null)
            {
                JsonObject account = null;
                if (tokenLogin != null)
                {
                    account = OfficeUser(tokenLogin);
                }
                else
                {
                    var named = OfficeUser(user);
                    if (named != null && ExternOption(DataFolder.Str(named, "Login")) != null)
                    {
                        return new AuthResult { Message = "Bitte melden Sie sich über den Browser an.", Extern = true };
                    }
                    if (named != null && (!string.IsNullOrEmpty(pass) ? DataFolder.Str(named, "Password") == pass
                        : !string.IsNullOrEmpty(acckey) && DataFolder.Str(named, "AccessKey") == acckey))
                    {
                        account = named;
                    }
                }
                if (account == null)
                {
                    return new AuthResult { Message = WrongLogin };
                }
                var login = DataFolder.Str(account, "Login");
                var email = DataFolder.Str(account, "TwoFactorEmail");
                if (!skipTwoFactor && !string.IsNullOrEmpty(email) && !IsTwoFactorDone(ctx, login))
                {
                    return new AuthResult { Message = "Zwei-Faktor-Authentifizierung erforderlich.", TwoFactor = TwoFactorChallenge(ctx, login, email) };
                }
                var caller = new Caller { Login = login, Office = true };
                if (!officeProject)
                {
                    caller.ProjectDir = data.ProjectDir(proj);
                    caller.Member = caller.ProjectDir == null ? null : Member(caller.ProjectDir, login);
                    if (caller.Member == null)
                    {
                        return new AuthResult { Message = "Kein Zugang zum Projektraum " + proj + "." };
                    }
                }
                return new AuthResult { Caller = caller };
            }

            var dir = data.ProjectDir(proj);
            if (dir == null)
            {
                return new AuthResult { Message = "Projektraum " + proj + " nicht gefunden." };
            }
            var member = Member(dir, user);
            if (member == null || string.IsNullOrEmpty(pass) || DataFolder.Str(member, "Password") != pass)
            {
                return new AuthResult { Message = WrongLogin };
            }
            return new AuthResult { Caller = new Caller { Login = DataFolder.Str(member, "Login"), ProjectDir = dir, Member = member } };
        }

        // Two-factor sign-ins (office/twofactor.json): Token, Guid, Login, Email, ExpirationDate
        // (round-trip "O"), Code (the mailed code) and Verified.

        private string TwoFactorPath => data.Office("twofactor.json");

        /// <summary>
        /// The X-Torbeno-2FA-* headers name a verified, unexpired sign-in of this account.
        /// </summary>
        private bool IsTwoFactorDone(HttpContext ctx, string login)
        {
            var h = ctx.Request.Headers;
            string token = h["X-Torbeno-2FA-Token"], guid = h["X-Torbeno-2FA-Guid"], code = h["X-Torbeno-2FA-Code"];
            return !string.IsNullOrEmpty(token) && DataFolder.ReadArray(TwoFactorPath).OfType<JsonObject>().Any(s =>
                DataFolder.Bool(s, "Verified") && DataFolder.Str(s, "Token") == token && string.Equals(DataFolder.Str(s, "Guid"), guid, StringComparison.OrdinalIgnoreCase)
                && DataFolder.Str(s, "Code") == code && string.Equals(DataFolder.Str(s, "Login"), login, StringComparison.OrdinalIgnoreCase) && !Expired(s));
        }

        private static bool Expired(JsonObject session)
        {
            return !DateTimeOffset.TryParse(DataFolder.Str(session, "ExpirationDate"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var expires) || expires < DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Starts (or continues) a sign-in for the device's Guid (X-Torbeno-2FA-Guid) and returns
        /// its parameters as the app reads them (TwoFactorParameterInfo).
        /// </summary>
        private JsonObject TwoFactorChallenge(HttpContext ctx, string login, string email)
        {
            Guid.TryParse(ctx.Request.Headers["X-Torbeno-2FA-Guid"].ToString(), out var guid);
            if (guid == Guid.Empty)
            {
                guid = Guid.NewGuid();
            }
            var sessions = new JsonArray(DataFolder.ReadArray(TwoFactorPath).OfType<JsonObject>().Where(s => !Expired(s)).Select(s => (JsonNode)s.DeepClone()).ToArray());
            var session = sessions.OfType<JsonObject>().FirstOrDefault(s => !DataFolder.Bool(s, "Verified")
                && string.Equals(DataFolder.Str(s, "Login"), login, StringComparison.OrdinalIgnoreCase) && string.Equals(DataFolder.Str(s, "Guid"), guid.ToString(), StringComparison.OrdinalIgnoreCase));
            if (session == null)
            {
                session = new JsonObject
                {
                    ["Token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                    ["Guid"] = guid.ToString(),
                    ["Login"] = login,
                    ["Email"] = email,
                    ["ExpirationDate"] = DateTimeOffset.UtcNow.AddDays(30).ToString("O"),
                    ["Code"] = null,
                    ["Verified"] = false
                };
                sessions.Add(session);
            }
            DataFolder.Write(TwoFactorPath, sessions);
            return Parameters(session, null);
        }

        private static JsonObject Parameters(JsonObject session, string message)
        {
            return new JsonObject
            {
                ["Token"] = DataFolder.Str(session, "Token"),
                ["Guid"] = DataFolder.Str(session, "Guid"),
                ["ExpirationDate"] = DataFolder.Str(session, "ExpirationDate"),
                ["Email"] = DataFolder.Str(session, "Email"),
                ["Code"] = null,
                ["Message"] = message
            };
        }

        private JsonObject FindSession(JsonArray sessions, string token, string guid)
        {
            return sessions.OfType<JsonObject>().FirstOrDefault(s => !Expired(s) && !string.IsNullOrEmpty(token)
                && DataFolder.Str(s, "Token") == token && string.Equals(DataFolder.Str(s, "Guid"), guid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// "requestTwoFactorCode": makes a new 6-digit code and "mails" it: the code is appended to
        /// mail/&lt;email&gt;.txt and written to standard error. Null when the sign-in is unknown.
        /// </summary>
        public JsonObject RequestCode(string token, string guid)
        {
            var sessions = DataFolder.ReadArray(TwoFactorPath);
            var session = FindSession(sessions, token, guid);
            if (session == null)
            {
                return null;
            }
            var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            session["Code"] = code;
            session["Verified"] = false;
            DataFolder.Write(TwoFactorPath, sessions);
            var email = DataFolder.Str(session, "Email");
            var mail = Path.Combine(data.Root, "mail", string.Concat(email.Select(c => c == '.' || DataFolder.IsPlainName(c.ToString()) ? c : '_')) + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(mail));
            File.AppendAllText(mail, DateTime.UtcNow.ToString("O") + " Ihr Zugangscode für " + DataFolder.Str(session, "Login") + ": " + code + Environment.NewLine);
            Console.Error.WriteLine("2FA code for " + email + ": " + code);
            return Parameters(session, "Ein Code wurde an " + email + " gesendet.");
        }

        /// <summary>
        /// "verifyTwoFactorCode": the sign-in is done when the code matches the mailed one. Null when
        /// it does not.
        /// </summary>
        public JsonObject VerifyCode(string token, string guid, string code)
        {
            var sessions = DataFolder.ReadArray(TwoFactorPath);
            var session = FindSession(sessions, token, guid);
            if (session == null || string.IsNullOrEmpty(code) || DataFolder.Str(session, "Code") != code.Trim())
            {
                return null;
            }
            session["Verified"] = true;
            DataFolder.Write(TwoFactorPath, sessions);
            var result = Parameters(session, null);
            result["Code"] = code.Trim();
            return result;
        }
    }
}
