// Stands in for the project server's web portal (login.aspx, PageWiki.aspx) and its office key
// exchange (/api/officeapp/kex/<key>).
using System;
using System.IO;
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
    /// The portal's login form has the ids the app fills in (TextBoxProject, TextBoxUser,
    /// TextBoxPassword, ButtonLogin); an empty project signs in an office account, which then picks a
    /// project with login.aspx?workspace_name=. A signed-in browser keeps a signed cookie.
    /// </summary>
    public sealed class Portal
    {
        private const string Cookie = "TorbenoPortal";
        private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

        public void Map(WebApplication app, DataFolder data, Auth auth)
        {
            app.MapMethods("/login.aspx", new[] { "GET", "POST" }, ctx => LoginAsync(ctx, data, auth));
            app.MapGet("/PageWiki.aspx", ctx => WikiAsync(ctx, data));
            app.MapPost("/api/officeapp/kex/{key}", (HttpContext ctx, string key) => KeyExchangeAsync(ctx, data, key));
        }

        private async Task LoginAsync(HttpContext ctx, DataFolder data, Auth auth)
        {
            string error = null;
            await data.Lock.WaitAsync();
            try
            {
                var session = Read(ctx);
                var workspace = ctx.Request.Query["workspace_name"].ToString();
                if (session != null && session.Value.project == "" && workspace != "")
                {
                    var dir = data.ProjectDir(workspace);
                    if (dir != null && Auth.Member(dir, session.Value.login) != null)
                    {
                        Write(ctx, session.Value.login, Path.GetFileName(dir));
                        ctx.Response.Redirect("PageWiki.aspx");
                        return;
                    }
                }
                if (HttpMethods.IsPost(ctx.Request.Method) && ctx.Request.HasFormContentType)
                {
                    var form = await ctx.Request.ReadFormAsync();
                    string project = form["TextBoxProject"].ToString().Trim(), user = form["TextBoxUser"].ToString().Trim(), password = form["TextBoxPassword"].ToString();
                    string login = null, projectName = null;
                    if (project == "")
                    {
                        var account = auth.OfficeUser(user);
                        if (account != null && auth.ExternOption(user) == null && password != "" && DataFolder.Str(account, "Password") == password)
                        {
                            login = DataFolder.Str(account, "Login");
                            projectName = "";
                        }
                    }
                    else
                    {
                        var dir = data.ProjectDir(project);
                        var member = dir == null ? null : Auth.Member(dir, user);
                        if (member != null && password != "" && DataFolder.Str(member, "Password") == password)
                        {
                            login = DataFolder.Str(member, "Login");
                            projectName = Path.GetFileName(dir);
                        }
                    }
                    // Each login post leaves a line in the data folder's portal.log: time, room, user and outcome.
                    File.AppendAllText(Path.Combine(data.Root, "portal.log"), DateTime.UtcNow.ToString("O") + " " + project + " " + user + ": " + (login == null ? Auth.WrongLogin : "angemeldet") + Environment.NewLine);
                    if (login != null)
                    {
                        Write(ctx, login, projectName);
                        ctx.Response.Redirect("PageWiki.aspx");
                        return;
                    }
                    error = Auth.WrongLogin;
                }
            }
            finally
            {
                data.Lock.Release();
            }
            // As a WebForms page, the form posts back to the page's own address, query included.
            await HtmlAsync(ctx, "Anmeldung", "<form method=\"post\" action=\"" + WebUtility.HtmlEncode("login.aspx" + ctx.Request.QueryString) + "\">"
                + (error == null ? "" : "<p id=\"LabelError\">" + WebUtility.HtmlEncode(error) + "</p>")
                + "<label>Projektraum <input id=\"TextBoxProject\" name=\"TextBoxProject\"/></label>"
                + "<label>Benutzer <input id=\"TextBoxUser\" name=\"TextBoxUser\"/></label>"
                + "<label>Passwort <input id=\"TextBoxPassword\" name=\"TextBoxPassword\" type=\"password\"/></label>"
                + "<input id=\"ButtonLogin\" name=\"ButtonLogin\" type=\"submit\" value=\"Anmelden\"/></form>");
        }

        private async Task WikiAsync(HttpContext ctx, DataFolder data)
        {
            var session = Read(ctx);
            if (session == null)
            {
                ctx.Response.Redirect("login.aspx");
                return;
            }
            string body;
            await data.Lock.WaitAsync();
            try
            {
                var (login, project) = session.Value;
                if (project == "")
                {
                    body = "<p>Angemeldet als " + WebUtility.HtmlEncode(login) + ". Projekträume:</p><ul>" + string.Concat(data.ProjectDirs().Where(d => Auth.Member(d, login) != null)
                        .Select(d => "<li><a href=\"login.aspx?noAutoLogin=true&amp;workspace_name=" + Uri.EscapeDataString(Path.GetFileName(d)) + "\">" + WebUtility.HtmlEncode(Path.GetFileName(d)) + "</a></li>")) + "</ul>";
                }
                else
                {
                    var dir = data.ProjectDir(project);
                    var name = dir == null ? project : DataFolder.Str(DataFolder.ReadObject(Path.Combine(dir, "homepage.json")), "ProjNameLong") ?? project;
                    body = "<h1 id=\"ProjectName\">" + WebUtility.HtmlEncode(name) + "</h1><p>Angemeldet als " + WebUtility.HtmlEncode(login) + ".</p>";
                }
            }
            finally
            {
                data.Lock.Release();
            }
            await HtmlAsync(ctx, "Wiki", body);
        }

        /// <summary>
        /// Office key exchange: an open key of office/kex.json (Key, Login) is used up and answers
        /// the account's host, user name and access key (AuthenticationResult); the account gets an
        /// access key if it has none.
        /// </summary>
        private static async Task KeyExchangeAsync(HttpContext ctx, DataFolder data, string key)
        {
            JsonNode answer;
            await data.Lock.WaitAsync();
            try
            {
                var exchanges = DataFolder.ReadArray(data.Office("kex.json"));
                var exchange = exchanges.OfType<JsonObject>().FirstOrDefault(x => DataFolder.Str(x, "Key") == key);
                var users = DataFolder.ReadArray(data.Office("users.json"));
                var account = exchange == null ? null : users.OfType<JsonObject>().FirstOrDefault(u => string.Equals(DataFolder.Str(u, "Login"), DataFolder.Str(exchange, "Login"), StringComparison.OrdinalIgnoreCase));
                if (account == null)
                {
                    answer = new JsonObject { ["status"] = "error", ["msg"] = "Der Zugangscode ist ungültig oder wurde bereits verwendet.", ["data"] = null };
                }
                else
                {
                    if (string.IsNullOrEmpty(DataFolder.Str(account, "AccessKey")))
                    {
                        account["AccessKey"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
                        DataFolder.Write(data.Office("users.json"), users);
                    }
                    exchanges.Remove(exchange);
                    DataFolder.Write(data.Office("kex.json"), exchanges);
                    answer = new JsonObject
                    {
                        ["status"] = "ok",
                        ["msg"] = null,
                        ["data"] = new JsonObject { ["Host"] = ctx.Request.Scheme + "://" + ctx.Request.Host, ["UserName"] = DataFolder.Str(account, "Login"), ["AccessKey"] = DataFolder.Str(account, "AccessKey") }
                    };
                }
            }
            finally
            {
                data.Lock.Release();
            }
            await MoConnect.JsonAsync(ctx, answer);
        }

        private static Task HtmlAsync(HttpContext ctx, string title, string body)
        {
            ctx.Response.ContentType = "text/html; charset=utf-8";
            return ctx.Response.WriteAsync("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>" + title + "</title></head><body>" + body + "</body></html>");
        }

        private void Write(HttpContext ctx, string login, string project)
        {
            var value = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(login + "\n" + project));
            ctx.Response.Cookies.Append(Cookie, value + "." + Mac(value), new CookieOptions { HttpOnly = true, Path = "/" });
        }

        private (string login, string project)? Read(HttpContext ctx)
        {
            var cookie = ctx.Request.Cookies[Cookie];
            var parts = cookie?.Split('.');
            if (parts == null || parts.Length != 2 || parts[1] != Mac(parts[0]))
            {
                return null;
            }
            var text = Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(parts[0])).Split('\n');
            return text.Length == 2 ? (text[0], text[1]) : null;
        }

        private string Mac(string value) => WebEncoders.Base64UrlEncode(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(value)));
    }
}
