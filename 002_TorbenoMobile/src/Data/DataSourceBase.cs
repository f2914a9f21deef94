/*
 * Gives one project space a shared layer for fetching data and files. It builds MoConnect request
 * URIs from the space's credentials and device info, gets an authorized HTTP client, and decides
 * for each call whether to read a cached local file or ask the server. The GetAsync, PostAsync and
 * EnsureFile families pass through ReadLocal and ExecuteAsync, which can switch once between local
 * and remote. Results are then unwrapped by RetrieveAsync and DeserializeAsync. HttpFactoryAsync
 * reads the office credentials kept in AppState and writes back tokens after a refresh or browser
 * sign-in. Static helpers lay out file and image paths in buckets of 5000 ids and scale Android
 * bitmaps for previews.
 */
using System.Text;
using System.Xml.Serialization;
using Cirrious.CrossCore.Platform;
using IdentityModel.OidcClient.Results;
using PageFiles.Tree;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Networking;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Android.Graphics;
using Cirrious.CrossCore;
using Microsoft.IdentityModel.Tokens;
using Torbeno;
using Torbeno.Dto;
using Torbeno.Mobile.NorroTor;
using ServiceStack.Text;
using NLog;
using Bitmap = Android.Graphics.Bitmap;
using Path = System.IO.Path;

namespace Torbeno.Mobile.Data
{
	/// <summary>
	/// Bound to one Space and one RetrievalMode for its lifetime; both are readonly, so a different
	/// mode needs a new instance.
	/// </summary>
	public abstract class DataSourceBase
	{
		// Ein Projekt
		public Space Space { get { return space; } }
		/// <summary>
		/// Backing field for Space; every path, credential and host value in requests comes from
		/// it.
		/// </summary>
		protected readonly Space space;
		protected readonly AppState State;
		/// <summary>
		/// Mode drives three things: the ReadLocal decision, the single fallback in ExecuteAsync,
		/// and whether RetrieveAsync swallows network and file errors.
		/// </summary>
		public readonly RetrievalMode Mode;
		private readonly INetworking Network;
		protected readonly ITextSerializer Serializer;
		/// <summary>
		/// Builds the concrete client from already resolved token and 2FA parameters; callers
		/// should go through HttpFactoryAsync, which works out those parameters first.
		/// </summary>
		public readonly Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> HttpFactory2;

		/// <summary>
		/// Supplies platform, OS version and app version to every request URI and the device user
		/// name to access requests; public and mutable, so a change affects later requests.
		/// </summary>
		public UserSystemInfo DSB_UserSystemInfo;

		protected DataSourceBase(
			Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory,
			INetworking network,
			ITextSerializer serializer,
			Space space,
			RetrievalMode mode,
			UserSystemInfo usi,
			AppState state)
		{
			this.space = space;
			Mode = mode;
			Network = network;
			Serializer = serializer;
			HttpFactory2 = httpFactory;
			DSB_UserSystemInfo = usi;
			State = state;
		}

		/// <summary>
		/// Same as the overload below with external authentication allowed.
		/// </summary>
		public async Task<IHttpClient> HttpFactoryAsync()
		{
			return await HttpFactoryAsync(false);
		}

		/// <summary>
		/// Resolves the office credentials for this space, then picks token parameters. These are a
		/// still-valid token, a refreshed token, a token from interactive web sign-in, or None when
		/// external auth does not apply. The result is wrapped in a client from HttpFactory2. Each
		/// call returns a new client that the caller disposes.
		/// </summary>
		public async Task<IHttpClient> HttpFactoryAsync(bool doNotExternAuth)
		{
			var logger = LogManager.GetLogger("general");

			// Empty 2FA parameters are the default when the space has no office credentials.
			var fa = new AuthorizationParameters2FA(new TwoFactorParameterInfo(), "");

			var oc = GetOfficeCredentialForThisSpace();
			if (oc != null)
			{
				fa = new AuthorizationParameters2FA(oc.Authentication2FASettings, oc.SettingsKey);
			}

			AuthorizationParameters authParams;

			// The token path runs only when credentials exist, browser authentication is not
			// disabled in AppState, authentication settings are present, the credential is marked
			// ExternAuth and the caller did not pass doNotExternAuth; otherwise the client gets
			// AuthorizationParameters.None.
			if (oc != null && (!State.DisableBrowserAuthentication) && oc.AuthenticationSettings != null && oc.ExternAuth && !doNotExternAuth)
			{
				var checkParams = new AuthorizationParameters(oc.AccessToken, oc.RefreshToken);
				if (!checkParams.IsNone)
				{
					SecurityToken accessToken;
					try
					{
						var accessTokenHandler = new JwtSecurityTokenHandler();
						// ReadToken only parses the JWT to read its expiry; it does not validate
						// it. A token that cannot be parsed leaves accessToken null, which skips
						// the refresh and goes to interactive sign-in.
						accessToken = accessTokenHandler.ReadToken(checkParams.AccessToken);
					}
					catch (Exception ex)
					{
						accessToken = null;
						logger.Warn(ex, "");
					}

					var refreshToken = accessToken != null ? new DateTimeOffset(accessToken.ValidTo) : DateTimeOffset.MinValue;
					// A token is treated as stale when it expires within five minutes. For
					// example, ValidTo 10:03 with now 10:00 gives minValidTo 10:05, so a refresh
					// is attempted.
					var minValidTo = new DateTimeOffset(DateTime.Now.AddMinutes(5));

					if (accessToken == null || refreshToken < minValidTo)
					{
						if (accessToken != null)
						{
							try
							{
								// A refresh that errors, throws or returns an empty access token
								// leaves authParams null, which falls through to the interactive
								// sign-in below.
								var r = await Mvx.Resolve<IDialogService>().RefreshTokenAsync(oc.AuthenticationSettings, checkParams.RefreshToken);

								if (!r.IsError && !string.IsNullOrWhiteSpace(r.AccessToken))
								{
									authParams = new AuthorizationParameters(r.AccessToken, r.RefreshToken);
									
									// The new tokens are persisted so the next call can reuse them
									// without another refresh.
									await UpdateOfficeCredentials(r.AccessToken, r.RefreshToken, r.IdentityToken);
								}
								else
								{
									authParams = null;
								}
							}
							catch (Exception ex)
							{
								logger.Warn(ex, "");

								authParams = null;
							}
						}
						else
						{
							authParams = null;
						}
					}
					else
					{
						authParams = checkParams;
					}
				}
				else
				{
					authParams = null;
				}

				if (authParams == null)
				{
					// Credentials are resolved again before the browser sign-in; if none exist
					// now, the call fails with ArgumentNullException instead of opening a dialog.
					var oc2 = GetOfficeCredentialForThisSpace();

					if (oc2 == null)
					{
						throw new ArgumentNullException("officeCredentials");
					}

					var r = await Mvx.Resolve<IDialogService>().WebAuthenticateAsync(oc2.AuthenticationSettings);

					if (!r.IsError && !string.IsNullOrWhiteSpace(r.AccessToken))
					{
						authParams = new AuthorizationParameters(r.AccessToken, r.RefreshToken);

						await UpdateOfficeCredentials(r.AccessToken, r.RefreshToken, r.IdentityToken);
					}
					else
					{
						// Uses the error text from the sign-in result when it has one, otherwise a
						// fixed user-facing message; no client is built in either case.
						throw new Exception(r.IsError ? r.Error : "Es konnte keine Authentifizierung durchgeführt werden. Bitte überprüfen Sie die Netzwerk-Verbindung und Ihre Büro-Zugangsdaten.");
					}
				}
			}
			else
			{
				authParams = AuthorizationParameters.None;
			}

			return HttpFactory2(authParams, fa);
		}

		/// <summary>
		/// Handles three cases. A space tied to stored office settings uses AppState's current
		/// credentials when the Id matches, otherwise the stored set with that Id. A space whose
		/// own settings are direct office credentials uses those settings. Any other space gets
		/// null.
		/// </summary>
		public ServerSettings GetOfficeCredentialForThisSpace()
		{
			ServerSettings space_oc = State.GetOfficeCredentials();

			if (space.HasOfficeCredentials)
			{
				if (space_oc == null || space_oc.Id != space.OfficeSettingsId.Value)
				{
					space_oc = State.GetCredentials(space.OfficeSettingsId.Value);
				}
			}
			else if (space.Settings.AreDirectOfficeCredentials)
			{
				// The space's own settings object is cast and returned, and its 2FA settings are
				// reloaded on every call, so callers receive and change that same instance.
				space_oc = (ServerSettings)space.Settings;
				space_oc.Authentication2FASettings = AppState.GetAuthentication2FASettings(space_oc);
			}
			else
			{
				space_oc = null;
			}

			return space_oc;
		}

		/// <summary>
		/// Writes new tokens into the credentials resolved for this space and saves them through
		/// AppState; does nothing when the space has none.
		/// </summary>
		private async Task UpdateOfficeCredentials(string AccessToken, string RefreshToken, string IdentityToken)
		{
			var credentials = GetOfficeCredentialForThisSpace();

			if (credentials != null)
			{
				credentials.AccessToken = AccessToken;
				credentials.RefreshToken = RefreshToken;
				credentials.IdentityToken = IdentityToken;
				await State.SaveOfficeCredentials(credentials);
			}
		}

		/// <summary>
		/// Collects only the input the mode needs: file existence for PreferLocal, connectivity for
		/// PreferRemote. The other value stays null.
		/// </summary>
		protected async Task<bool> ReadLocal(string localPath)
		{
			bool? fileExists = null;
			bool? connected = null;
			if (Mode == RetrievalMode.PreferLocal)
			{
				bool result = await Space.ExistsAsync(localPath);
				fileExists = result;
			}
			else if (Mode == RetrievalMode.PreferRemote)
			{
				connected = Network.Connected();
			}
			return ReadLocal(Mode, fileExists, connected);
		}

		/// <summary>
		/// Maps mode plus inputs to a read-local decision. Local always reads locally, Remote never
		/// does, PreferLocal reads locally when the file exists, and PreferRemote reads locally
		/// when offline. For example, PreferRemote with connected=false returns true. The input
		/// matching the mode must be non-null, or .Value throws.
		/// </summary>
		public static bool ReadLocal(RetrievalMode mode, bool? fileExists, bool? connected)
		{
			switch (mode)
			{
				case RetrievalMode.Local:
					return true;
				case RetrievalMode.Remote:
					return false;
				case RetrievalMode.PreferLocal:
					return fileExists.Value;
				case RetrievalMode.PreferRemote:
					return !connected.Value;
				default:
					throw new ArgumentOutOfRangeException(nameof(mode));
			}
		}

		/// <summary>
		/// Opens a new client per call and disposes it once the string has been read.
		/// </summary>
		protected async Task<string> GetRemoteStringAsync(string mode, int apiVersion = -1, string syncSessionKey = null, Action<TaskObservables> observe = null, CancellationToken cancellationToken = default, params UrlParameter[] arguments)
		{
			var uri = GetRequestUri(mode, apiVersion, syncSessionKey, arguments);

			using (var http = await HttpFactoryAsync())
			{
				return await http.GetStringAsync(uri, observe, cancellationToken);
			}
		}

		/// <summary>
		/// workAsync must finish with the stream before this returns, because the client is
		/// disposed right after.
		/// </summary>
		protected async Task ProcessResponseStreamAsync(string mode, int apiVersion, string syncSessionKey, Func<Stream, Task> workAsync, Action<TaskObservables> observe,  params UrlParameter[] parameters)
		{
			var uri = GetRequestUri(mode, apiVersion, syncSessionKey, parameters);
			using (var http = await HttpFactoryAsync())
			{
				await http.ProcessResponseStreamAsync(uri, observe, workAsync);
			}
		}

		/// <summary>
		/// Uses no API version and no sync session key in the URI.
		/// </summary>
		public async Task<byte[]> GetRemoteFileAsync(string mode, Action<TaskObservables> observe, params UrlParameter[] parameters)
		{
			var uri = GetRequestUri(mode, parameters);

			using (var http = await HttpFactoryAsync())
			{
				return await http.GetBytesAsync(uri, observe);
			}
		}

		/// <summary>
		/// A client passed in is used but not disposed, so it stays owned by the caller; with null,
		/// a temporary client is created and disposed here.
		/// </summary>
		public async Task<byte[]> GetRemoteFileAsync2(IHttpClient http, string mode, Action<TaskObservables> observe, params UrlParameter[] parameters)
		{
			var uri = GetRequestUri(mode, parameters);
			if (http != null)
			{
				return await http.GetBytesAsync(uri, observe);
			}
			else
			{
				using (var http2 = await HttpFactoryAsync())
				{
					return await http2.GetBytesAsync(uri, observe);
				}
			}
		}

		/// <summary>
		/// Fetches an absolute URL as given, without the MoConnect query string.
		/// </summary>
		public async Task<byte[]> GetRemoteFileAsync3(Uri url, Action<TaskObservables> observe = null)
		{
			using (var http = await HttpFactoryAsync())
			{
				return await http.GetBytesAsync2(url);
			}
		}

		/// <summary>
		/// Saves the response to the absolute path and returns its bytes; client ownership follows
		/// the same rule as GetRemoteFileAsync2.
		/// </summary>
		public async Task<byte[]> WriteRemoteFileAsync(IHttpClient http, string path, string mode, Action<TaskObservables> observe, params UrlParameter[] parameters)
		{
			var uri = GetRequestUri(mode, parameters);

			if (http == null)
			{
				using (var http2 = await HttpFactoryAsync())
				{
					return await http2.WriteFileAsync(path, uri, observe);
				}
			}
			else
			{
				return await http.WriteFileAsync(path, uri, observe);
			}
		}

		protected Uri GetRequestUri(string mode, params UrlParameter[] parameters)
		{
			return GetRequestUri(mode, -1, null, parameters);
		}

		/// <summary>
		/// Every request carries the space's user, password, project, office flag, mode and device
		/// info as query parameters, followed by the caller's parameters. Union drops entries its
		/// equality test treats as duplicates. The result is HostBaseUrl +
		/// "/Quicklink/MoConnect.aspx?" + the joined pairs.
		/// </summary>
		protected Uri GetRequestUri(string mode, int apiVersion, string syncSessionKey, params UrlParameter[] parameters)
		{
			// A random value from 0 to 999999 makes successive URLs differ, so a cached response
			// is not reused for a repeated call.
			var cacheBreak = new Random().Next(1000000);

			var commonParams = new Dictionary<string, string>
			{
				{ "user", Space.UserName },
				{ "pass", Space.Password },
				{ "proj", Space.ProjectName },
				{ "isOffice", Space.HasOfficeCredentials.ToString() },
				{ "mode", mode },
				{ "nr", "8231" },
				{ "rbv", "2" },
				{ "platform", DSB_UserSystemInfo.Platform },
				{ "osv", DSB_UserSystemInfo.OSVersion },
				{ "appversion", DSB_UserSystemInfo.AppVersionNr },
				{ "cacheBreak", cacheBreak.ToString() }
			};

			// The access key is sent only when there is no password and the space does not use
			// external authentication.
			if (string.IsNullOrWhiteSpace(Space.Password) && !Space.ExternAuth)
			{
				commonParams.Add("acckey", Space.AccessKey);
			}
			// Values of zero or below, such as the -1 default, leave out the version parameter.
			if (apiVersion > 0)
			{
				commonParams.Add("v", apiVersion.ToString());
			}
			if (syncSessionKey != null)
			{
				commonParams.Add("syncSessionKey", syncSessionKey);
			}

			var final = commonParams.Select((item) => new UrlParameter(item.Key, item.Value)).Union(parameters);
			var queryString = string.Join("&", final.Select((p) => p.ToUrlRepresentation()));
			return new Uri(Space.HostBaseUrl + "/Quicklink/MoConnect.aspx?" + queryString);
		}

		/// <summary>
		/// Returns the request along with its URL so the caller can open the URL and keep the
		/// request for the later steps.
		/// </summary>
		protected (Uri, AuthenticationRequest) GetAccessRequestUri(string torbenoURL)
		{
			var authReq = new AuthenticationRequest(new Uri(torbenoURL), DSB_UserSystemInfo.DeviceUserName);
			var openUri = new Uri(authReq.Url);

			return (openUri, authReq);
		}

		/// <summary>
		/// A null localPath means the result is not cached and is only allowed in Remote mode.
		/// Otherwise ReadLocal picks the source and RetrieveAsync loads and deserializes it.
		/// </summary>
		protected async Task<T> FetchAsync<T>(int apiVersion, string localPath, Func<Task<Stream>> local, Func<Task<Stream>> remote, bool throwOnEmptyRemoteResponse)
		{
			if (localPath == null && Mode != RetrievalMode.Remote)
			{
				throw new InvalidOperationException("Cannot retrieve transient data in offline mode");
			}

			var readLocal = await ReadLocal(localPath).ConfigureAwait(false);
			return await RetrieveAsync<T>(apiVersion, readLocal, localPath, local, remote, throwOnEmptyRemoteResponse);
		}

		/// <summary>
		/// In any mode except Remote, a missing file, a WebException or an AggregateException
		/// becomes a null stream, and DeserializeAsync turns that into default(T). In Remote mode
		/// they propagate. The empty-response check applies only to a remote read in Remote mode
		/// with throwOnEmptyRemoteResponse set.
		/// </summary>
		protected virtual async Task<T> RetrieveAsync<T>(int apiVersion, bool readLocal, string localPath, Func<Task<Stream>> local, Func<Task<Stream>> remote, bool throwOnEmptyRemoteResponse)
		{
			Stream textStream;
			try
			{
				textStream = await ExecuteAsync(readLocal, localPath, local, remote);
			}
			catch (FileNotFoundException) when (Mode != RetrievalMode.Remote)
			{
				textStream = null;
			}
			catch (WebException) when (Mode != RetrievalMode.Remote)
			{
				textStream = null;
			}
			catch (AggregateException ex) when (Mode != RetrievalMode.Remote)
			{
				// May still throw SyncActionFailedException for an HTTP 400; every other aggregate
				// failure is swallowed here.
				HandleAggregateException(ex);
				textStream = null;
			}

			if (!readLocal && Mode == RetrievalMode.Remote && throwOnEmptyRemoteResponse && ((textStream == null) || (textStream.Length == 0)))
			{
				throw new InvalidOperationException("The remote call for [ " + localPath + " ] returned an empty response.");
			}

			// A positive apiVersion means the payload is not wrapped in a status/data/msg
			// envelope.
			return await DeserializeAsync<T>(textStream, apiVersion > 0);
		}

		/// <summary>
		/// Inspects the wrapper only when it holds exactly one inner WebException; anything else is
		/// ignored.
		/// </summary>
		private static void HandleAggregateException(AggregateException ex)
		{
			if (ex.InnerExceptions.Count == 1)
			{
				// There's a generic exception wrapper on Android.  Dug through
				// to the actual source of the error and handled that instead.
				var webEx = ex.InnerExceptions.Single() as WebException;
				if (webEx != null)
				{
					HandleAmbiguousWebException(webEx);
				}
			}
		}

		private static void HandleAmbiguousWebException(WebException ex)
		{
			// Prefers a WebException nested inside the outer one, since that one carries the
			// server response.
			HandleWebException(ex.InnerException as WebException ?? ex);
		}

		/// <summary>
		/// Only an HTTP 400 response throws; any other status returns and the caller carries on
		/// with a null result.
		/// </summary>
		private static void HandleWebException(WebException ex)
		{
			var resp = ex.Response as HttpWebResponse;
			if (resp != null && resp.StatusCode == HttpStatusCode.BadRequest)
			{
				throw new SyncActionFailedException("Unsupported sync call, server likely out-of-date", ex);
			}
		}

		/// <summary>
		/// Makes at most two attempts. In PreferLocal a FileNotFoundException from the local reader
		/// switches to remote once. In PreferRemote any remote exception switches to local once. A
		/// failure on the second attempt, or in any other mode, is rethrown, and local errors other
		/// than FileNotFoundException always propagate.
		/// </summary>
		protected virtual async Task<T> ExecuteAsync<T>(bool readLocal, string localPath, Func<Task<T>> local, Func<Task<T>> remote)
		{
			var ret = default(T);
			for (int i = 0; i < 2; i++)
			{
				if (readLocal)
				{
					try
					{
						ret = await local().ConfigureAwait(false);
					}
					catch (FileNotFoundException)
					{
						if (Mode == RetrievalMode.PreferLocal)
						{
							readLocal = false;
							continue;
						}
						else
						{
							throw;
						}
					}
					break;
				}
				else
				{
					try
					{
						ret = await remote().ConfigureAwait(false);
					}
					catch (Exception)
					{
						if (Mode == RetrievalMode.PreferRemote)
						{
							readLocal = true;
							continue;
						}
						else
						{
							throw;
						}
					}
					break;
				}
			}
			return ret;
		}

		public Task<T> PostAsync<T>(string mode, string localPath, IEnumerable<string> relativePaths, Action<TaskObservables> observe, params UrlParameter[] form)
		{
			return PostAsync<T>(mode, -1, null, localPath, relativePaths, observe, form);
		}

		/// <summary>
		/// Sends the form without query-string parameters and without throwing on an empty
		/// response.
		/// </summary>
		public Task<T> PostAsync<T>(string mode, int apiVersion, string syncSessionKey, string localPath, IEnumerable<string> relativePaths = null, Action<TaskObservables> observe = null, params UrlParameter[] form)
		{
			return PostAsync<T>(mode, apiVersion, syncSessionKey, localPath, relativePaths, observe, false, form);
		}

		public Task<T> PostAsync<T>(string mode, int apiVersion, string syncSessionKey, string localPath, IEnumerable<string> relativePaths, Action<TaskObservables> observe, bool throwOnEmptyRemoteResponse, params UrlParameter[] form)
		{
			return PostAsync<T>(mode, apiVersion, syncSessionKey, localPath, relativePaths, observe, throwOnEmptyRemoteResponse, new UrlParameter[0], form);
		}

		// getParameters go into the query string of the POST, form into its body.
		public Task<T> PostAsync<T>(string mode, string localPath, UrlParameter[] getParameters)
		{
			// Sends getParameters in the URI with an empty form and no files.
			return PostAsync<T>(mode, -1, null, localPath, null, null, false, getParameters, new UrlParameter[0]);
		}

		/// <summary>
		/// The full POST path. Files named by relativePaths are read from the space and uploaded
		/// with the form, the response text is cached at localPath when one is given, and the
		/// result is deserialized. FetchAsync receives -1, so the response is always treated as
		/// possibly wrapped, whatever apiVersion goes into the URI.
		/// </summary>
		public Task<T> PostAsync<T>(string mode, int apiVersion, string syncSessionKey, string localPath, IEnumerable<string> relativePaths, Action<TaskObservables> observe, bool throwOnEmptyRemoteResponse, UrlParameter[] getParameters, params UrlParameter[] form)
		{
			return FetchAsync<T>(-1, localPath,
				() => Space.GetStreamAsync(localPath),
				async () =>
				{
					var uri = GetRequestUri(mode, apiVersion, syncSessionKey, getParameters);
					string result;
					using (var http = await HttpFactoryAsync())
					{
						// Upload file names are the bare file name when apiVersion is 1 or more,
						// otherwise the name TreeRecord.GetStandardFileName gives for the space
						// and path.
						result = await http.PostAsync(uri, relativePaths?.Select((string rp) => new Uri(rp, UriKind.Relative)) ?? new Uri[] { }, (Uri u) => Space.GetStreamAsync(u.OriginalString), (Uri u) => apiVersion >= 1 ? Task.FromResult(Path.GetFileName(u.OriginalString)) : TreeRecord.GetStandardFileName(Space, u), observe, form).ConfigureAwait(false);
					}
					if (localPath != null)
					{
						await Space.WriteTextAsync(localPath, result).ConfigureAwait(false);
					}
					// The response string is encoded as UTF-8 again so that both sources reach the
					// deserializer as a stream.
					return new MemoryStream(Encoding.UTF8.GetBytes(result));
				},
				throwOnEmptyRemoteResponse
			);
		}

		/// <summary>
		/// Posts raw JSON to an absolute URI and does not cache the result. A UTF-8 byte order mark
		/// is trimmed from both ends of the response before deserializing.
		/// </summary>
		public Task<T> PostJsonAsync<T>(Uri uri, Action<TaskObservables> observe, bool throwOnEmptyRemoteResponse, string json)
		{
			return FetchAsync<T>(-1, "",
				() => Space.GetStreamAsync(""),
				async () =>
				{
					string result;
					using (var http = await HttpFactoryAsync())
					{
						result = await http.PostJsonAsync(uri, observe, json).ConfigureAwait(false);
					}
					result = result.Trim('\uFEFF');
					return new MemoryStream(Encoding.UTF8.GetBytes(result));
				},
				throwOnEmptyRemoteResponse
			);
		}

		/// <summary>
		/// Uploads files from the given file access by absolute path, naming each by its file name.
		/// This variant has no local source, so any mode that chooses local reading ends in
		/// NotSupportedException.
		/// </summary>
		public Task<T> PostAsyncAbsolut<T>(string mode, int apiVersion, string syncSessionKey, string localPath, IEnumerable<string> absolutePaths, IFileAccess fs, Action<TaskObservables> observe = null, bool throwOnEmptyRemoteResponse = false, params UrlParameter[] form)
		{
			return FetchAsync<T>(-1, localPath,
				() => throw new NotSupportedException(),
				async () =>
				{
					var uri = GetRequestUri(mode, apiVersion, syncSessionKey);
					string result;
					using (var http = await HttpFactoryAsync())
					{
						result = await http.PostAsync(uri, absolutePaths?.Select((string rp) => new Uri(rp, UriKind.Absolute)) ?? new Uri[] { }, (Uri u) => fs.GetFileStreamAsync(u.OriginalString), (Uri u) => Task.FromResult(Path.GetFileName(u.OriginalString)), observe, form).ConfigureAwait(false);
					}
					if (localPath != null)
					{
						await Space.WriteTextAsync(localPath, result).ConfigureAwait(false);
					}
					return new MemoryStream(Encoding.UTF8.GetBytes(result));
				},
				throwOnEmptyRemoteResponse
			);
		}

		public Task<T> GetAsync<T>(string mode, string localPath, Action<TaskObservables> observe, params UrlParameter[] parameters)
		{
			return GetAsync<T>(mode, -1, null, localPath, observe, CancellationToken.None, parameters);
		}

		/// <summary>
		/// Named-argument form of the overload below; the default localPath of null requires Remote
		/// mode.
		/// </summary>
		public Task<T> GetAsync<T>(string mode, string localPath = null, Action<TaskObservables> observe = null, int apiVersion = -1, string syncSessionKey = null, CancellationToken cancellationToken = default, params UrlParameter[] arguments)
		{
			return GetAsync<T>(mode, apiVersion, syncSessionKey, localPath, observe, cancellationToken, arguments);
		}

		/// <summary>
		/// Tree3Info responses are streamed straight into the file at localPath and then read back
		/// from the space, so that type needs a non-null localPath. Every other type is read as one
		/// string, cached when localPath is set and returned as a UTF-8 stream.
		/// </summary>
		public Task<T> GetAsync<T>(string mode, int apiVersion, string syncSessionKey, string localPath, Action<TaskObservables> observe, CancellationToken cancellationToken, params UrlParameter[] parameters)
		{
			return FetchAsync<T>(apiVersion, localPath,
				() => Space.GetStreamAsync(localPath),
				async () =>
				{
					if (typeof(T) == typeof(Tree3Info))
					{
						await ProcessResponseStreamAsync(mode, apiVersion, syncSessionKey, async (readStream) => {
							await Space.WriteStreamedAsync(localPath, (fileStream) => readStream.CopyTo(fileStream)).ConfigureAwait(false);
						}, observe, parameters).ConfigureAwait(false);
					}
					else
					{
						var result = await GetRemoteStringAsync(mode, apiVersion, syncSessionKey, observe, cancellationToken, parameters).ConfigureAwait(false);
						// Cancellation is checked after the download and again after the cache
						// write, so a cancelled call may still have written the cache file.
						cancellationToken.ThrowIfCancellationRequested();
						if (localPath != null)
						{
							await Space.WriteTextAsync(localPath, result).ConfigureAwait(false);
						}
						cancellationToken.ThrowIfCancellationRequested();
						return new MemoryStream(Encoding.UTF8.GetBytes(result));
					}
					// Reached only in the Tree3Info branch, after the streamed file has been
					// written.
					return await Space.GetStreamAsync(localPath);
				},
				false
			);
		}

		/// <summary>
		/// Null or empty input gives default(T). Unless noWrap is set or T is RootNode or
		/// Tree3Info, it first tries a WrappedResponse&lt;T&gt; envelope. Without a usable envelope
		/// it parses the payload as T directly, after probing for an error object. The stream is
		/// always disposed here, so callers hand over ownership.
		/// </summary>
		protected async Task<T> DeserializeAsync<T>(Stream textStream, bool noWrap)
		{
			try
			{
				if (textStream == null || textStream.Length <= 0L)
				{
					return default(T);
				}
				WrappedResponse<T> wrappedResponse = null;
				if (!noWrap && typeof(T) != typeof(RootNode) && typeof(T) != typeof(Tree3Info))
				{
					try
					{
						wrappedResponse = Serializer.DeserializeObject<WrappedResponse<T>>(textStream);
					}
					catch (Exception)
					{
					}
					// A non-"ok" status that carries data or a message throws, except for
					// RoomInfo, which gets an empty picker result instead. For example, status
					// "error" with msg "x" throws "x / (status: error)".
					if (wrappedResponse != null && wrappedResponse.status != "ok" && (wrappedResponse.data != null || wrappedResponse.msg != null))
					{
						if (typeof(T) == typeof(RoomInfo))
						{
							return (T)(object)new RoomInfo
							{
								PickerItems = new RoomPic[0],
								Rooms = new RoomItem[0],
								SelectType = "picker"
							};
						}
						throw new SyncActionFailedException(wrappedResponse.msg + " / (status: " + wrappedResponse.status + ")");
					}
				}
				// An envelope with neither data nor message counts as no envelope, so the payload
				// is parsed as T directly.
				if (wrappedResponse == null || (wrappedResponse.data == null && wrappedResponse.msg == null))
				{
					if (typeof(T) == typeof(Tree3Info))
					{
						// For Tree3Info a direct parse is tried first. If it yields nothing, an
						// envelope parse follows, which can surface a server error or return the
						// wrapped data. As a last resort the exception from the first parse is
						// rethrown.
						Tree3Info t3iData = null;
						Exception stashedException = null;
						try
						{
							t3iData = await Serializer.DeserializeObjectAsync<Tree3Info>(textStream);
						}
						catch (Exception ex2)
						{
							stashedException = ex2;
						}
						if (t3iData != null)
						{
							return (T)(object)t3iData;
						}
						if (t3iData == null || t3iData.Fields == null)
						{
							try
							{
								wrappedResponse = Serializer.DeserializeObject<WrappedResponse<T>>(textStream);
							}
							catch (Exception)
							{
							}
							if (wrappedResponse != null && wrappedResponse.status != "ok" && (wrappedResponse.data != null || wrappedResponse.msg != null))
							{
								throw new SyncActionFailedException(wrappedResponse.msg + " / (status: " + wrappedResponse.status + ")");
							}
							if (wrappedResponse != null && wrappedResponse.data != null)
							{
								return wrappedResponse.data;
							}
							if (stashedException != null)
							{
								throw stashedException;
							}
						}
					}
					else
					{
						var errMessage = "";
						try
						{
							var error = await Serializer.DeserializeObjectAsync<MoConnectErrorWrapper>(textStream);

							// A payload whose Status is "error", in any letter case, becomes a
							// SyncActionFailedException. Failures of this probe itself are
							// ignored, and the throw happens outside the try so it is not
							// swallowed.
							if (error.Status != null && error.Status.Equals("error", StringComparison.CurrentCultureIgnoreCase))
							{
								errMessage = "Ein Fehler aufgetreten: " + error.Message;
							}
						}
						catch (Exception)
						{
						}

						if (!string.IsNullOrWhiteSpace(errMessage))
						{
							throw new SyncActionFailedException(errMessage);
						}

						return await Serializer.DeserializeObjectAsync<T>(textStream);
					}
				}
				else
				{
					// An "ok" envelope returns its data, which is null if it carried only a
					// message.
					return wrappedResponse.data;
				}
				// Reached only for Tree3Info when every parse came back empty and none threw.
				return default(T);
			}
			finally
			{
				if (textStream != null)
				{
					textStream.Dispose();
				}
			}
		}

		/// <summary>
		/// Makes sure localPath exists. On the local branch the space checks the file; if that
		/// throws FileNotFoundException in PreferLocal, the file is downloaded. Downloads go to a
		/// temporary path and are moved into place only when the response is not empty, so a
		/// partial or empty download never replaces localPath. An empty response returns false.
		/// </summary>
		public async Task<bool> EnsureFileAsync(string mode, string localPath, Action<TaskObservables> observe, params UrlParameter[] parameters)
		{
			var readLocal = await ReadLocal(localPath).ConfigureAwait(false);
			return await ExecuteAsync(readLocal, localPath, async () =>
			{
				await Space.EnsureFileAsync(localPath);
				return true;
			}, async () =>
			{
				var localTempPath = RelativeFileSystemBase.GetTemporaryPath(localPath);

				string fpt = await Space.GetAbsoluteFilePathAsync(localTempPath);

				string fp = await Space.GetAbsoluteFilePathAsync(localPath);

				var res = await WriteRemoteFileAsync(null, fpt, mode, observe, parameters);
				if (res.Length != 0)
				{
					await Space.MoveFile2Async(localTempPath, localPath);
					return true;
				}
				else
				{
					return false;
				}
			});
		}

		/// <summary>
		/// Same as EnsureFileAsync, but downloads through the caller's client when one is given;
		/// ownership follows WriteRemoteFileAsync.
		/// </summary>
		public async Task<bool> EnsureFileAsync2(IHttpClient http, string mode, string localPath, Action<TaskObservables> observe, params UrlParameter[] parameters)
		{
			var readLocal = await ReadLocal(localPath).ConfigureAwait(false);
			return await ExecuteAsync(readLocal, localPath, async () =>
			{
				await Space.EnsureFileAsync(localPath);
				return true;
			}, async () =>
			{
				var localTempPath = RelativeFileSystemBase.GetTemporaryPath(localPath);

				string fpt = await Space.GetAbsoluteFilePathAsync(localTempPath);

				string fp = await Space.GetAbsoluteFilePathAsync(localPath);

				var res = await WriteRemoteFileAsync(http, fpt, mode, observe, parameters);
				if (res.Length != 0)
				{
					await Space.MoveFile2Async(localTempPath, localPath);
					return true;
				}
				else
				{
					return false;
				}
			});
		}

		/// <summary>
		/// Before conversion, id 12345 with ".pdf" gives "filesDownload\0002\12345.pdf".
		/// </summary>
		public static string GetFileDownloadSubpath(int id, string extension)
		{
			return FileSystemAndroid.ConvertRelativePathForUNIX("filesDownload" + GetImageSubFolderById(id) + "\\" + id.ToString() + extension);
		}

		/// <summary>
		/// Same bucket layout as the download path, under "files".
		/// </summary>
		public static string GetFileSubpath(int id, string extension)
		{
			return FileSystemAndroid.ConvertRelativePathForUNIX("files" + GetImageSubFolderById(id) + "\\" + id.ToString() + extension);
		}

		/// <summary>
		/// Gives images\{local|remote}\{Size formatted with "G"}\{bucket}\{Id}{Extension}, with
		/// backslashes before conversion.
		/// </summary>
		public static string GetImageSubpath(ImageInfo ii)
		{
			return FileSystemAndroid.ConvertRelativePathForUNIX(
				GetImageBaseBath(ii) +
				"\\" + ii.Size.ToString("G") + GetImageSubFolderById(ii.Id) + "\\" + ii.Id + ii.Extension);
		}

		/// <summary>
		/// Local-only and server images are kept in separate trees.
		/// </summary>
		static string GetImageBaseBath(ImageInfo ii)
		{
			return FileSystemAndroid.ConvertRelativePathForUNIX("images\\" + (ii.IsLocalOnly ? "local" : "remote"));
		}

		/// <summary>
		/// Id 12345, size 215 and ".jpg" give "images\remote\previews\0002\12345_size215.jpg"
		/// before conversion.
		/// </summary>
		public static string GetPreviewImageSubpath(ImageInfo ii, string extension, int size)
		{
			return FileSystemAndroid.ConvertRelativePathForUNIX(GetImageBaseBath(ii) + "\\previews" + GetImageSubFolderById(ii.Id) + "\\" + ii.Id + "_size" + size + extension);
		}

		/// <summary>
		/// Groups ids into folders of 5000. Id 4999 gives "\0000", 12345 gives "\0002", and
		/// 50000000 gives "\10000", since PadLeft only pads and never truncates.
		/// </summary>
		public static string GetImageSubFolderById(int id)
		{
			return "\\" + Math.Floor((double)id / 5000).ToString().PadLeft(4, '0');
		}

		/// <summary>
		/// Flat layout without the id bucket folder; the _OLD image helpers below follow the same
		/// pattern.
		/// </summary>
		public static string GetFileSubpath_OLD(int id, string extension)
		{
			return FileSystemAndroid.ConvertRelativePathForUNIX("files\\" + id + extension);
		}

		public static string GetImageSubpath_OLD(ImageInfo ii)
		{
			return FileSystemAndroid.ConvertRelativePathForUNIX(
				GetImageBaseBath(ii) +
				"\\" + ii.Size.ToString("G") + "\\" + ii.Id + ii.Extension);
		}

		public static string GetPreviewImageSubpath_OLD(ImageInfo ii, string extension, int size)
		{
			return FileSystemAndroid.ConvertRelativePathForUNIX(GetImageBaseBath(ii) + "\\previews\\" + ii.Id + "_size" + size + extension);
		}

		public Uri GetFileUri(string relativePath)
		{
			return Space.GetLocalUri(relativePath);
		}

		/// <summary>
		/// Copies a local image under a new unique id as a local-only image with the same extension
		/// and size. Lengths above int.MaxValue are clamped, and the bytes are taken with one Read
		/// call.
		/// </summary>
		public async Task<ImageInfo> CloneLocalImageAsync(ImageInfo source)
		{
			var id = await Space.GetUniqueInteger();
			var ii = new ImageInfo(true, id, source.Extension, source.Size);
			var s = await Space.GetStreamAsync(source.GetRelativePath());

			byte[] data;
			int length = s.Length > int.MaxValue ? int.MaxValue : Convert.ToInt32(s.Length);
			data = new byte[length];
			s.Read(data, 0, length);

			var path = GetImageSubpath(ii);
			await Space.WriteBytesDirectAsync(path, data);

			return ii;
		}

		/// <summary>
		/// Stores the stream's bytes as they are under a new local-only id, at the ImageSize.None
		/// path.
		/// </summary>
		public async Task<ImageInfo> WriteLocalImageAsync(Stream source, string extension, int size, int quality)
		{
			var id = await Space.GetUniqueInteger();
			var ii = new ImageInfo(true, id, extension, ImageSize.None);

			byte[] data;
			int length = source.Length > int.MaxValue ? int.MaxValue : Convert.ToInt32(source.Length);
			data = new byte[length];
			source.Read(data, 0, length);

			await Space.WriteBytesDirectAsync(GetImageSubpath(ii), data);
			return ii;
		}

		private byte[] GetResizedBytes(Stream stream, int targetSize, int quality)
		{
			// The stream is rewound because it is decoded twice, so it must be seekable.
			stream.Position = 0;
			return ResizeBitmapToByte(stream, targetSize, quality);
		}

		/// <summary>
		/// First decodes only the bounds, then picks a target width: targetSize for a landscape
		/// image, or targetSize scaled by the aspect ratio for a portrait one. For example,
		/// 4000x3000 with target 1000 gives width 1000, while 3000x4000 gives 750. Setting
		/// InDensity to the source width and InTargetDensity to that width makes the decoder scale
		/// proportionally; the result is JPEG-encoded.
		/// </summary>
		private byte[] ResizeBitmapToByte(Stream stream, int targetSize, int quality)
		{
			var options = new BitmapFactory.Options { InJustDecodeBounds = true };
			using (var bitmap = BitmapFactory.DecodeStream(stream, null, options))
			{
				// A bounds-only decode returns no bitmap, hence the null-conditional call.
				bitmap?.Recycle();
			}

			var width = options.OutWidth;
			if (options.OutHeight > targetSize || options.OutWidth > targetSize)
			{
				if (options.OutHeight > options.OutWidth)
				{
					var ratio = (double)options.OutWidth / options.OutHeight;
					width = Convert.ToInt32(targetSize * ratio);
				}
				else
				{
					width = targetSize;
				}
			}

			options.InScaled = true;
			options.InDensity = options.OutWidth;
			options.InTargetDensity = width;

			options.InJustDecodeBounds = false;

			stream.Position = 0;
			using (var resizedBitmap = BitmapFactory.DecodeStream(stream, null, options))
			{
				return ToByteArray(resizedBitmap, quality);
			}
		}

		/// <summary>
		/// Scales the decoded bitmap so its width becomes reqWidth, enlarging it too if it is
		/// smaller, with height following the aspect ratio. The stream must be seekable, since it
		/// is rewound before the second decode.
		/// </summary>
		public static Bitmap DecodeSampledBitmapFromStream(Stream stream, int reqWidth, int reqHeight)
		{
			// First decode with inJustDecodeBounds = true to check dimensions
			var options = new BitmapFactory.Options { InJustDecodeBounds = true };
			using (var bitmap = BitmapFactory.DecodeStream(stream, null, options)) { }

			options.InScaled = true;
			options.InDensity = options.OutWidth;
			options.InTargetDensity = reqWidth;

			options.InJustDecodeBounds = false;

			stream.Position = 0;

			return BitmapFactory.DecodeStream(stream, null, options);
		}

		/// <summary>
		/// For example, a 4000x3000 source with a 500x500 request gives halves of 2000x1500. The
		/// loop doubles 1 to 2 (2000/1 and 1500/1 both exceed 500) and to 4 (1000 and 750), then
		/// stops at 500x375, so the result is 4. A source within the request gives 1.
		/// </summary>
		public static int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
		{
			var height = (float)options.OutHeight;
			var width = (float)options.OutWidth;

			var inSampleSize = 1;

			if (height > reqHeight || width > reqWidth)
			{
				var halfHeight = options.OutHeight / 2;
				var halfWidth = options.OutWidth / 2;

				// Calculate the largest inSampleSize value that is a power of 2 and keeps both
				// height and width larger than the requested height and width.

				while ((halfHeight / inSampleSize) > reqHeight
					   && (halfWidth / inSampleSize) > reqWidth)
				{
					inSampleSize *= 2;
				}
			}

			return inSampleSize;
		}

		/// <summary>
		/// Fits a bitmap that is too large: a landscape image wider than the target is scaled by
		/// width, otherwise by height. For example, 4000x3000 into 1000x1000 gives 1000x750, and
		/// 3000x4000 gives 750x1000. When no scaling is needed the input instance itself is
		/// returned, so callers must not recycle it twice.
		/// </summary>
		public static Bitmap ResizeBitmap(Bitmap input, int destWidth, int destHeight)
		{
			var imgHeight = input.Height;
			var imgWidth = input.Width;

			var needToResize = false;

			if (imgWidth > destWidth || imgHeight > destHeight)
			{
				needToResize = true;
				float sourceRatio;

				if (imgWidth > imgHeight && imgWidth > destWidth)
				{
					sourceRatio = (float)destWidth / (float)imgWidth;
					destHeight = (int)(imgHeight * sourceRatio);
				}
				else
				{
					sourceRatio = (float)destHeight / (float)imgHeight;
					destWidth = (int)(imgWidth * sourceRatio);
				}
			}
			else
			{
				destWidth = imgWidth;
				destHeight = imgHeight;
			}

			if (needToResize)
			{
				return Bitmap.CreateScaledBitmap(input, destWidth, destHeight, true);
			}
			else
			{
				return input;
			}
		}

		/// <summary>
		/// Returns the input unchanged when its size already equals the target, or when it would
		/// have to grow and expand is false. Otherwise it scales by the smaller of the two ratios,
		/// rounding and clamping to the target. For example, 4000x3000 into 800x800 gives ratio 0.2
		/// and 800x600.
		/// </summary>
		public static Bitmap ResizeToFit(Bitmap imageData, Size size, bool expand)
		{
			var x_toFill = GetScaledRectangle(imageData, new Rectangle(0, 0, size.Width, size.Height));

			var t = GenerateImageDimensions(imageData.Width, imageData.Height, size.Width, size.Height);

			if (size.Width == imageData.Width && size.Height == imageData.Height)
			{
				return imageData;
			}

			var widthFloat = (float)size.Width;
			var heightFloat = (float)size.Height;

			var xRatio = widthFloat / imageData.Width;
			var yRatio = heightFloat / imageData.Height;
			var ratio = Math.Min(xRatio, yRatio);

			if (!expand && ratio >= 1)
			{
				return imageData;
			}

			var newSize = new Size(
				Math.Min(size.Width, (int)Math.Round(imageData.Width * ratio, MidpointRounding.AwayFromZero)),
				Math.Min(size.Height, (int)Math.Round(imageData.Height * ratio, MidpointRounding.AwayFromZero))
			);

			return Bitmap.CreateScaledBitmap(imageData, newSize.Width, newSize.Height, true);
		}			

		/// <summary>
		/// Centers an image that fits inside thumbRect without scaling it. Otherwise it scales by
		/// the smaller ratio, with at least 1 pixel per side, and centers along the shorter axis.
		/// For example, 400x200 into (0,0,100,100) gives ratio 0.25, a 100x50 rectangle and Y moved
		/// down by 25.
		/// </summary>
		public static Rectangle GetScaledRectangle(Bitmap img, Rectangle thumbRect)
		{
			if (img.Width < thumbRect.Width && img.Height < thumbRect.Height)
			{
				return new Rectangle(thumbRect.X + (thumbRect.Width - img.Width) / 2, thumbRect.Y + (thumbRect.Height - img.Height) / 2, img.Width, img.Height);
			}

			var sourceWidth = img.Width;
			var sourceHeight = img.Height;

			var sourceRatio = default(float);
			var heightRatio = default(float);
			var widthRatio = default(float);

			widthRatio = thumbRect.Width / (float)sourceWidth;
			heightRatio = thumbRect.Height / (float)sourceHeight;

			if (heightRatio < widthRatio)
			{
				sourceRatio = heightRatio;
			}
			else
			{
				sourceRatio = widthRatio;
			}

			var scaleWidth = (int)(sourceWidth * sourceRatio);
			var scaleHeight = (int)(sourceHeight * sourceRatio);

			if (scaleWidth.Equals(0))
			{
				scaleWidth = 1;
			}
			if (scaleHeight.Equals(0))
			{
				scaleHeight = 1;
			}

			var scaleRect = new Rectangle(thumbRect.X, thumbRect.Y, scaleWidth, scaleHeight);

			if (scaleRect.Height < thumbRect.Height)
			{
				scaleRect.Y = scaleRect.Y + System.Convert.ToInt32((thumbRect.Height - scaleRect.Height) / 2f);
			}
			if (scaleRect.Width < thumbRect.Width)
			{
				scaleRect.X = scaleRect.X + System.Convert.ToInt32((thumbRect.Width - scaleRect.Width) / 2f);
			}
			return scaleRect;
		}

		/// <summary>
		/// Both orientation branches do the same thing: a destination taller than it is wide scales
		/// by width, otherwise by height. For example, 4000x3000 to 800x600 gives 600/3000 = 0.2
		/// and 800x600, while to 600x800 it gives 0.15 and 600x450.
		/// </summary>
		public static Size GenerateImageDimensions(int currW, int currH, int destW, int destH)
		{
			double ratio = 0;

			switch (currH > currW ? "portrait" : "landscape")
			{
				case "landscape":
					if (destH > destW)
					{
						ratio = (double)destW / currW;
					}
					else
					{
						ratio = (double)destH / currH;
					}
					break;
				case "portrait":
					if (destH > destW)
					{
						ratio = (double)destW / currW;
					}
					else
					{
						ratio = (double)destH / currH;
					}
					break;
			}

			var scaleW = (int)(currW * ratio);
			var scaleH = (int)(currH * ratio);
			return new Size(scaleW, scaleH);
		}

		/// <summary>
		/// Encodes to JPEG. A quality outside 1 to 100 becomes 100, so 0 also means full quality.
		/// Returns null for a null bitmap or a failed compression. A non-null bitmap is always
		/// recycled, so callers must not use it afterwards.
		/// </summary>
		public static byte[] ToByteArray(Bitmap bmp, int quality)
		{
			if (quality > 100 || quality < 1)
			{
				quality = 100;
			}

			byte[] retBytes = null;
			if (bmp != null)
			{
				using (var stream = new MemoryStream())
				{
					if (bmp.Compress(Bitmap.CompressFormat.Jpeg, quality, stream))
					{
						retBytes = stream.ToArray();
					}
				}
				bmp.Recycle();
			}
			return retBytes;
		}

		#region previews

		public async Task WritePreviewImage(ImageInfo ii, string extension, int targetSize)
		{
			await WritePreviewImage(ii, extension, targetSize, false);
		}

		/// <summary>
		/// Prefers an existing size-215 preview as the source and falls back to the original image
		/// when that stream is null. Empty sources are skipped. direct chooses
		/// WriteBytesDirectAsync over WriteBytesAsync for the output.
		/// </summary>
		public async Task WritePreviewImage(ImageInfo ii, string extension, int targetSize, bool direct)
		{
			var path = ii.GetRelativePath();

			Stream s = null;

			s = await Space.GetStreamAsync(GetPreviewImageSubpath(ii, extension, 215));
			if (s == null)
			{
				s = await Space.GetStreamAsync(path);
			}

			if (s != null)
			{
				using (s)
				{
					if (s.Length > 0)
					{
						var newsource = GetResizedBytes(s, targetSize, 90);

						if (direct)
						{
							await Space.WriteBytesDirectAsync(GetPreviewImageSubpath(ii, extension, targetSize), newsource);
						}
						else
						{
							await Space.WriteBytesAsync(GetPreviewImageSubpath(ii, extension, targetSize), newsource);
						}
					}
				}
			}
		}

		/// <summary>
		/// Like WritePreviewImage, but always reads from the image's file path and writes with
		/// WriteBytesAsync.
		/// </summary>
		public async Task WritePreviewImageForFile(ImageInfo ii, string extension, int targetSize)
		{
			var path = ii.GetFileRelativePath();

			var s = await Space.GetStreamAsync(path);
			if (s != null)
			{
				using (s)
				{
					if (s.Length > 0)
					{
						var newsource = GetResizedBytes(s, targetSize, 90);

						await Space.WriteBytesAsync(GetPreviewImageSubpath(ii, extension, targetSize), newsource);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Only server images can be downloaded here, so local-only ones throw. The file is
		/// requested as "getFileTreeFileMiddlePng" with a maximum resolution of 6000.
		/// </summary>
		public Task<bool> EnsureImageFile(IHttpClient http, ImageInfo ii, Action<TaskObservables> observe)
		{
			if (ii.IsLocalOnly)
			{
				throw new ArgumentException("ii");
			}
			return EnsureFileAsync2(http, "getFileTreeFileMiddlePng", GetImageSubpath(ii), observe,
				new UrlParameter("fileId", ii.Id.ToString()),
				new UrlParameter("maxRes", 6000.ToString())
				);
		}

		/// <summary>
		/// Standard infos always describe server images, not local-only ones.
		/// </summary>
		public static ImageInfo GetStandardImageInfo(int fileId, string extension, ImageSize size)
		{
			return new ImageInfo(false, fileId, extension, size);
		}

		protected ImageInfo GetStandardImageInfo(int fileId)
		{
			return GetStandardImageInfo(fileId, ".png", ImageSize.Low);
		}

		/// <summary>
		/// Looks first for the stored file with its own extension, then for the standard low-size
		/// PNG image, and returns null when neither exists.
		/// </summary>
		public async Task<Uri> GetDisplayFileUri(int fileId, string extension)
		{
			var path1 = GetFileSubpath(fileId, extension);
			if (await ExistsFileAsync(path1))
			{
				return GetFileUri(path1);
			}
			var path2 = GetImageSubpath(GetStandardImageInfo(fileId));
			if (await ExistsFileAsync(path2))
			{
				return GetFileUri(path2);
			}
			return null;
		}

		public async Task<Uri> GetDisplayFileDownloadUri(int fileId, string extension)
		{
			var path1 = GetFileDownloadSubpath(fileId, extension);
			if (await ExistsFileAsync(path1))
			{
				return GetFileUri(path1);
			}
			return null;
		}

		public Task<bool> ExistsFileAsync(string relativePath)
		{
			return Space.ExistsAsync(relativePath);
		}

		private string GetStandardImageSubPath(int fileId)
		{
			return GetImageSubpath(GetStandardImageInfo(fileId));
		}

		public string GetImageSubPath(ImageInfo ii)
		{
			return GetImageSubpath(ii);
		}

		public async Task<bool> ExistsImageAsync(ImageInfo ii)
		{
			return (await ExistImagesAsync(new[] { ii })).Single().Value;
		}

		/// <summary>
		/// Removes duplicate ids, keeping the first info for each, then checks each image path. The
		/// results are mapped back from file name to id, so the returned dictionary is keyed by
		/// image id.
		/// </summary>
		public async Task<IDictionary<int, bool>> ExistImagesAsync(ICollection<ImageInfo> imageInfos)
		{
			if (imageInfos.Count == 0)
			{
				return new Dictionary<int, bool>();
			}
			var imageSubpaths = imageInfos.ToLookup((ImageInfo ii) => ii.Id).ToDictionary((g) => g.Key, (g) => GetImageSubPath(g.First()));

			var fileMap = imageSubpaths.ToDictionary((kvp) => Path.GetFileName(kvp.Value), (kvp) => kvp.Key);

			IDictionary<string, bool> rawResult = await ExistFilesAsync(imageSubpaths.Values, fileMap.Keys);

			var groupedResult = fileMap.ToDictionary((kvp) => kvp.Value, (kvp) => rawResult[kvp.Key]);
			return groupedResult;
		}

		/// <summary>
		/// Checks each path with its own Space.ExistAsync call for that file in its directory and
		/// keeps the first entry of each result. fileNames must have the same count as the paths,
		/// and two paths with the same file name in different folders would collide in the
		/// dictionary.
		/// </summary>
		protected async Task<IDictionary<string, bool>> ExistFilesAsync(ICollection<string> relativeFilePaths, ICollection<string> fileNames)
		{
			if (relativeFilePaths.Count == 0)
			{
				return new Dictionary<string, bool>();
			}
			if (relativeFilePaths.Count != fileNames.Count)
			{
				throw new ArgumentException("Inconsistent parameters", "[multiple]");
			}

			var exDict = new Dictionary<string, bool>();

			foreach (var filepath in relativeFilePaths)
			{
				var ex = await Space.ExistAsync(Path.GetDirectoryName(filepath), new List<string> { Path.GetFileName(filepath) });
				exDict.Add(ex.Keys.First(), ex[ex.Keys.First()]);
			}

			return exDict;
		}

		public async Task<WrappedResponse<List<HoursBankHolyRow>>> GetBankHolidays()
		{
			// Uses "BankHolidays.json" as the cache file and labels any error message with
			// "BankHolidays".
			return await GetWrappedResponse<List<HoursBankHolyRow>>("GetBankHolidays", "BankHolidays.json", null, "BankHolidays");
		}

		/// <summary>
		/// Never throws. When the data comes from the server it passes a null localPath, so the raw
		/// response is not written, and then caches the serialized result at localPath itself. A
		/// failure sets status to "error" and the message to prefix plus the exception text; for
		/// example, "BankHolidays" and "timeout" give "BankHolidays: timeout".
		/// </summary>
		public async Task<WrappedResponse<T>> GetWrappedResponse<T>(string mode, string localPath, Action<TaskObservables> observe, string errPrefix, params UrlParameter[] parameters)
		{
			var response = new WrappedResponse<T>();
			try
			{
				var readLocal = await ReadLocal(localPath).ConfigureAwait(false);
				T rows = await GetAsync<T>(mode, readLocal ? localPath : null, observe, parameters);
				response.data = rows;
				if (!readLocal)
				{
					var bal = Serializer.SerializeObject(rows);
					await Space.WriteTextAsync(localPath, bal).ConfigureAwait(false);
				}
			}
			catch (Exception ex)
			{
				if (!string.IsNullOrEmpty(errPrefix))
				{
					errPrefix += ": ";
				}
				response.msg = errPrefix + ex.Message;
				response.status = "error";
			}
			return response;
		}

	}
}
