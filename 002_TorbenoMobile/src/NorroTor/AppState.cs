/*
 * Holds the app's persisted settings and its list of known server logins, stored as one JSON
 * document in state.json through a file system obtained fresh from a factory on each read and
 * write. Retrieve loads and deserializes that file, falls back to a new instance when this fails,
 * and seeds a default login when the list is missing. Save writes the whole object back unless
 * ReadOnly is set. Lookups find logins by Id, settings key or office flags, and each found login
 * gets its two-factor values reloaded from SecureStorageProvider under keys built from its
 * SettingsKey. New ids come from GetUniqueIntegerAsync, which bumps MaxId and saves straight away.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Android.Accounts;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using System.Threading;


namespace Torbeno.Mobile.NorroTor
{
	/// <summary>
	/// Save passes the whole object to Json.NET, so every public readable property ends up in
	/// state.json, including ReadOnly and the computed BingMapsApiKey.
	/// </summary>
	public class AppState : IUniqueIntProvider
	{
		private const string FileName = "state.json";

		/// <summary>
		/// Private fields are not serialized, so Retrieve has to put this back on a deserialized
		/// instance before Save or GetAllSpacesFolders can use it.
		/// </summary>
		private Func<IRelativeFileSystem> fileSystemFactory;
 

		public int Id { get; set; }

		/// <summary>
		/// This is the highest id handed out so far. It is persisted so ids stay distinct across
		/// restarts; with MaxId 0 the first id is 1, so no stored login gets id 0.
		/// </summary>
		public int MaxId { get; set; }

		/// <summary>
		/// This is the id of the active login. GetCurrentSettings reads .Value, so calling it while
		/// this is null throws InvalidOperationException.
		/// </summary>
		public int? ServerSettingsId { get; set; }

		public int? JpegQuality { get; set; }

		public int? CapturedImageSize { get; set; }

		/// <summary>
		/// These nullable settings have getter methods below that supply a default when the value
		/// is null.
		/// </summary>
		public TimeSpan? PictureDiffCriterion { get; set; }

		public string MenuBarBackgroundColor { get; set; }

		public string TabHostBackgroundColor { get; set; }

		public string TabHostSelectedBackgroundColor { get; set; }

		public string TilesBackgroundColor { get; set; }

		public bool CaptureGpsData { get; set; }

		//Ob die Systeminformation generell immer an den Server geschickt werden soll (also auch bei registrierten Usern)
		public bool SendSystemInfoToZaltenex { get; set; }

		//Android Starten das Scannen in der Raumauswahl sofort wenn es geht
		public bool AutostartRoomQRCodeScan { get; set; }

		//Android Starten das Scannen in den Filtern im Modus "Raum" sofort wenn es geht
		public bool AutostartRoomQRCodeScanForFilter { get; set; }


		//Wurde die QuestionBox schon mindestens einmal beantwortet
		public bool AnsweredSendSystemInfoToZaltenex { get; set; }
		public bool SyncDWGFiles { get; set; }

		public bool DisableBrowserAuthentication { get; set; }

		// New User Setting if user wants to save downloaded GAEB files on android sdcard which would be persistent until "Clear cache"
		// by android
		// Notice: this setting can only be used for android because iOS can not store files persistent on sdcard. 
		public bool SaveOnSDCard { get; set; }

        public bool TreeRecordFormatTransitionDone { get; set; }

		public string FileTreeSiteViewName { get; set; }

		public string SnagsSiteViewName { get; set; }

		public string DiarySiteViewName { get; set; }

        public string BingMapsApiKey { get { return "<BING_MAPS_API_KEY>"; } }


		public ObservableCollection<ServerSettings> KnownServerLogins { get; set; }

		/// <summary>
		/// This is the id of the login last updated or added by SaveCredentials.
		/// </summary>
		public int ActualSavedCredentialsId { get; set; }

		public bool Duplicate_Fotos { get; set; }

		public bool DSGVO_Accepted { get; set; }
       
        // Values can be out-of-sync if apps uses the app state across multiple instances
		public bool ReadOnly { get; protected set; }
      
		public string JumpToPath { get; set; }

        public bool AutocompleteActive { get; set; }


        /// <summary>
        /// This lock is shared by Save, SaveUserSystemInfo and DeleteUserSystemInfo, so their file
        /// writes never overlap.
        /// </summary>
        private readonly AsyncLockSlim Lock = new AsyncLockSlim();
		/// <summary>
		/// This is kept apart from Lock because GetUniqueIntegerAsync calls Save while holding it,
		/// and AsyncLockSlim is not reentrant, so a single shared lock would deadlock there.
		/// </summary>
		private readonly AsyncLockSlim IdLock = new AsyncLockSlim();

		/// <summary>
		/// Property initializers run in the constructor, so a state.json without these keys leaves
		/// them true.
		/// </summary>
		public bool Duplicate_Company { get; set; } = true;
		public bool Duplicate_Room { get; set; } = true;
		public bool Duplicate_ShortDescription { get; set; } = true;
		public bool Duplicate_Description { get; set; } = true;
		public bool Duplicate_InternalDescription { get; set; } = true;
		public bool Duplicate_StartWithFoto { get; set; } = true;
		public bool Duplicate_Confirmation { get; set; } = true;
		public bool Duplicate_Deadline { get; set; } = true;

		public List<int> SpacesLastSelection { get; set; } = new List<int>();
		public int? SelectedPresetGroupId { get; set; }

		/// <summary>
		/// This constructor leaves KnownServerLogins null; Retrieve fills it in.
		/// </summary>
		public AppState(Func<IRelativeFileSystem> fileSystemFactory, bool readOnly)
		{
			this.fileSystemFactory = fileSystemFactory;

			ReadOnly = readOnly;
		}

		/// <summary>
		/// Any exception during deserialization gives a fresh instance. For example, malformed text
		/// leads to new AppState, then KnownServerLogins is null, so a default login gets id
		/// MaxId+1 and becomes the active login. Empty text deserializes to null and takes the same
		/// path.
		/// </summary>
		public static async Task<AppState> Retrieve(Func<IRelativeFileSystem> fileSystemFactory, bool readOnly)
		{
			string text = await ReadAllTextAsync(fileSystemFactory(), FileName);

			AppState maybeState;
			try
			{
				maybeState = JsonConvert.DeserializeObject<AppState>(text);
			}
			catch (Exception)
			{
				maybeState = null;
			}

			if (maybeState != null)
			{
				// This restores the unserialized factory on a state that came from the file.
				maybeState.fileSystemFactory = fileSystemFactory;
			}

			var state = maybeState ?? new AppState(fileSystemFactory, readOnly);

			// The caller's flag always wins over any value read from the file.
			state.ReadOnly = readOnly;

			if (state.KnownServerLogins == null)
			{
				await InitServerSettingsAsync(FileName, state);
			}
			return state;
		}

		//Abfrage ob sämtliche Zugangsdaten für Office gesetzt sind
		public bool ExistOfficeCredentials()
		{
			var existingCredentials = GetOfficeCredentials();
			return AreCompleteOfficeCredentials(existingCredentials);
		}
		/// <summary>
		/// Credentials count as complete when they are direct office credentials with a host and a
		/// user name, plus at least one of password, access key, access token or non-null
		/// AuthenticationSettings.
		/// </summary>
		private static bool AreCompleteOfficeCredentials(ServerSettings existing)
		{
			return existing != null
			       && existing.AreDirectOfficeCredentials
			       && (!string.IsNullOrWhiteSpace(existing.Host))
			       && (!string.IsNullOrWhiteSpace(existing.UserName))
			       && ((!string.IsNullOrWhiteSpace(existing.Password))
					|| (!string.IsNullOrWhiteSpace(existing.AccessKey))
					|| (!string.IsNullOrWhiteSpace(existing.AccessToken))
			           || (existing.AuthenticationSettings != null));
		}

		// Direkte Office-Credentials sind Credentials aus dem QR-Code
		public ServerSettings GetOfficeCredentials()
		{
			// A direct office login flagged as current wins. Otherwise the direct office login
			// with the highest Id is used; for example, with ids 3 and 7 and neither current, 7 is
			// returned.
			var logins = KnownServerLogins.Where(o => o.AreDirectOfficeCredentials && o.IsCurrentOfficeSettings);
			ServerSettings directOfficeLogin=null;
			if (logins.Any())
				directOfficeLogin = logins.FirstOrDefault();
			else
			{
				directOfficeLogin = KnownServerLogins.Where(o => o.AreDirectOfficeCredentials).OrderByDescending(o => o.Id).FirstOrDefault();
			}
			if (directOfficeLogin != null)
			{
				//2FA Zugangsdaten abrufen
				directOfficeLogin.Authentication2FASettings = GetAuthentication2FASettings(directOfficeLogin);
			}
			return directOfficeLogin;
		}

		// Settings for Office via QR-Code if exists
		public ServerSettings GetOfficeCredentialsBySettingsKey(ServerSettings c)
		{
			ServerSettings directOfficeLogin = null;
			// The match is on SettingsKey alone, whatever the office flags are, and the first
			// match in collection order is used.
			directOfficeLogin = KnownServerLogins.Where(o => o.SettingsKey == c.SettingsKey).FirstOrDefault();
			if (directOfficeLogin != null)
			{
				//2FA Zugangsdaten abrufen
				directOfficeLogin.Authentication2FASettings = GetAuthentication2FASettings(directOfficeLogin);
			}

			return directOfficeLogin;
		}

		// Spacebezogene Credentials
		public ServerSettings GetCredentials(int id)
		{
			// SingleOrDefault throws if two logins share the id.
			var credentials = KnownServerLogins.SingleOrDefault(o => o.Id == id);
			if (credentials == null)
				return null;

			//2FA Zugangsdaten abrufen
			credentials.Authentication2FASettings = GetAuthentication2FASettings(credentials);

			// An OfficeSettingsId of 0 is treated as no link. Any other value is resolved by
			// recursion into the linked login.
			if (credentials.OfficeSettingsId.HasValue)
			{
				if (credentials.OfficeSettingsId.Value != 0)
				{
					credentials.OfficeSettings = GetCredentials(credentials.OfficeSettingsId.Value);
				}
			}

			return credentials;
		}

		/// <summary>
		/// Each stored value is read by blocking on .Result. Missing values become empty strings,
		/// and an unreadable Guid becomes Guid.Empty. With no expiration string, the values come
		/// back as stored.
		/// </summary>
		public static Torbeno.TwoFactorParameterInfo GetAuthentication2FASettings(ServerSettings s)
		{
			var sStorageParams = new SecureStorageProvider.SecureStorageParams(s.SettingsKey);

			string old2FAToken = SecureStorageProvider.GetKeyValue(sStorageParams.Token2FAKey).Result.Value ?? "";
			string old2FAEmail = SecureStorageProvider.GetKeyValue(sStorageParams.Email2FAKey).Result.Value ?? "";
			string old2FAExpirationDate = SecureStorageProvider.GetKeyValue(sStorageParams.ExpirationDate2FAKey).Result.Value ?? "";
			string old2FACode = SecureStorageProvider.GetKeyValue(sStorageParams.Code2FAKey).Result.Value ?? "";
			Guid.TryParse(SecureStorageProvider.GetKeyValue(sStorageParams.Guid2FAKey).Result.Value ?? "", out Guid old2FAGUID);


			if (!string.IsNullOrEmpty(old2FAExpirationDate))
			{
				// The expiration is parsed with the round-trip "O" format and compared with local
				// DateTime.Now.
				var isDateTimeValid = DateTime.TryParseExact(
					old2FAExpirationDate,
					"O",
					CultureInfo.InvariantCulture,
					DateTimeStyles.RoundtripKind,
					out var eDate);
				// If the date is expired or cannot be parsed, token, email, date and code are
				// cleared and a new Guid is issued, so the caller starts a fresh two-factor
				// exchange.
				if (!isDateTimeValid || eDate < DateTime.Now)
				{
					if (!isDateTimeValid)
					{
						var log = NLog.LogManager.GetLogger("2FA_Error");
						log.Error($"[Show2FA] Error: Expiration date cannot be parsed. Date value: {old2FAExpirationDate}");
					}
					old2FAToken = "";
					old2FAEmail = "";
					old2FAExpirationDate = "";
					old2FACode = "";
					old2FAGUID = Guid.NewGuid();
				}
			}

			return new TwoFactorParameterInfo(old2FAToken ,old2FAGUID, old2FAExpirationDate, old2FAEmail, old2FACode);
		}

		//Speichert die 2FA-Login Daten in dem SecureStorage
		//Legt immer für jeden setting key (vom Credentials) ein Eintrag im Store an
		public async Task Save2FA(TwoFactorParameterInfo tfpi, ServerSettings credentials)
		{
			// Nothing is stored without a token. Otherwise all five values are written under keys
			// derived from the login's SettingsKey, replacing any earlier entry for that key.
			if (tfpi != null && !string.IsNullOrEmpty(tfpi.Token))
            {
				var sStorageParams = new SecureStorageProvider.SecureStorageParams(credentials.SettingsKey);
				await SecureStorageProvider.SetKeyValue(sStorageParams.Token2FAKey, tfpi.Token);
				await SecureStorageProvider.SetKeyValue(sStorageParams.Email2FAKey, tfpi.Email);
				await SecureStorageProvider.SetKeyValue(sStorageParams.ExpirationDate2FAKey, tfpi.ExpirationDate);
				await SecureStorageProvider.SetKeyValue(sStorageParams.Code2FAKey, tfpi.Code);
				await SecureStorageProvider.SetKeyValue(sStorageParams.Guid2FAKey, tfpi.Guid.ToString());
			}
		}

		//Löscht bei dem jeweiligen Settings den jeweiligen Eintrag im Store
		public static void Remove2FA(string settingsKey)
        {
			// Removal only happens when the derived general key is non-empty.
			var par  = new SecureStorageProvider.SecureStorageParams(settingsKey);
			if (!string.IsNullOrEmpty(par.Sk2FAGeneral))
			{
				SecureStorageProvider.RemoveKeyValue(par.Token2FAKey);
				SecureStorageProvider.RemoveKeyValue(par.Email2FAKey);
				SecureStorageProvider.RemoveKeyValue(par.ExpirationDate2FAKey);
				SecureStorageProvider.RemoveKeyValue(par.Code2FAKey);
				SecureStorageProvider.RemoveKeyValue(par.Guid2FAKey);
			}
		}

		/// <summary>
		/// This returns true when no stored login has the same host, project name and user name,
		/// each compared case-insensitively.
		/// </summary>
		public bool IsUniqueCredentials(ServerSettings cred)
		{
			return !KnownServerLogins.Any(o => o.Host.Equals(cred.Host, StringComparison.OrdinalIgnoreCase) 
										&& o.ProjectName.Equals(cred.ProjectName, StringComparison.OrdinalIgnoreCase) 
										& o.UserName.Equals(cred.UserName, StringComparison.OrdinalIgnoreCase));
		}

		public IEnumerable<ServerSettings> GetActualServerSettings()
		{
			// This leaves out direct office credentials, so only the regular server logins remain.
			return KnownServerLogins.Where(c => !c.AreDirectOfficeCredentials);
		}
		
		/// <summary>
		/// If the incoming login is marked current, every other direct office login has its flag
		/// cleared and is saved one by one. Then either the login matched by SettingsKey is
		/// updated, or the incoming one is added as new. Each SaveCredentials call rewrites
		/// state.json.
		/// </summary>
		public async Task SaveOfficeCredentials(ServerSettings credentials)
		{
			var existing = GetOfficeCredentialsBySettingsKey(credentials);
			var allOfficeCredentials = KnownServerLogins.Where(of => of.AreDirectOfficeCredentials);
			if(credentials.IsCurrentOfficeSettings == true)
            {
				foreach (var s in allOfficeCredentials)
				{
					if (existing==null || existing.Id != s.Id)
					{
						s.IsCurrentOfficeSettings = false;
						await SaveCredentials(s);
					}
				}
            }
			if (existing != null)
			{
				// ProjectName and WsName are not copied here, so an existing office login keeps
				// its own values.
				existing.Host = credentials.Host?.Trim();
				existing.Password = credentials.Password;
				existing.UserName = credentials.UserName;
				existing.AccessKey = credentials.AccessKey;
				existing.AccessToken = credentials.AccessToken;
				existing.RefreshToken = credentials.RefreshToken;
				existing.IdentityToken = credentials.IdentityToken;
				existing.IsCurrentOfficeSettings = credentials.IsCurrentOfficeSettings;
				existing.IsDeleted = credentials.IsDeleted;
				existing.AuthenticationSettings = credentials.AuthenticationSettings;
				await SaveCredentials(existing);
				return;
			}

			// Id 0 never matches a stored login, so SaveCredentials takes its add branch and
			// assigns a fresh id.
			credentials.Id = 0;
			credentials.ProjectName = "office";
			await SaveCredentials(credentials);
		}

		public async Task SaveCredentials(ServerSettings credentials)
		{
			// A known id has its fields copied onto the stored instance. Id 0 is added under a new
			// id. A non-zero id that is not stored changes nothing, though the file is still
			// rewritten.
			var existing = GetCredentials(credentials.Id);
			if (existing != null)
			{
				existing.Host = credentials.Host?.Trim();
				existing.ProjectName = credentials.ProjectName;
				existing.WsName = credentials.WsName;
				existing.Password = credentials.Password;
				existing.UserName = credentials.UserName;
				existing.AccessKey = credentials.AccessKey;
				existing.AccessToken = credentials.AccessToken;
				existing.RefreshToken = credentials.RefreshToken;
				existing.IdentityToken = credentials.IdentityToken;
				existing.IsCurrentOfficeSettings = credentials.IsCurrentOfficeSettings;
				existing.IsDeleted = credentials.IsDeleted;
				existing.AuthenticationSettings = credentials.AuthenticationSettings;
				ActualSavedCredentialsId = existing.Id;
			}
			else
			{
				if (credentials.Id == 0)
				{
					credentials.Id = await GetUniqueIntegerAsync();

					ActualSavedCredentialsId = credentials.Id;

					KnownServerLogins.Add(credentials);

				}
			}
			await Save();
		}

		public async Task DeleteCredentials(ServerSettings credentials)
		{
			// This counts only non-office logins and throws when exactly one exists, whichever
			// login is passed in.
			var remainingServerLogins = GetActualServerSettings();
			if (remainingServerLogins.Count() == 1)
				throw new InvalidOperationException("Cannot delete only remaining login");

			KnownServerLogins.Remove(credentials);

			await Save();
		}

		public ServerSettings GetCurrentSettings()
		{
			return GetCredentials(ServerSettingsId.Value);
		}

		/// <summary>
		/// Id 0 or an id that is not stored gives ArgumentException. LastActivateDate is set to
		/// today's date at midnight on the object passed in.
		/// </summary>
		public Task SetCurrentSettings(ServerSettings settings)
		{
			if (settings.Id == 0 || GetCredentials(settings.Id) == null)
			{
				throw new ArgumentException("settings");
			}
			ServerSettingsId = settings.Id;
			settings.LastActivateDate = DateTime.Now.Date;
			return Save();
		}

		/// <summary>
		/// This replaces the list with one holding ServerSettings.Default under a new id and makes
		/// it active. The file is written twice, once by GetUniqueIntegerAsync and once here.
		/// </summary>
		private static async Task<ServerSettings> InitServerSettingsAsync(string fnState, AppState state)
		{
			state.KnownServerLogins = new ObservableCollection<ServerSettings>();
			ServerSettings settings = ServerSettings.Default;
			settings.Id = await state.GetUniqueIntegerAsync();
			state.KnownServerLogins.Add(settings);
			state.ServerSettingsId = settings.Id;

			await state.Save();
			return settings;
		}

		private static async Task<string> ReadAllTextAsync(IRelativeFileSystem fs, string fn)
		{
			return await fs.ReadTextAsync(fn);
		}

		private static async Task WriteAllText(IRelativeFileSystem fs, string fn, string text)
		{
			await fs.WriteTextAsync(fn, text);
		}

		public async Task<string> GetAllSpacesFolders()
		{
			// This joins the full paths of the root's subfolders with "; "; it gives an empty
			// string when there are none.
			var folder = await fileSystemFactory().GetFolder(string.Empty);
			var allSubfolders = folder.GetDirectories().Select(di => di.FullName);
			return string.Join("; ", allSubfolders);
		}

		/// <summary>
		/// This runs under IdLock so concurrent callers get distinct values; for example, MaxId 4
		/// returns 5 and saves 5. In ReadOnly mode the increment stays in memory only.
		/// </summary>
		public async Task<int> GetUniqueIntegerAsync()
		{
			using (await IdLock.LockAsync())
			{
				int newId = ++MaxId;

				await Save();

				return newId;
			}
		}

		public async Task Save()
		{
			if (ReadOnly)
				return;

			using (await Lock.LockAsync())
			{
				// The whole object is serialized under Lock, so two Save calls cannot interleave
				// their writes to state.json.
				string text = JsonConvert.SerializeObject(this);

				await WriteAllText(fileSystemFactory(), FileName, text);
			}
		}

		/// <summary>
		/// A project setting on the space wins, then the app-wide value, then 1600; for example, a
		/// space without PicResolution and CapturedImageSize null gives 1600.
		/// </summary>
		public int GetCapturedImageSize(Space space)
		{
			if (space == null || space.ProjectSettingsInfo == null || !space.ProjectSettingsInfo.PicResolution.HasValue)
				return CapturedImageSize ?? 1600;

			return space.ProjectSettingsInfo.PicResolution.Value;
		}

		/// <summary>
		/// This uses the same fallback order as the image size, with 90 as the last default.
		/// </summary>
		public int GetJpegQuality(Space space)
		{
			if (space == null || space.ProjectSettingsInfo == null || !space.ProjectSettingsInfo.PicJpegQuality.HasValue)
				return JpegQuality ?? 90;

			return space.ProjectSettingsInfo.PicJpegQuality.Value;
		}

		public TimeSpan GetPictureDiffCriterion()
		{
			return PictureDiffCriterion ?? TimeSpan.FromHours(12);
		}

		/// <summary>
		/// The color getters return fixed hex defaults only when the stored value is null; an empty
		/// string is returned as it is.
		/// </summary>
		public string GetMenuBarBackgroundColor()
		{
			return MenuBarBackgroundColor ?? "#000000";
		}

		public string GetTabHostBackgroundColor()
		{
			return TabHostBackgroundColor ?? "#000000";
		}

		public string GetTabHostSelectedBackgroundColor()
		{
			return TabHostSelectedBackgroundColor ?? "#FF9900";
		}

		public string GetTilesBackgroundColor()
		{
			return TilesBackgroundColor ?? "#FF9900";
		}

        /// <summary>
        /// This writes UserSystemInfo.json into the space's storage rather than state.json, but
        /// takes the same lock as Save.
        /// </summary>
        public async Task SaveUserSystemInfo(UserSystemInfo usi, Space space)
        {
			using (await Lock.LockAsync())
			{
				string text = JsonConvert.SerializeObject(usi);

				await space.WriteTextAsync("UserSystemInfo.json", text);
			}
		}

		public async Task DeleteUserSystemInfo(Space space)
		{
			using (await Lock.LockAsync())
			{
				await space.DeleteFileAsync("UserSystemInfo.json");
			}
		}
	}
}
