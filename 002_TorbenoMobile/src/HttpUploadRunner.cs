/*
 * Sends one HTTP POST, either a JSON body or a multipart/form-data body built from an
 * UploadPackage's parts, and turns the response into TResult: the raw Stream, a string, or an
 * object deserialized from JSON. Start picks the body kind, runs the work on the default
 * thread-pool scheduler, and schedules the caller's callback on the scheduler captured at
 * construction. The cancellation token stored by Start is checked before sending and on every 16
 * KB block copied in either direction. Upload progress for file parts and download progress are
 * posted to the captured SynchronizationContext and raised as events there.
 */
namespace Torbeno.Mobile
{
	using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
	using System.Threading.Tasks;
    using Cirrious.CrossCore;

	using Newtonsoft.Json;

    public class HttpUploadRunner<TResult>
    {
	    private readonly TaskScheduler Scheduler;
	    private readonly SynchronizationContext SyncContext;
		private readonly HttpWebRequest Request;
		private readonly UploadPackage Package;
		private readonly Dictionary<string, string> Form;
		private readonly string Json;
		/// <summary>
		/// Set by each Start call and read by the request tasks and by
		/// CancelIfCancellationRequested.
		/// </summary>
		private CancellationToken CancellationToken;
	    public event EventHandler<UpProgressChangedEventArgs> RaiseUpProgressChanged;
	    public event EventHandler<DownProgressChangedEventArgs> RaiseDownProgressChanged;

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpUploadRunner{TResult}"/> class.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <param name="package">The package.</param>
	    public HttpUploadRunner(HttpWebRequest request, UploadPackage package, Dictionary<string, string> form, string json) : this(
			TaskScheduler.FromCurrentSynchronizationContext(),
			SynchronizationContext.Current,
			request,
		    package,
			form,
			json)
	    {
	    }

		/// <summary>
		/// The public constructor passes the current context here;
		/// TaskScheduler.FromCurrentSynchronizationContext throws when the calling thread has none,
		/// so instances must be created on a thread that has a SynchronizationContext.
		/// </summary>
		private HttpUploadRunner(TaskScheduler scheduler, SynchronizationContext syncContext, HttpWebRequest request, UploadPackage package, Dictionary<string, string> form, string json)
		{
			Scheduler = scheduler;
			SyncContext = syncContext;
			Request = request;
			Package = package;
			Form = form;
			Json = json;
		}

	    /// <summary>
	    /// Starts this instance.
	    /// </summary>
	    /// <param name="completed">The completed.</param>
	    /// <returns></returns>
	    public CancellationTokenSource Start(Action<Task<TResult>> completed)
	    {
		    return Start(completed, null);
	    }

	    /// <summary>
	    /// Starts this instance.
	    /// </summary>
	    /// <param name="completed">The completed.</param>
	    /// <returns></returns>
	    public CancellationTokenSource Start(Action<Task<TResult>> completed, Action<Exception> faulted)
	    {
		    // Each call makes a new source; the caller cancels the upload through the returned
		    // source.
		    CancellationTokenSource source = new CancellationTokenSource();
		    CancellationToken = source.Token;

		    Task<TResult> task;

		    // A non-blank Json string selects the JSON body, and Package and Form are then unused;
		    // otherwise they build the multipart body.
		    if (!string.IsNullOrWhiteSpace(Json))
		    {
				task = StartJsonRequestTask();
		    }
		    else
		    {
				task = StartRequestTask();
		    }
			
			Action<Task<TResult>> callback = completed;

		    // With faulted supplied, a faulted task goes to faulted with its AggregateException
		    // and completed sees only successes; without it, completed also receives faulted tasks
		    // and must check them itself.
		    if (faulted != null)
		    {
			    callback = t2 =>
			    {
				    if (t2.Exception != null)
				    {
					    faulted(t2.Exception);
				    }
				    else
				    {
					    completed(t2);
				    }
			    };
		    }

		    // NotOnCanceled means a cancelled upload calls neither callback;
		    // CancellationToken.None keeps the upload token from cancelling the continuation
		    // itself.
		    task.ContinueWith(callback, CancellationToken.None, TaskContinuationOptions.NotOnCanceled, Scheduler);
		    return source;
	    }

	    private async Task<TResult> StartJsonRequestTask()
	    {
		    // StartNew with an async lambda yields Task<Task<TResult>>, so both awaits are needed
		    // to reach the result; passing the token stops the lambda from starting if
		    // cancellation was already requested.
		    return await await Task.Factory.StartNew(async () =>
		    {
			    // if cancelled, get out
			    CancelIfCancellationRequested();

				// ContentLength is the UTF-8 byte count, not the character count: "é" is one
				// character but two bytes.
				var requestContent = Encoding.UTF8.GetBytes(Json);
				var contentLength = requestContent.Length;
				Request.Method = "POST";
				Request.ContentLength = contentLength;
				// With write buffering off, the bytes written must match ContentLength exactly.
				Request.AllowWriteStreamBuffering = false;
				Request.ContentType = "application/json; charset=utf-8";

				// StreamWriter takes ownership of passed stream in its ctor and will dispose it even if the ctor raises an exception
				using (StreamWriter requestWriter = new StreamWriter(await Request.GetRequestStreamAsync()))
				{
					requestWriter.Write(Json);
					requestWriter.Flush();
					requestWriter.Close();
				}

				return (TResult)await ReadResponse(Request);
			}, CancellationToken, TaskCreationOptions.None, TaskScheduler.Default);
	    }

	    private async Task<TResult> StartRequestTask()
	    {
		    return await await Task.Factory.StartNew(async () =>
		    {
				// if cancelled, get out
				CancelIfCancellationRequested();

				var parts = await Package.GetMimeParts(Form);

				/*To prevent the application from sending parts of long messages over the network before it has all been accumulated, determine the exact length of the message being sent and then set the ContentLength property.*/
				// generate the various boundaries and compute data lengths
				var boundary = "----------" + DateTime.Now.Ticks.ToString("x");
				// Each part adds header + data + 2, and ContentLength adds the footer: a part with
				// a 60-byte header and 3 data bytes gives 65, plus the footer's "--", boundary,
				// "--" and CRLF.
				var totalLength = 0L;
				var footer = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");

				foreach (var part in parts)
				{
					// Must run before GetTotalBytes, which measures the header built here.
					part.GenerateHeaderFooterData(boundary);
					totalLength += await part.GetTotalBytes();
				}

				Request.Method = "POST";
				Request.ContentLength = totalLength + footer.Length;
				Request.AllowWriteStreamBuffering = false;
				Request.ContentType = "multipart/form-data; boundary=" + boundary;

				// write out the file contents
				var data = new RequestData{
					Footer = footer,
					Parts = parts,
					Request = Request
				};

				await WriteRequest(data);

				// clear out the parts to release the file stream
				parts.Clear();

				return (TResult)await ReadResponse(data.Request);
			}, CancellationToken, TaskCreationOptions.None, TaskScheduler.Default);
	    }

	    /// <summary>
	    /// Runs before sending and inside each Transfer loop, so a cancel takes effect at the next
	    /// block read.
	    /// </summary>
	    private void CancelIfCancellationRequested()
	    {
		    if (CancellationToken.IsCancellationRequested)
		    {
				// Abort the request - http://stackoverflow.com/questions/5719290/httpwebrequest-doesnt-throw-exception-after-abort
				Request.Abort();

				// throw operation cancelled expect for the task caller
				CancellationToken.ThrowIfCancellationRequested();
			}
		    
	    }

	    /// <summary>
	    /// Carries the request, parts and footer into WriteRequest.
	    /// </summary>
	    public class RequestData
		{
			public HttpWebRequest Request;
			public List<MimePart> Parts;
			public byte[] Footer;
		}

		private async Task WriteRequest(RequestData state)
		{
			var request = state.Request;
			var parts = state.Parts;
			var footer = state.Footer;

			// Written after every part's data; MimePart.GetTotalBytes counts these two bytes.
			var afterFile = Encoding.UTF8.GetBytes("\r\n");
			var bytesSent = 0L;
			Stream postStream = null;
			var dispose = true;

			try
			{
				postStream = await request.GetRequestStreamAsync();

				// Counts only file parts, so progress numbers files from 1 and string parts never
				// advance it.
				var index = 0;
				foreach (var part in parts)
				{
					bytesSent = await WritePart(afterFile, bytesSent, postStream, part, index);

					if (part is FileMimePart)
						++index;
				}

				// The closing boundary goes last, after all parts.
				postStream.Write(footer, 0, footer.Length);
			}
			catch (OperationCanceledException)
			{
				// On cancel the stream is left undisposed and the exception propagates, so the
				// task ends as cancelled.
				dispose = false;
				throw;
			}
			finally
			{
				// don't dispose if this was a Cancel
				if (dispose && postStream != null)
					postStream.Dispose();
			}
		}

		private async Task<object> ReadResponse(HttpWebRequest request)
		{
			HttpWebResponse response = null;
			var dispose = true;

			try
			{
				// The await completes once the server responds; ProcessResponse then reads the
				// whole body before the response is closed.
				response = (HttpWebResponse)await request.GetResponseAsync();
				return ProcessResponse(response);
			}
			catch (OperationCanceledException)
			{
				dispose = false;
				throw;
			}
			finally
			{
				// don't dispose if this was a Cancel
				if (dispose && response != null)
				{
					response.Close();
					response.Dispose();
				}
			}
		}

		private object ProcessResponse(HttpWebResponse response)
		{
			// HttpWebResponse reports -1 here when the server sends no length, and that value is
			// passed on in the progress events.
			var contentLength = response.ContentLength;
			var memoryStream = new MemoryStream();

			using (Stream stream = response.GetResponseStream())
			{
				Transfer(stream, memoryStream, bytesReceived =>
				{
				    var eventArgs = new DownProgressChangedEventArgs(contentLength, bytesReceived);

				    // Download progress is raised only when a context was captured at
				    // construction.
				    if (SyncContext != null)
				    {
						SyncContext.Post(OnRaiseDownProgressChanged, eventArgs);
					}
				});

				// reset our stream position so we can read the data back out
				memoryStream.Position = 0;
			}

			// The caller receives the in-memory copy positioned at 0 and undisposed, so it owns
			// that stream.
			if (typeof(TResult) == typeof(Stream))
				return memoryStream;

			using (var resultReader = new StreamReader(memoryStream))
			{
				var content = resultReader.ReadToEnd();

				if (typeof(TResult) == typeof(string))
					return content;

				// Any TResult other than Stream or string is deserialized from the body text with
				// Json.NET.
				return (TResult)JsonConvert.DeserializeObject(content, typeof(TResult));
			}
		}

	    private void OnRaiseUpProgressChanged(object e)
	    {
		    var args = (UpProgressChangedEventArgs)e;
		    // OnHandlerException is handed to InvokeAll to deal with a handler that throws.
		    RaiseUpProgressChanged.InvokeAll(this, args, OnHandlerException);
	    }

	    private void OnHandlerException(Exception ex)
	    {
		    // Rethrows on the captured context, so the exception surfaces there instead of inside
		    // the upload task.
		    SyncContext.Post(o => { throw new Exception("Event handler threw exception", ex); }, null);
	    }


		private void OnRaiseDownProgressChanged(object e)
		{
			var args = (DownProgressChangedEventArgs)e;
			RaiseDownProgressChanged.InvokeAll(this, args, OnHandlerException);
	    }

		/// <summary>
		/// Writes the part's header, its data and a CRLF, returning the running total of file bytes
		/// sent.
		/// </summary>
		private async Task<long> WritePart(byte[] afterFile, long bytesSent, Stream postStream, MimePart part, int index)
		{
			postStream.Write(part.Header, 0, part.Header.Length);

			using (var stream = await part.OpenDataAsync())
			{
				bytesSent = Post(postStream, stream, bytesSent, index, part is FileMimePart);
			}

			postStream.Write(afterFile, 0, afterFile.Length);

			return bytesSent;
		}

	    private long Post(Stream postStream, Stream stream, long totalBytesSent, int index, bool isFile)
		{
			// Length must be available on the stream returned by OpenDataAsync.
			var totalBytes = stream.Length;

			var bytesSent = Transfer(stream, postStream, bytes =>
			{
				if (isFile)
				{
					// The last flag is true when this file's cumulative count reaches its length;
					// e.g. a 40,000-byte file reports 16384, 32768, then 40000 as last.
					UpProgressChangedEventArgs args = Package.GetNewEventArgs(index + 1, totalBytesSent + bytes, (bytes == totalBytes));
					SyncContext.Post(OnRaiseUpProgressChanged, args);
				}
			});

			// Non-file parts are written but leave the running total unchanged, so it counts file
			// bytes only.
			return totalBytesSent + (isFile ? bytesSent : 0);
		}

		private long Transfer(Stream sourceStream, Stream targetStream, Action<long> loopAction)
		{
			// Blocks are at most 16 KB, so progress and cancellation checks occur at least once
			// per block.
			var buffer = new byte[16 * 1024];
			int bytesRead;
			int bytesSent = 0;

			while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
			{
				// if cancelled, get out of loop
				CancelIfCancellationRequested();
				
				targetStream.Write(buffer, 0, bytesRead);
				bytesSent += bytesRead;
				// Reports the cumulative count for this transfer, not the size of the block.
				loopAction?.Invoke(bytesSent);
			}

			return bytesSent;
		}
	}
}
