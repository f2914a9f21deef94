// Stands in for the project server's /Quicklink/MoConnect.aspx: the modes the app calls, each
// answered from the data folder and the request, in the shape the app's DataSourceBase reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Torbeno.Server
{
    /// <summary>
    /// Answers are wrapped ({status, msg, data}) where the app unwraps them; fileTree, getTree3 and
    /// the v=1 session key are bare, downloads are the file's bytes (404 when there is none). A
    /// refused login is answered as the app reads it for the mode: checkLogin a wrapped error (an
    /// empty body for a browser-sign-in account without token or password), getWsList an empty body, bare modes
    /// {Status:"error", Message}, getTree3 and downloads 401, a pending two-factor sign-in 401 with
    /// X-Torbeno-Auth-Source "2fa_mail" and its parameters. A mode the stand-in does not know is 400.
    /// </summary>
    public sealed class MoConnect
    {
        private static readonly HashSet<string> BareModes = new HashSet<string> { "fileTree", "getSyncSessionKey" };
        private static readonly HashSet<string> FileModes = new HashSet<string> { "getTree3", "getHomePageFile", "getHomePageLogoFile", "getTree3PicFile2", "getFileTreeFileMiddlePng", "getFileTreeFileViewerBin", "getFileTreeFileOriginal" };
        private static readonly HashSet<string> ImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

        private readonly DataFolder data;
        private readonly Auth auth;

        public MoConnect(DataFolder data, Auth auth)
        {
            this.data = data;
            this.auth = auth;
        }

        public async Task HandleAsync(HttpContext ctx)
        {
            var mode = ctx.Request.Query["mode"].ToString();
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            string Param(string name) => form != null && form.ContainsKey(name) ? form[name].ToString() : ctx.Request.Query[name].ToString();

            await data.Lock.WaitAsync();
            try
            {
                if (mode == "getAuthenticationSetup")
                {
                    await AuthenticationSetupAsync(ctx);
                    return;
                }
                var twoFactorMode = mode == "requestTwoFactorCode" || mode == "verifyTwoFactorCode";
                var result = auth.Check(ctx, twoFactorMode);
                if (result.Caller == null)
                {
                    await RefuseAsync(ctx, mode, result);
                    return;
                }
                var caller = result.Caller;
                var dir = caller.ProjectDir;
                if (dir == null && mode != "checkLogin" && mode != "getWsList" && !twoFactorMode)
                {
                    await WrappedErrorAsync(ctx, "Kein Projektraum angegeben.");
                    return;
                }
                switch (mode)
                {
                    case "checkLogin":
                        await WrappedAsync(ctx, new JsonObject { ["UserName"] = caller.Login, ["ProjectName"] = dir == null ? "office" : Path.GetFileName(dir), ["MemberId"] = DataFolder.Int(caller.Member, "Id") });
                        break;
                    case "getWsList":
                        await WrappedAsync(ctx, new JsonObject { ["WsItems"] = WorkspacesOf(caller) });
                        break;
                    case "requestTwoFactorCode":
                        await WrappedOrErrorAsync(ctx, auth.RequestCode(Param("loginToken"), Param("guid")), "Die Zwei-Faktor-Anmeldung ist abgelaufen. Bitte melden Sie sich erneut an.");
                        break;
                    case "verifyTwoFactorCode":
                        await WrappedOrErrorAsync(ctx, auth.VerifyCode(Param("2faToken"), Param("mailloginKey"), Param("code")), "Der Code ist nicht korrekt.");
                        break;
                    case "getSyncSessionKey":
                        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                        Directory.CreateDirectory(Path.Combine(dir, "uploads", key));
                        await JsonAsync(ctx, JsonValue.Create(key));
                        break;
                    case "getHomePageInfo":
                        var hpi = DataFolder.ReadObject(Path.Combine(dir, "homepage.json"));
                        hpi["MemberId"] = DataFolder.Int(caller.Member, "Id") ?? 0;
                        await WrappedAsync(ctx, hpi);
                        break;
                    case "getHomePageFile":
                    case "getHomePageLogoFile":
                        var name = DataFolder.Str(DataFolder.ReadObject(Path.Combine(dir, "homepage.json")), mode == "getHomePageFile" ? "FileName" : "LogoFileName");
                        await FileAsync(ctx, DataFolder.IsPlainName(name) ? Path.Combine(dir, name) : null);
                        break;
                    case "getUsersInfo":
                        await WrappedAsync(ctx, new JsonObject { ["Users"] = Members(dir) });
                        break;
                    case "getRoomsInfo":
                        await WrappedAsync(ctx, DataFolder.Read(Path.Combine(dir, "rooms.json")) ?? new JsonObject { ["Rooms"] = new JsonArray(), ["PickerItems"] = new JsonArray(), ["SelectType"] = "picker" });
                        break;
                    case "GetBankHolidays":
                        await WrappedAsync(ctx, DataFolder.ReadArray(Path.Combine(dir, "holidays.json")));
                        break;
                    case "getTree3":
                        var tree = Trees.Path(dir, Param("treeWsId"), Param("RecordName"));
                        if (tree == null || !File.Exists(tree))
                        {
                            ctx.Response.StatusCode = 404;
                            return;
                        }
                        await JsonAsync(ctx, Trees.ToResponse(DataFolder.ReadObject(tree)));
                        break;
                    case "upTree3ChangedItem":
                    case "upTree3NewItem":
                        await WrappedAsync(ctx, Trees.Upload(dir, Param("treeWsId"), Param("RecordName"), mode == "upTree3NewItem", Param("upJson"), form?.Files));
                        break;
                    case "getTree3PicFile2":
                        await FileAsync(ctx, Pictures.Find(dir, Param("fileId")));
                        break;
                    case "postFile":
                        var uploads = SessionDir(dir, ctx.Request.Query["syncSessionKey"]);
                        if (uploads == null)
                        {
                            await WrappedErrorAsync(ctx, "Ungültiger Sitzungsschlüssel.");
                            return;
                        }
                        foreach (var file in form?.Files ?? (IEnumerable<IFormFile>)new IFormFile[0])
                        {
                            var target = DataFolder.IsPlainName(file.FileName) ? Path.Combine(uploads, file.FileName) : null;
                            if (target != null)
                            {
                                using (var stream = File.Create(target))
                                {
                                    await file.CopyToAsync(stream);
                                }
                            }
                        }
                        await WrappedAsync(ctx, JsonValue.Create("ok"));
                        break;
                    case "postPictureShelfRequest":
                        var session = SessionDir(dir, ctx.Request.Query["syncSessionKey"]);
                        if (session == null)
                        {
                            await WrappedErrorAsync(ctx, "Ungültiger Sitzungsschlüssel.");
                            return;
                        }
                        await WrappedAsync(ctx, Shelf.Sync(dir, session, Param("upJson")));
                        break;
                    case "fileTree":
                        await JsonAsync(ctx, FileTree.ToResponse(dir));
                        break;
                    case "getFileTreeFileInfo":
                        var info = FileTree.Find(dir, Param("fileId"));
                        if (info == null)
                        {
                            await WrappedErrorAsync(ctx, "Datei nicht gefunden.");
                            return;
                        }
                        await WrappedAsync(ctx, new JsonObject
                        {
                            ["downLoadHighPng"] = File.Exists(info.Path + ".png"),
                            ["fileImageRotation"] = DataFolder.Int(info.Node, "Rotation"),
                            ["metaIfc"] = info.Node["Ifc"]?.DeepClone()
                        });
                        break;
                    case "getFileTreeFileMiddlePng":
                        var plan = FileTree.Find(dir, Param("fileId"));
                        await FileAsync(ctx, plan == null ? null : File.Exists(plan.Path + ".png") ? plan.Path + ".png" : ImageExtensions.Contains(Path.GetExtension(plan.Path)) ? plan.Path : null);
                        break;
                    case "getFileTreeFileViewerBin":
                        var model = FileTree.Find(dir, Param("fileId"));
                        await FileAsync(ctx, model == null ? null : Path.GetExtension(model.Path).Equals(".wexbim", StringComparison.OrdinalIgnoreCase) ? model.Path : model.Path + ".wexbim");
                        break;
                    case "getFileTreeFileOriginal":
                        await FileAsync(ctx, FileTree.Find(dir, Param("fileId"))?.Path);
                        break;
                    case "getFileCurrentStatus":
                        var status = FileTree.Find(dir, Param("fileId"));
                        if (status == null)
                        {
                            await WrappedErrorAsync(ctx, "Datei nicht gefunden.");
                            return;
                        }
                        await WrappedAsync(ctx, FileTree.CurrentStatus(status));
                        break;
                    default:
                        ctx.Response.StatusCode = 400;
                        await ctx.Response.WriteAsync("Unbekannter Modus: " + mode);
                        break;
                }
            }
            finally
            {
                data.Lock.Release();
            }
        }

        /// <summary>
        /// The browser sign-in options for the office login (anonymous); the authority is this
        /// server's stand-in provider.
        /// </summary>
        private Task AuthenticationSetupAsync(HttpContext ctx)
        {
            var options = DataFolder.ReadObject(data.Office("auth.json"))["Options"]?.AsArray().OfType<JsonObject>().Select(o => (JsonNode)new JsonObject
            {
                ["Authority"] = Oidc.Issuer(ctx),
                ["ClientId"] = DataFolder.Str(o, "ClientId"),
                ["RequiredUserNameSuffix"] = DataFolder.Str(o, "RequiredUserNameSuffix")
            }).ToArray() ?? new JsonNode[0];
            return WrappedAsync(ctx, new JsonObject { ["IsBrowserAuthenticationAvailable"] = options.Length > 0, ["AuthenticationOptions"] = new JsonArray(options) });
        }

        /// <summary>
        /// The projects that list the office account as a member; a project login sees its own.
        /// </summary>
        private JsonArray WorkspacesOf(Caller caller)
        {
            var dirs = caller.Office && caller.ProjectDir == null ? data.ProjectDirs().Where(d => Auth.Member(d, caller.Login) != null) : new[] { caller.ProjectDir };
            return new JsonArray(dirs.Select(d => (JsonNode)new JsonObject
            {
                ["Login"] = Path.GetFileName(d),
                ["Name"] = DataFolder.Str(DataFolder.ReadObject(Path.Combine(d, "homepage.json")), "ProjNameLong") ?? Path.GetFileName(d)
            }).ToArray());
        }

        /// <summary>
        /// The members as the app reads them (UserItem), without their logins and passwords.
        /// </summary>
        public static JsonArray Members(string dir)
        {
            return new JsonArray(DataFolder.ReadArray(Path.Combine(dir, "users.json")).OfType<JsonObject>().Select(u =>
            {
                var item = (JsonObject)u.DeepClone();
                item.Remove("Login");
                item.Remove("Password");
                return (JsonNode)item;
            }).ToArray());
        }

        private static string SessionDir(string dir, string key)
        {
            var path = DataFolder.IsPlainName(key) ? Path.Combine(dir, "uploads", key) : null;
            return path != null && Directory.Exists(path) ? path : null;
        }

        private static async Task RefuseAsync(HttpContext ctx, string mode, AuthResult result)
        {
            if (result.TwoFactor != null)
            {
                ctx.Response.StatusCode = 401;
                ctx.Response.Headers["X-Torbeno-Auth-Source"] = "2fa_mail";
                await JsonAsync(ctx, new JsonObject { ["status"] = "error", ["msg"] = result.Message, ["data"] = result.TwoFactor });
            }
            else if (mode == "getWsList" || (mode == "checkLogin" && result.Extern && string.IsNullOrEmpty(ctx.Request.Query["pass"])))
            {
                ctx.Response.StatusCode = 200;
            }
            else if (BareModes.Contains(mode))
            {
                await JsonAsync(ctx, new JsonObject { ["Status"] = "error", ["Message"] = result.Message });
            }
            else
            {
                if (FileModes.Contains(mode))
                {
                    ctx.Response.StatusCode = 401;
                }
                await WrappedErrorAsync(ctx, result.Message);
            }
        }

        private static Task WrappedOrErrorAsync(HttpContext ctx, JsonNode data, string error)
        {
            return data == null ? WrappedErrorAsync(ctx, error) : WrappedAsync(ctx, data);
        }

        private static Task WrappedAsync(HttpContext ctx, JsonNode data)
        {
            return JsonAsync(ctx, new JsonObject { ["status"] = "ok", ["msg"] = null, ["data"] = data });
        }

        private static Task WrappedErrorAsync(HttpContext ctx, string message)
        {
            return JsonAsync(ctx, new JsonObject { ["status"] = "error", ["msg"] = message, ["data"] = null });
        }

        public static Task JsonAsync(HttpContext ctx, JsonNode node)
        {
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(node.ToJsonString(DataFolder.WriteOptions));
        }

        private static async Task FileAsync(HttpContext ctx, string path)
        {
            if (path == null || !File.Exists(path))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            ctx.Response.ContentType = "application/octet-stream";
            // As a web server sends a file: with its length, which the app's download progress reads.
            ctx.Response.ContentLength = new FileInfo(path).Length;
            await ctx.Response.SendFileAsync(path);
        }
    }
}
