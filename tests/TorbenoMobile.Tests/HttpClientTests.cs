/*
 * Sets up a loopback HTTP server on a free port and tests HttpClientWP8 against it. In the failure
 * test, the path of each request decides the status the server answers with, and the test checks
 * which NetworkingErrorType the client's exception carries. The post test captures the raw request
 * and takes the multipart body apart at its boundary. The handler runs on the server's background
 * loop, and the test reads the captured values after the awaited call returns.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Torbeno.Mobile;
using Torbeno.Mobile.Networking;
using Xunit;

namespace TorbenoMobile.Tests
{
    // A server on a free 127.0.0.1 port that answers each request with the handler; stopped on Dispose.
    internal sealed class LoopbackServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The accept loop runs on the thread pool. Each request runs the handler and then closes
        /// the response, so the client gets a complete answer even when the handler writes nothing.
        /// </summary>
        public LoopbackServer(Action<HttpListenerContext> handle)
        {
            Port = FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    handle(context);
                    context.Response.Close();
                }
            });
        }

        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port;

        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused port, which is read back and
        /// released.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static void Write(HttpListenerResponse response, int status, string body)
        {
            response.StatusCode = status;
            // The body is sent as UTF-8, so text such as "über" arrives unchanged.
            var bytes = Encoding.UTF8.GetBytes(body);
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }

    public class HttpClientTests
    {
        /// <summary>
        /// An error answer with a message and a data object; the 2FA case must keep this text whole
        /// under Data["Json"].
        /// </summary>
        internal const string TwoFactorBody = "{\"status\":\"error\",\"msg\":\"Code erforderlich\",\"data\":{\"Token\":\"t-1\",\"Guid\":\"6f1c2a9e-0d43-4b8e-9a51-3c7e2f0b1d55\",\"ExpirationDate\":\"\",\"Email\":\"a@b.example\"}}";

        [Fact]
        public async Task FailuresAreClassifiedAsTheCallersReadThem()
        {
            using var server = new LoopbackServer(c =>
            {
                switch (c.Request.Url.AbsolutePath)
                {
                    case "/missing": LoopbackServer.Write(c.Response, 404, ""); break;
                    case "/broken": LoopbackServer.Write(c.Response, 500, ""); break;
                    case "/denied": LoopbackServer.Write(c.Response, 401, ""); break;
                    case "/2fa":
                        c.Response.AddHeader("X-Torbeno-Auth-Source", "2fa_mail");
                        LoopbackServer.Write(c.Response, 401, TwoFactorBody);
                        break;
                }
            });
            using var http = new HttpClientWP8(AuthorizationParameters.None, null);
            // Local helper: it asserts that the GET throws a NetworkingException and returns the
            // exception so its classification can be checked.
            async Task<NetworkingException> Get(string url) => await Assert.ThrowsAsync<NetworkingException>(() => http.GetStringAsync(new Uri(url), null));

            Assert.Equal(NetworkingErrorType.NotFound, (await Get(server.BaseUrl + "/missing")).NetworkingErrorType);
            Assert.Equal(NetworkingErrorType.InternalServerError, (await Get(server.BaseUrl + "/broken")).NetworkingErrorType);
            Assert.Equal(NetworkingErrorType.Unauthorized, (await Get(server.BaseUrl + "/denied")).NetworkingErrorType);
            // A port that was free a moment ago has nothing listening on it, so the connection
            // fails and is classified as NotConnected.
            Assert.Equal(NetworkingErrorType.NotConnected, (await Get("http://127.0.0.1:" + LoopbackServer.FreePort() + "/")).NetworkingErrorType);

            var twoFactor = await Get(server.BaseUrl + "/2fa");
            // Only the auth-source header together with the 401 turns a plain Unauthorized into
            // Unauthorized2FA; the /denied case answers 401 without the header.
            Assert.Equal(NetworkingErrorType.Unauthorized2FA, twoFactor.NetworkingErrorType);
            Assert.Equal("Code erforderlich", twoFactor.Message);
            Assert.Contains("TwoFactorParameterInfo", (string)twoFactor.Data["Hint"]);
            Assert.Equal(TwoFactorBody, twoFactor.Data["Json"]);
        }

        [Fact]
        public async Task PostSendsFormFieldsAndFilesAsMultipart()
        {
            string contentType = null, body = null;
            using var server = new LoopbackServer(c =>
            {
                contentType = c.Request.ContentType;
                body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                LoopbackServer.Write(c.Response, 200, "{\"status\":\"ok\"}");
            });
            using var http = new HttpClientWP8(AuthorizationParameters.None, null);
            var file = new Uri("file:///fotos/1.jpg");

            // Arguments: the file URIs, a stream opener and a file-name provider for each URI,
            // then the form fields, which are sent before the file.
            var answer = await http.PostAsync(new Uri(server.BaseUrl + "/MoConnect.aspx?mode=postFile"), new[] { file },
                uri => Task.FromResult<Stream>(new MemoryStream(Encoding.ASCII.GetBytes("JPEGDATA"))),
                uri => Task.FromResult("240101-120000.jpg"), null,
                new UrlParameter("recordId", "17"), new UrlParameter("note", "Wand über Tür"));

            Assert.Equal("{\"status\":\"ok\"}", answer);
            Assert.StartsWith("multipart/form-data; boundary=", contentType);
            // The boundary is the part of the content type after '=', with quotes removed. The
            // body separates parts with it prefixed by "--".
            var boundary = "--" + contentType.Substring(contentType.IndexOf('=') + 1).Trim('"');
            // Splitting gives five parts. Part 0 is the empty text before the first delimiter,
            // parts 1 and 2 are the form fields, part 3 is the file, and part 4 is the "--\r\n"
            // that follows the closing delimiter.
            var parts = body.Split(boundary);
            Assert.Equal(5, parts.Length);
            Assert.Contains("Content-Disposition: form-data; name=\"recordId\"\r\n\r\n17\r\n", parts[1]);
            Assert.Contains("Content-Disposition: form-data; name=\"note\"\r\n\r\nWand über Tür\r\n", parts[2]);
            Assert.Contains("name=\"file\"; filename=\"240101-120000.jpg\"", parts[3]);
            Assert.EndsWith("\r\n\r\nJPEGDATA\r\n", parts[3]);
            Assert.Equal("--\r\n", parts[4]);
        }
    }
}
