/*
 * Declares a disposable HTTP client for GET requests that return a string or bytes or write to a
 * file, for a response stream handed to a worker callback, and for posts of file streams with form
 * parameters or of JSON. Most methods take an Action<TaskObservables> observer; GetBytesAsync2
 * takes none, and only GetStringAsync accepts a CancellationToken.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;

namespace Torbeno.Mobile.Networking
{
    public interface IHttpClient : IDisposable
    {
        Task<string> GetStringAsync(Uri uri, Action<TaskObservables> observe, CancellationToken cancellationToken = default(CancellationToken));
        Task ProcessResponseStreamAsync(Uri uri, Action<TaskObservables> observe, Func<Stream, Task> workAsync);
        Task<byte[]> GetBytesAsync(Uri uri, Action<TaskObservables> observe);
        Task<byte[]> GetBytesAsync2(Uri uri);
        Task<byte[]> WriteFileAsync(string path, Uri uri, Action<TaskObservables> observe);
        Task<string> PostAsync(Uri uri, IEnumerable<Uri> fileUris, Func<Uri, Task<Stream>> getStream, Func<Uri, Task<string>> getFileName, Action<TaskObservables> observe, params UrlParameter[] form);
        Task<string> PostJsonAsync(Uri uri, Action<TaskObservables> observe, string json);
    }
}
