/*
 * Sends GET and POST requests through one HttpClient built over a ProgressMessageHandler. Each
 * public method builds a request and passes it to SendAsync, together with a reader that turns the
 * open response into the result. SendAsync hands the caller progress observables for that request,
 * sends it, and checks the status through ThrowOnErrorStatusAsync before the reader runs.
 * Transport errors are mapped there and in Classify. The credential headers set by the constructor
 * go with every request of the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Torbeno.Mobile.Networking
{
    /// <summary>
    /// The app's HTTP client. The access token goes along as a Bearer token and the stored
    /// two-factor values as X-Torbeno-2FA-* headers. Failures the app tells apart come as a
    /// NetworkingException (name resolution, not connected, timeout, 401, 404, 500, and a two-factor
    /// refusal, marked by the X-Torbeno-Auth-Source header starting with "2fa_"); any other failure
    /// comes as a WebException with the original error inside.
    /// </summary>
    public class HttpClientWP8 : IHttpClient
    {
        /// <summary>
        /// Checked only on non-success responses: a value starting with "2fa_" in any case, e.g.
        /// "2FA_required", makes the failure a two-factor refusal whatever the status code.
        /// </summary>
        private const string AuthSourceHeader = "X-Torbeno-Auth-Source";

        /// <summary>
        /// The handler every request passes through; its progress events fire for all requests of
        /// this client, which is why ProgressOf filters by request.
        /// </summary>
        private readonly ProgressMessageHandler Progress;
        private readonly HttpClient Client;

        /// <summary>
        /// Either argument may be null. The headers go into DefaultRequestHeaders only here, so the
        /// credentials stay fixed for the life of the instance.
        /// </summary>
        public HttpClientWP8(AuthorizationParameters ap, AuthorizationParameters2FA ap2FA)
        {
            Progress = new ProgressMessageHandler(new HttpClientHandler());
            Client = new HttpClient(Progress);

            if (ap != null && !ap.IsNone)
            {
                Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ap.AccessToken);
            }
            if (ap2FA != null && !ap2FA.IsNone)
            {
                var tfpi = ap2FA.TFPI;
                // TryAddWithoutValidation skips header format checks; a missing expiration date or
                // code is sent as an empty header rather than left out.
                Client.DefaultRequestHeaders.TryAddWithoutValidation("X-Torbeno-2FA-Token", tfpi.Token);
                Client.DefaultRequestHeaders.TryAddWithoutValidation("X-Torbeno-2FA-Guid", tfpi.Guid.ToString());
                Client.DefaultRequestHeaders.TryAddWithoutValidation("X-Torbeno-2FA-Expire", tfpi.ExpirationDate ?? "");
                Client.DefaultRequestHeaders.TryAddWithoutValidation("X-Torbeno-2FA-Code", tfpi.Code ?? "");
            }
        }

        public Task<string> GetStringAsync(Uri uri, Action<TaskObservables> observe, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Get, uri), observe, response => response.Content.ReadAsStringAsync(cancellationToken), cancellationToken);
        }

        public Task ProcessResponseStreamAsync(Uri uri, Action<TaskObservables> observe, Func<Stream, Task> workAsync)
        {
            // The stream is disposed as soon as workAsync completes, while the response is still
            // open; the true result only fits the generic SendAsync. This request cannot be
            // cancelled.
            return SendAsync(new HttpRequestMessage(HttpMethod.Get, uri), observe, async response =>
            {
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    await workAsync(stream).ConfigureAwait(false);
                }
                return true;
            }, CancellationToken.None);
        }

        public Task<byte[]> GetBytesAsync(Uri uri, Action<TaskObservables> observe)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Get, uri), observe, response => response.Content.ReadAsByteArrayAsync(), CancellationToken.None);
        }

        public Task<byte[]> GetBytesAsync2(Uri uri)
        {
            return GetBytesAsync(uri, null);
        }

        /// <summary>
        /// Writes the body to the absolute path (its folder is created) and returns it; an empty
        /// body gives an empty array, which callers take as a failed download.
        /// </summary>
        public async Task<byte[]> WriteFileAsync(string path, Uri uri, Action<TaskObservables> observe)
        {
            // The body is fetched before the folder is created, so a failed request leaves neither
            // folder nor file behind.
            var bytes = await GetBytesAsync(uri, observe).ConfigureAwait(false);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            return bytes;
        }

        /// <summary>
        /// multipart/form-data: one part per form field, then one part named "file" per file, with
        /// the file name from getFileName. The length of the body is sent up front.
        /// </summary>
        public async Task<string> PostAsync(Uri uri, IEnumerable<Uri> fileUris, Func<Uri, Task<Stream>> getStream, Func<Uri, Task<string>> getFileName, Action<TaskObservables> observe, params UrlParameter[] form)
        {
            // The boundary is ten dashes plus the current ticks in hex, e.g. ticks 255 give
            // "----------ff".
            using (var content = new MultipartFormDataContent("----------" + DateTime.Now.Ticks.ToString("x")))
            {
                foreach (var field in form ?? new UrlParameter[0])
                {
                    // A null field value is sent as an empty string.
                    var part = new StringContent(field.Value ?? "", Encoding.UTF8);
                    // StringContent sets a text/plain content type by default; clearing it leaves
                    // the field part with only its Content-Disposition.
                    part.Headers.ContentType = null;
                    part.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = Quote(field.Key) };
                    content.Add(part);
                }
                foreach (var fileUri in fileUris ?? Enumerable.Empty<Uri>())
                {
                    // A null stream aborts the whole post before anything is sent; disposing the
                    // multipart content also disposes the parts already added.
                    var stream = await getStream(fileUri).ConfigureAwait(false);
                    if (stream == null)
                    {
                        throw new FileNotFoundException("File does not exists at [ " + fileUri.OriginalString + " ].", fileUri.OriginalString);
                    }
                    var part = new StreamContent(stream);
                    part.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = Quote("file"), FileName = Quote(await getFileName(fileUri).ConfigureAwait(false)) };
                    part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    content.Add(part);
                }
                var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = content };
                // Awaited inside the using so the content stays alive until the response has been
                // read.
                return await SendAsync(request, observe, response => response.Content.ReadAsStringAsync(), CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A null json gives an empty body.
        /// </summary>
        public Task<string> PostJsonAsync(Uri uri, Action<TaskObservables> observe, string json)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(json ?? "", Encoding.UTF8, "application/json")
            };
            return SendAsync(request, observe, response => response.Content.ReadAsStringAsync(), CancellationToken.None);
        }

        /// <summary>
        /// Wraps the value in double quotes, as multipart Content-Disposition writes name and
        /// filename: file becomes "file".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        /// <summary>
        /// HttpClient was given the handler without opting out of ownership, so disposing it also
        /// disposes Progress.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
        }

        /// <summary>
        /// observe gets the progress of this request (sent and received) before it goes out.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpRequestMessage request, Action<TaskObservables> observe, Func<HttpResponseMessage, Task<T>> readAsync, CancellationToken cancellationToken)
        {
            // Disposing the request also disposes its content when the send ends or fails.
            using (request)
            {
                // Called before sending so a subscriber sees every progress event.
                // FromEventPattern attaches its handler on subscribe and detaches it on
                // unsubscribe, so nothing stays attached to Progress.
                observe?.Invoke(new TaskObservables(
                    ProgressOf(request, h => Progress.HttpSendProgress += h, h => Progress.HttpSendProgress -= h),
                    ProgressOf(request, h => Progress.HttpReceiveProgress += h, h => Progress.HttpReceiveProgress -= h)));
                try
                {
                    // ResponseHeadersRead returns once the headers arrive, so the status is
                    // checked before the body is downloaded, and readAsync reads it while the
                    // response is still open.
                    using (var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                    {
                        await ThrowOnErrorStatusAsync(response).ConfigureAwait(false);
                        return await readAsync(response).ConfigureAwait(false);
                    }
                }
                catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new NetworkingException(NetworkingErrorType.Timeout, ex.Message);
                }
                catch (HttpRequestException ex)
                {
                    throw Classify(ex);
                }
                catch (HttpIOException ex)
                {
                    throw new WebException(ex.Message, ex, WebExceptionStatus.ReceiveFailure, null);
                }
            }
        }

        /// <summary>
        /// Turns the handler's progress event into an observable of just this request's progress:
        /// the handler raises the event with the request as sender.
        /// </summary>
        private static IObservable<HttpProgressEventArgs> ProgressOf(HttpRequestMessage request, Action<EventHandler<HttpProgressEventArgs>> add, Action<EventHandler<HttpProgressEventArgs>> remove)
        {
            return Observable.FromEventPattern<HttpProgressEventArgs>(add, remove)
                .Where(e => e.Sender == request)
                .Select(e => e.EventArgs);
        }

        /// <summary>
        /// The two-factor header is checked before the status, e.g. a 401 with "2fa_" in the header
        /// becomes Unauthorized2FA, and a 401 without it becomes Unauthorized. A 403 becomes a
        /// WebException with ProtocolError and the message "The remote server returned an error:
        /// (403) Forbidden.".
        /// </summary>
        private static async Task ThrowOnErrorStatusAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }
            if (response.Headers.TryGetValues(AuthSourceHeader, out var sources) && sources.Any(s => s.StartsWith("2fa_", StringComparison.OrdinalIgnoreCase)))
            {
                throw TwoFactorRefusal(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            switch (response.StatusCode)
            {
                case HttpStatusCode.NotFound:
                    throw new NetworkingException(NetworkingErrorType.NotFound);
                case HttpStatusCode.InternalServerError:
                    throw new NetworkingException(NetworkingErrorType.InternalServerError);
                case HttpStatusCode.Unauthorized:
                    throw new NetworkingException(NetworkingErrorType.Unauthorized);
                default:
                    throw new WebException("The remote server returned an error: (" + (int)response.StatusCode + ") " + response.ReasonPhrase + ".", null, WebExceptionStatus.ProtocolError, null);
            }
        }

        /// <summary>
        /// The body is a WrappedResponse&lt;TwoFactorParameterInfo&gt;. When it carries the
        /// parameters, Data["Hint"] names them so the caller asks for the code; its msg becomes the
        /// message.
        /// </summary>
        private static NetworkingException TwoFactorRefusal(string body)
        {
            // A body that is not valid JSON leaves wrapped null, so the default message is used
            // and no hint is set.
            WrappedResponse<TwoFactorParameterInfo> wrapped = null;
            try
            {
                wrapped = JsonConvert.DeserializeObject<WrappedResponse<TwoFactorParameterInfo>>(body);
            }
            catch (JsonException)
            {
            }
            var message = string.IsNullOrWhiteSpace(wrapped?.msg) ? "Eine Zwei-Faktor-Authentifizierung ist erforderlich." : wrapped.msg;
            var ex = new NetworkingException(NetworkingErrorType.Unauthorized2FA, message);
            if (wrapped?.data != null)
            {
                ex.Data["Hint"] = nameof(TwoFactorParameterInfo);
            }
            // The raw body is always attached, whether or not it parsed.
            ex.Data["Json"] = body;
            return ex;
        }

        private static Exception Classify(HttpRequestException ex)
        {
            // Only name resolution and connection errors are told apart by category; any other
            // category falls through to the socket timeout check.
            switch (ex.HttpRequestError)
            {
                case HttpRequestError.NameResolutionError:
                    return new NetworkingException(NetworkingErrorType.NameResolutionFailed, ex.Message);
                case HttpRequestError.ConnectionError:
                    return new NetworkingException(NetworkingErrorType.NotConnected, ex.Message);
            }
            // A socket timeout reaches here wrapped as the inner exception rather than as a
            // cancellation.
            if (ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
            {
                return new NetworkingException(NetworkingErrorType.Timeout, ex.Message);
            }
            // Anything unrecognised keeps the original exception as the inner one, so its details
            // are not lost.
            return new WebException(ex.Message, ex, WebExceptionStatus.UnknownError, null);
        }
    }
}
