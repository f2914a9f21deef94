// Stands in for the project server's sign-in provider. A STAND-IN, not an OpenID Connect
// provider: just enough for IdentityModel.OidcClient as the app's WebAuthentication uses it
// (discovery, authorize redirecting back with a code, token and refresh, userinfo, end session).
// Tokens are HS256 JWTs signed with a key that lives as long as the process.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Torbeno.Server
{
    /// <summary>
    /// Sign-in under &lt;server&gt;/oidc for the office accounts whose login ends with the suffix of a
    /// browser sign-in option (office/auth.json); the password is the account's Password. The
    /// authorize page takes username and password as a form or in its query.
    /// </summary>
    public sealed class Oidc
    {
        private readonly byte[] key = RandomNumberGenerator.GetBytes(32);
        private readonly ConcurrentDictionary<string, Grant> codes = new ConcurrentDictionary<string, Grant>();
        private readonly ConcurrentDictionary<string, Grant> refreshTokens = new ConcurrentDictionary<string, Grant>();
        private DataFolder data;

        private sealed class Grant
        {
            public string Login, ClientId, RedirectUri, Nonce, Challenge, ChallengeMethod;
        }

        public static string Issuer(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host + "/oidc";

        public void Map(WebApplication app, DataFolder data, Auth auth)
        {
            this.data = data;
            app.MapGet("/oidc/.well-known/openid-configuration", (HttpContext ctx) =>
            {
                var iss = Issuer(ctx);
                return Results.Text(new JsonObject
                {
                    ["issuer"] = iss,
                    ["authorization_endpoint"] = iss + "/authorize",
                    ["token_endpoint"] = iss + "/token",
                    ["userinfo_endpoint"] = iss + "/userinfo",
                    ["end_session_endpoint"] = iss + "/endsession",
                    ["jwks_uri"] = iss + "/jwks",
                    ["response_types_supported"] = new JsonArray("code"),
                    ["subject_types_supported"] = new JsonArray("public"),
                    ["id_token_signing_alg_values_supported"] = new JsonArray("HS256"),
                    ["code_challenge_methods_supported"] = new JsonArray("S256", "plain"),
                    ["grant_types_supported"] = new JsonArray("authorization_code", "refresh_token"),
                    ["scopes_supported"] = new JsonArray("openid", "profile", "offline_access")
                }.ToJsonString(), "application/json");
            });
            // This endpoint always answers an empty key set. The tokens are HS256 and keyed with
            // the process's own random key, whereas OpenID Connect keys HS256 ID tokens with the
            // client secret. A client therefore has no key it could check these signatures with.
            app.MapGet("/oidc/jwks", () => Results.Text("{\"keys\":[]}", "application/json"));
            app.MapMethods("/oidc/authorize", new[] { "GET", "POST" }, ctx => AuthorizeAsync(ctx, auth));
            app.MapPost("/oidc/token", TokenAsync);
            app.MapGet("/oidc/userinfo", (HttpContext ctx) =>
            {
                var login = ReadAccessToken(ctx.Request.Headers.Authorization.ToString());
                return login == null ? Results.Unauthorized() : Results.Text(new JsonObject { ["sub"] = login, ["name"] = login, ["preferred_username"] = login }.ToJsonString(), "application/json");
            });
            app.MapGet("/oidc/endsession", (HttpContext ctx) =>
            {
                var back = ctx.Request.Query["post_logout_redirect_uri"].ToString();
                if (string.IsNullOrEmpty(back))
                {
                    return Results.Text("<html><body>Abgemeldet.</body></html>", "text/html; charset=utf-8");
                }
                var state = ctx.Request.Query["state"].ToString();
                return Results.Redirect(string.IsNullOrEmpty(state) ? back : QueryHelpers.AddQueryString(back, "state", state));
            });
        }

        private async Task AuthorizeAsync(HttpContext ctx, Auth auth)
        {
            var p = ctx.Request.Query.ToDictionary(k => k.Key, k => k.Value.ToString());
            if (ctx.Request.HasFormContentType)
            {
                foreach (var f in await ctx.Request.ReadFormAsync())
                {
                    p[f.Key] = f.Value.ToString();
                }
            }
            string Get(string name) => p.TryGetValue(name, out var v) ? v : "";
            var clientId = Get("client_id");
            var redirectUri = Get("redirect_uri");
            if (Get("response_type") != "code" || string.IsNullOrEmpty(redirectUri))
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsync("unsupported request");
                return;
            }
            string error = null;
            var userName = Get("username");
            if (!string.IsNullOrEmpty(userName))
            {
                await data.Lock.WaitAsync();
                try
                {
                    var account = auth.OfficeUser(userName);
                    var option = auth.ExternOption(userName);
                    if (account != null && option != null && DataFolder.Str(option, "ClientId") == clientId && DataFolder.Str(account, "Password") == Get("password"))
                    {
                        var code = Random();
                        codes[code] = new Grant { Login = DataFolder.Str(account, "Login"), ClientId = clientId, RedirectUri = redirectUri, Nonce = Get("nonce"), Challenge = Get("code_challenge"), ChallengeMethod = Get("code_challenge_method") };
                        var back = QueryHelpers.AddQueryString(redirectUri, "code", code);
                        ctx.Response.Redirect(string.IsNullOrEmpty(Get("state")) ? back : QueryHelpers.AddQueryString(back, "state", Get("state")));
                        return;
                    }
                }
                finally
                {
                    data.Lock.Release();
                }
                error = "<p>Benutzername oder Passwort ist falsch.</p>";
            }
            var hidden = string.Concat(p.Where(kv => kv.Key != "username" && kv.Key != "password")
                .Select(kv => "<input type=\"hidden\" name=\"" + WebUtility.HtmlEncode(kv.Key) + "\" value=\"" + WebUtility.HtmlEncode(kv.Value) + "\"/>"));
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.WriteAsync("<html><body><form method=\"post\" action=\"authorize\">" + hidden + error
                + "<input id=\"username\" name=\"username\"/><input id=\"password\" name=\"password\" type=\"password\"/><button id=\"login\" type=\"submit\">Anmelden</button></form></body></html>");
        }

        private async Task TokenAsync(HttpContext ctx)
        {
            var form = await ctx.Request.ReadFormAsync();
            Grant grant = null;
            // OAuth requires a client that does not authenticate to send client_id here. This stub
            // lets client_id be left out and checks it only when given. No client secret is asked
            // for.
            if (form["grant_type"] == "authorization_code" && codes.TryRemove(form["code"].ToString(), out var g)
                && g.RedirectUri == form["redirect_uri"] && (string.IsNullOrEmpty(form["client_id"]) || g.ClientId == form["client_id"]) && ChallengeMet(g, form["code_verifier"]))
            {
                grant = g;
            }
            else if (form["grant_type"] == "refresh_token" && refreshTokens.TryRemove(form["refresh_token"].ToString(), out g))
            {
                grant = new Grant { Login = g.Login, ClientId = g.ClientId };
            }
            if (grant == null)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsJsonAsync(new { error = "invalid_grant" });
                return;
            }
            var refresh = Random();
            refreshTokens[refresh] = grant;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var iss = Issuer(ctx);
            var access = Sign(new JsonObject { ["iss"] = iss, ["sub"] = grant.Login, ["aud"] = grant.ClientId, ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600, ["use"] = "access" });
            var id = new JsonObject { ["iss"] = iss, ["sub"] = grant.Login, ["aud"] = grant.ClientId, ["iat"] = now, ["exp"] = now + 3600, ["auth_time"] = now, ["name"] = grant.Login, ["preferred_username"] = grant.Login };
            if (!string.IsNullOrEmpty(grant.Nonce))
            {
                id["nonce"] = grant.Nonce;
            }
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(new JsonObject
            {
                ["access_token"] = access,
                ["id_token"] = Sign(id),
                ["refresh_token"] = refresh,
                ["token_type"] = "Bearer",
                ["expires_in"] = 3600,
                ["scope"] = "openid profile offline_access"
            }.ToJsonString());
        }

        private static bool ChallengeMet(Grant g, string verifier)
        {
            if (string.IsNullOrEmpty(g.Challenge))
            {
                return true;
            }
            var expected = g.ChallengeMethod == "S256" ? Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier ?? ""))) : verifier;
            return expected == g.Challenge;
        }

        /// <summary>
        /// The login of a valid, unexpired access token in an "Authorization: Bearer" header, else null.
        /// </summary>
        public string ReadAccessToken(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var parts = authorization.Substring(7).Trim().Split('.');
            if (parts.Length != 3 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(parts[2]), Encoding.ASCII.GetBytes(Mac(parts[0] + "." + parts[1]))))
            {
                return null;
            }
            try
            {
                var payload = JsonNode.Parse(WebEncoders.Base64UrlDecode(parts[1]));
                var exp = payload["exp"]?.GetValue<long>() ?? 0;
                return DataFolder.Str(payload, "use") == "access" && exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? DataFolder.Str(payload, "sub") : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string Sign(JsonObject payload)
        {
            var head = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + Base64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            return head + "." + Mac(head);
        }

        private string Mac(string text) => Base64Url(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(text)));

        private static string Base64Url(byte[] bytes) => WebEncoders.Base64UrlEncode(bytes);

        private static string Random() => Base64Url(RandomNumberGenerator.GetBytes(24));
    }
}
