/*
 * Holds the services the app shares: the HTTP client factory, networking, serializer, file-access
 * factory, SD storage, app state and device info. It passes them on to each data source it builds.
 * Assigning CurrentSpace clears the data source caches, builds a new local data source for that
 * space and then raises SpaceChanged, so DataSource is null until a space has been set. The three
 * login methods each build a temporary remote data source from settings that may be unsaved. They
 * call the server and turn its answer, or a caught exception checked against current connectivity,
 * into one CheckLoginResult. Success in that result is true only when no error text was produced.
 */
using Cirrious.CrossCore.Core;
using Torbeno.Mobile;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;
using Torbeno.Mobile.SyncJobs;
using Xamarin.Essentials;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reactive;
using System.Collections;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Needs a non-null AppState at construction; Bus stays null until SetBus is called, and USI
    /// and SDStorage are set only by the longer constructor.
    /// </summary>
    public class AppContext
    {
        private IApplicationBus bus = null;

        public IApplicationBus Bus
        {
            get { return bus; }
        }

        /// <summary>
        /// Starts as a new Bouncer; the public setter lets callers swap it.
        /// </summary>
        public IBouncer Bouncer { get; set; } = new Bouncer();

        /// <summary>
        /// Readonly, so the instance given to the constructor is kept for the lifetime of the
        /// context and handed to every data source and Space built here.
        /// </summary>
        private readonly Torbeno.Mobile.NorroTor.AppState state;
        public Torbeno.Mobile.NorroTor.AppState State
        {
            get { return state; }
        }

        #region Space handling (CurrentSpace, SpaceChanged, ...)

        /// <summary>
        /// Backing field for CurrentSpace; until the setter first runs it is null, and
        /// GetDataSource(mode) passes that null space on.
        /// </summary>
        private Space _CurrentSpace;
        /// <summary>
        /// Local-mode data source rebuilt on each CurrentSpace assignment and exposed through
        /// DataSource.
        /// </summary>
        private Torbeno.Mobile.Data.ZaltenexDataSource dataSource = null;

        /// <summary>
        /// Builds an HTTP client from normal and 2FA authorization parameters; both GetDataSource
        /// overloads pass it unchanged into the data source.
        /// </summary>
        public Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> HttpFactory { get; protected set; }
        /// <summary>
        /// Invoked again on each use, so ExternalStorageSDCardExists and GetDataSource(settings,
        /// mode) each get a new result from the factory; SetFileSystemFactory can replace it after
        /// construction.
        /// </summary>
        public Func<IFileAccess> FileSystemFactory { get; protected set; }
        public INetworking Network { get; protected set; }

        /// <summary>
        /// Of the two constructors, only the longer one assigns this, so it is null after the
        /// shorter one.
        /// </summary>
        public ISDStorage SDStorage { get; protected set; }

        public ITextSerializer Serializer { get; protected set; }

        public event EventHandler<SpaceChangedEventArgs> SpaceChanged;

        public string PhoneBackgroundColor
        {
            get
            {
                return "#181C20";
            }
        }

        /// <summary>
        /// Copies the delegate first so an unsubscribe between the null check and the loop cannot
        /// leave it null, then calls each handler with this context as sender; an exception from
        /// one handler stops the ones after it.
        /// </summary>
        public void OnSpaceChanged(SpaceChangedEventArgs e)
        {
            EventHandler<SpaceChangedEventArgs> handler = SpaceChanged;
            if (handler != null)
            {
                foreach (var d in handler.GetInvocationList())
                {
                    ((EventHandler<SpaceChangedEventArgs>)d)(this, e);
                }
            }
        }

        public Space CurrentSpace
        {
            get { return _CurrentSpace; }
            // Null is rejected with an ArgumentException, so once a space is set it cannot be
            // cleared. The order is needed: the static caches are cleared before the new local
            // data source is built. The event fires last, so subscribers already see the new
            // DataSource.
            set
            {
                if (value == null)
                {
                    throw new ArgumentException("CurrentSpace must not be null");
                }

                _CurrentSpace = value;
                Torbeno.Mobile.Data.ZaltenexDataSource.ClearCaches();

                dataSource = GetDataSource(RetrievalMode.Local);
                OnSpaceChanged(new SpaceChangedEventArgs(_CurrentSpace));
            }
        }

        #endregion

        #region Common services

        /// <summary>
        /// A new BasicCatalog is returned on every read, which is why the login methods read it
        /// once into a local.
        /// </summary>
        public ICatalog Catalog
        {
            get { return new BasicCatalog(); }
        }

        public ZaltenexDataSource DataSource
        {
            get { return dataSource; }
        }

        #endregion

        #region CU-Stuff (probably refactors away)

        /// <summary>
        /// Fixed to German, so the three-text Tr overload takes the German-first fallback chain.
        /// </summary>
        public string AppLanguage
        {
            get { return "de"; }
        }

        /// <summary>
        /// Example: Tr("Save", "", "Enregistrer") finds the German text empty under the fixed
        /// language and returns the English "Save".
        /// </summary>
        public string Tr(string english, string german, string french)
        {
            return Tr(AppLanguage, english, german, french);
        }

        /// <summary>
        /// Walks a fallback chain per language. For en it tries English, German, then French. For
        /// fr it tries French, German, then English. Any other value, including null, tries German,
        /// English, then French. Empty strings count as missing, the last choice is taken
        /// unchecked, and a null result becomes an empty string.
        /// </summary>
        public string Tr(string language, string english, string german, string french)
        {
            string result;

            switch (language ?? "")
            {
                case "en":
                    {
                        result = !string.IsNullOrEmpty(english) ? english : !string.IsNullOrEmpty(german) ? german : french;
                        break;
                    }
                case "fr":
                    {
                        result = !string.IsNullOrEmpty(french) ? french : !string.IsNullOrEmpty(german) ? german : english;
                        break;
                    }
                default:
                    {
                        result = !string.IsNullOrEmpty(german) ? german : !string.IsNullOrEmpty(english) ? english : french;
                        break;
                    }
            }

            return result ?? "";
        }


        #endregion

        /// <summary>
        /// Shorter constructor: it leaves SDStorage and USI unset and does not call
        /// Network.SetContext, so a null network is accepted here.
        /// </summary>
        public AppContext(AppState state, Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Func<IFileAccess> fileSystemFactory)
        {
            if (state == null) throw new ArgumentNullException("state");
            HttpFactory = httpFactory;
            FileSystemFactory = fileSystemFactory;
            Network = network;
            Serializer = serializer;
            this.state = state;
        }

        public void SetBus(IApplicationBus bus)
        {
            this.bus = bus;
        }

        private UserSystemInfo _USI;
        public UserSystemInfo USI
        {
            get { return _USI; }
            set { _USI = value; }
        }

        /// <summary>
        /// Full constructor: it stores device info and SD storage as well, then registers this
        /// context with the network as its last step, so network must not be null here.
        /// </summary>
        public AppContext(AppState state, Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Func<IFileAccess> fileSystemFactory, UserSystemInfo usi, ISDStorage sdstorage)
        {
            if (state == null) throw new ArgumentNullException("state");

            HttpFactory = httpFactory;
            FileSystemFactory = fileSystemFactory;
            Network = network;
            SDStorage = sdstorage;

            Serializer = serializer;
            this.state = state;

            USI = usi;

            Network.SetContext(this);
        }

        public void SetFileSystemFactory(Func<IFileAccess> fileSystemFactory)
        {
            FileSystemFactory = fileSystemFactory;
        }

        /// <summary>
        /// Builds a new file-access object through the factory only to ask this question, so a
        /// factory must have been supplied.
        /// </summary>
        public bool ExternalStorageSDCardExists()
        {
            return FileSystemFactory().ExternalStorageSDCardExists();
        }

        /// <summary>
        /// Creates a new data source for the current space each call. The CurrentSpace setter calls
        /// this with Local mode after assigning the field, so the new space is used.
        /// </summary>
        public ZaltenexDataSource GetDataSource(RetrievalMode mode)
        {
            return new ZaltenexDataSource(HttpFactory, Network, Serializer, CurrentSpace, mode, USI, State);
        }

        /// <summary>
        /// Get a data source with the credentials from the provided settings (could be unsaved ones).
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public ZaltenexDataSource GetDataSource(IServerSettings settings, RetrievalMode mode)
        {
            // A temporary Space is built from the given settings, so credentials can be tested
            // without replacing CurrentSpace or the cached DataSource.
            Space space = new Space(State, settings, FileSystemFactory(), Serializer);
            return new ZaltenexDataSource(HttpFactory, Network, Serializer, space, mode, USI, State);
        }

        /// <summary>
        /// Queries connectivity, then queries again while the interface name equals a fixed error
        /// text, up to three more times (four queries at most). The last result is returned even if
        /// it still carries that text.
        /// </summary>
        private async Task<ConnectivityInfo> getConnectivityInfo()
        {
            ConnectivityInfo connectivityInfo = await Network.GetConnectivityInfoAsync();

            // Workaround to be sure (waits again, if faulty)
            int ciCnt = 0;
            while (connectivityInfo.InterfaceName == "Fehler bei Ermittlung des Netzwerkstatus" && ciCnt < 3)
            {
                connectivityInfo = await Network.GetConnectivityInfoAsync();
                ciCnt++;
            }

            return connectivityInfo;
        }

        /// <summary>
        /// Checks the settings against the server. An empty host returns at once with Success and
        /// ServerIsAccessible false. Direct office credentials are tested by fetching office login
        /// info. Other credentials go through CheckLogin, and its text is parsed as a wrapped
        /// response. An empty error text counts as success, which the 2FA branch relies on.
        /// </summary>
        public async Task<CheckLoginResult> CheckLoginAsync(IServerSettings settings)
        {
            CheckLoginResult result = new CheckLoginResult();

            string errorMessage = null;
            var catalog = Catalog;

            if (string.IsNullOrWhiteSpace(settings.Host))
            {
                errorMessage = catalog.GetString("Angabe Server/Hostname ungültig. Sollte die Form demo.server.example o.ä. haben");
                result.ErrorMessage = errorMessage;
                return result;
            }
            // Declared outside the try so the 2FA handling in the catch block can reuse the same
            // remote data source.
            Torbeno.Mobile.Data.ZaltenexDataSource dataSource = null;
            try
            {
                dataSource = GetDataSource(settings, RetrievalMode.Remote);

                if (settings.AreDirectOfficeCredentials)
                {
                    Torbeno.OfficeLoginInfo response = await dataSource.GetOfficeLoginInfo();
                    // A missing response or missing WsItems is reported as a wrong login or
                    // password, while the server still counts as reachable.
                    if (response == null || response.WsItems == null)
                    {
                        errorMessage = catalog.GetString("Login und/oder Passwort sind nicht korrekt.");
                    }
                    result.ServerIsAccessible = true;
                }
                else
                {
                    // This sets all user parameters if the login works
                    string checkResult = await dataSource.CheckLogin();

                    // Parsing the raw answer as a wrapped response lets an error flagged by the
                    // server be reported with the server's own msg.
                    WrappedResponse<object> wr = Serializer.DeserializeObject<WrappedResponse<object>>(checkResult.ToString());

                    // An empty answer for an office-account-backed setup with no password gets a
                    // hint about browser authentication. The text sits only in the German slot, so
                    // Tr returns it whatever the language.
                    if (wr == null && string.IsNullOrEmpty(checkResult.ToString()) && settings.AreOfficeAccountBacked && String.IsNullOrWhiteSpace(settings.Password))
                    {
                        errorMessage = Tr(
                            "",
                            "Falls Ihr Server die Authentifizierung via Browser verwendet dann überprüfen Sie bitte ob die Option ''Authentifizierung via Browser deaktivieren'' in den Einstellungen ausgeschaltet ist. Falls nein - schalten Sie diese aus und versuchen Sie erneut die Verbindung mit dem Server herzustellen.",
                            "");

                    }
                    else if (wr.IsErrorResponse())
                    {
                        errorMessage = wr.msg;
                    }
                    // Reached only when the call returned without throwing, so the server answered
                    // even if it rejected the credentials.
                    result.ServerIsAccessible = true;
                }
            }
            catch (NetworkingException n)
            {
                // Connectivity is checked first: with no connection, every networking error is
                // reported as offline whatever its type.
                var connectivityInfo = await getConnectivityInfo();

                if (!connectivityInfo.Connected)
                {
                    errorMessage = catalog.GetString(
                        "Es besteht derzeit keine Internet-Verbindung. " +
                        "Die Zugangsdaten können nicht überprüft/gespeichert werden.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.NameResolutionFailed)
                {
                    errorMessage = catalog.GetString("Angabe Server/Hostname  ungültig. Sollte auf eine gültige Zaltenex-Adresse zeigen.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.NotFound)
                {
                    errorMessage = catalog.GetString(
                        "Angabe Server/Hostname ist gültig, jedoch konnte das Ziel nicht als Zaltenex erkannt werden.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.Timeout
                    || n.NetworkingErrorType == NetworkingErrorType.NotConnected)
                {
                    errorMessage = catalog.GetString(
                        "Die Verbindung zum Server konnte nicht hergestellt werden. " +
                        "Bitte prüfen Sie die Internet-Verbindung auf Ihrem Gerät.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.Unauthorized2FA)
                {
                    // The exception's Data dictionary can carry a Hint and, when the server asks
                    // for a token, a Json entry with the 2FA parameters.
                    IDictionary d = n.Data;

                    if (d != null && d.Contains("Hint"))
                    {
                        // The hint is matched case-insensitively; a missing hint, a different hint
                        // or a missing Json entry falls back to the exception's own message.
                        if (((string)d["Hint"]).Contains("TwoFactorParameterInfo", StringComparison.OrdinalIgnoreCase))
                        {
                            //server asks for TFA token
                            if (d.Contains("Json"))
                            {
                                string json = (string)d["Json"];
                                JsonSerializerWP7 js = new JsonSerializerWP7();
                                // A new JsonSerializerWP7 parses the body here rather than the
                                // context's Serializer.
                                var response = js.DeserializeObject<WrappedResponse<TwoFactorParameterInfo>>(json);

                                // Shows the 2FA prompt with the same remote data source and app
                                // state; on success the error text is set to empty, so the login
                                // ends as successful.
                                SyncJobBase.Show2FAResult fa = await SyncJobBase.Show2FA(response.data, dataSource, state);
                                if (fa != null && fa.Success == true)
                                {
                                    errorMessage = "";
                                }
                                else
                                {
                                    errorMessage = fa.ErrorMessage;
                                }
                            }
                            else
                            {
                                errorMessage = n.Message;
                            }
                        }
                        else
                        {
                            errorMessage = n.Message;
                        }
                    }
                    else
                    {
                        errorMessage = n.Message;

                    }


                }
                else
                {
                    // Any other networking error type means the host answered but something failed
                    // on the server side.
                    errorMessage = catalog.GetString("Der Zaltenex ist erreichbar, scheint jedoch technischen Problemen zu unterliegen.");
                }
            }
            catch (FormatException)
            {
                // Gets the same invalid-host message as an empty host.
                errorMessage = catalog.GetString("Angabe Server/Hostname ungültig. Sollte die Form demo.server.example o.ä. haben");
            }

            catch (Exception e)
            {
                // Any other exception is reported with its type and message appended, e.g.
                // "<generic text> (Fehler: InvalidOperationException: <message>)".
                errorMessage = String.Format("{0} ({1}: {2})", catalog.GetString("Die Zugangsdaten konnten nicht bestätigt werden."), catalog.GetString("Fehler"), e.GetType().Name + ": " + e.Message);
            }

            result.ErrorMessage = errorMessage;
            // Success depends only on the error text: null, empty or whitespace means success,
            // whatever ServerIsAccessible holds.
            result.Success = string.IsNullOrWhiteSpace(errorMessage);
            return result;
        }

        /// <summary>
        /// Fetches external authentication data for direct office credentials and returns it in
        /// OLoginInfo. Other credential types are refused with a fixed error and ServerIsAccessible
        /// false, without a server call. Error mapping matches CheckLoginAsync, except that a 2FA
        /// demand is reported with the exception message rather than opening the 2FA prompt.
        /// </summary>
        public async Task<CheckLoginResult> GetExternAuthDataAsync(IServerSettings settings)
        {
            CheckLoginResult result = new CheckLoginResult();

            string errorMessage = null;
            var catalog = Catalog;

            if (string.IsNullOrWhiteSpace(settings.Host))
            {
                errorMessage = catalog.GetString("Angabe Server/Hostname ungültig. Sollte die Form demo.server.example o.ä. haben");
                result.ErrorMessage = errorMessage;
                return result;
            }
            try
            {
                Torbeno.Mobile.Data.ZaltenexDataSource dataSource = GetDataSource(settings, RetrievalMode.Remote);

                if (settings.AreDirectOfficeCredentials)
                {
                    Torbeno.OfficeLoginInfo response = await dataSource.GetExternAuthData();
                    // Success here needs AuthData, not the WsItems checked by CheckLoginAsync.
                    if (response == null || response.AuthData == null)
                    {
                        errorMessage = catalog.GetString("Kein Zugriff für mit diesem Login möglich.");
                    }
                    else
                    {
                        result.OLoginInfo = response;
                    }
                    result.ServerIsAccessible = true;
                }
                else
                {
                    // This text bypasses the catalog and Tr.
                    errorMessage = "Not office credentials!";
                    result.ServerIsAccessible = false;
                }
            }
            catch (NetworkingException n)
            {
                var connectivityInfo = await getConnectivityInfo();

                if (!connectivityInfo.Connected)
                {
                    errorMessage = catalog.GetString(
                        "Es besteht derzeit keine Internet-Verbindung. " +
                        "Die Zugangsdaten können nicht überprüft/gespeichert werden.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.NameResolutionFailed)
                {
                    errorMessage = catalog.GetString("Angabe Server/Hostname  ungültig. Sollte auf eine gültige Zaltenex-Adresse zeigen.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.NotFound)
                {
                    errorMessage = catalog.GetString(
                        "Angabe Server/Hostname ist gültig, jedoch konnte das Ziel nicht als Zaltenex erkannt werden.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.Timeout
                    || n.NetworkingErrorType == NetworkingErrorType.NotConnected)
                {
                    errorMessage = catalog.GetString(
                        "Die Verbindung zum Server konnte nicht hergestellt werden. " +
                        "Bitte prüfen Sie die Internet-Verbindung auf Ihrem Gerät.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.Unauthorized2FA)
                {
                    // The exception message goes through the catalog, which returns it unchanged.
                    errorMessage = catalog.GetString(
                        n.Message);
                }
                else
                {
                    errorMessage = catalog.GetString("Der Zaltenex ist erreichbar, scheint jedoch technischen Problemen zu unterliegen.");
                }


            }
            catch (FormatException)
            {
                errorMessage = catalog.GetString("Angabe Server/Hostname ungültig. Sollte die Form demo.server.example o.ä. haben");
            }
            catch (Exception e)
            {
                errorMessage = String.Format("{0} ({1}: {2})", catalog.GetString("Die Zugangsdaten konnten nicht bestätigt werden."), catalog.GetString("Fehler"), e.GetType().Name + ": " + e.Message);
            }
            result.ErrorMessage = errorMessage;
            result.Success = string.IsNullOrWhiteSpace(errorMessage);
            return result;
        }

        /// <summary>
        /// Same flow and error mapping as GetExternAuthDataAsync. The office login info comes from
        /// a POST to getUserOverToken, with the token sent as the accesstoken query parameter.
        /// </summary>
        public async Task<CheckLoginResult> GetUserOverTokenAsync(IServerSettings settings, string token)
        {
            CheckLoginResult result = new CheckLoginResult();

            string errorMessage = null;
            var catalog = Catalog;

            if (string.IsNullOrWhiteSpace(settings.Host))
            {
                errorMessage = catalog.GetString("Angabe Server/Hostname ungültig. Sollte die Form demo.server.example o.ä. haben");
                result.ErrorMessage = errorMessage;
                return result;
            }
            try
            {
                Torbeno.Mobile.Data.ZaltenexDataSource dataSource = GetDataSource(settings, RetrievalMode.Remote);

                if (settings.AreDirectOfficeCredentials)
                {
                    Torbeno.OfficeLoginInfo response = await dataSource.PostAsync<Torbeno.OfficeLoginInfo>("getUserOverToken", "GetUserOverToken.json", getParameters: new UrlParameter[] { new UrlParameter("accesstoken", token) });
                    if (response == null || response.AuthData == null)
                    {
                        errorMessage = catalog.GetString("Kein Zugriff für mit diesem Login möglich.");
                    }
                    else
                    {
                        result.OLoginInfo = response;
                    }
                    result.ServerIsAccessible = true;
                }
                else
                {
                    errorMessage = "Not office credentials!";
                    result.ServerIsAccessible = false;
                }
            }
            catch (NetworkingException n)
            {
                var connectivityInfo = await getConnectivityInfo();

                if (!connectivityInfo.Connected)
                {
                    errorMessage = catalog.GetString(
                        "Es besteht derzeit keine Internet-Verbindung. " +
                        "Die Zugangsdaten können nicht überprüft/gespeichert werden.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.NameResolutionFailed)
                {
                    errorMessage = catalog.GetString("Angabe Server/Hostname  ungültig. Sollte auf eine gültige Zaltenex-Adresse zeigen.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.NotFound)
                {
                    errorMessage = catalog.GetString(
                        "Angabe Server/Hostname ist gültig, jedoch konnte das Ziel nicht als Zaltenex erkannt werden.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.Timeout
                    || n.NetworkingErrorType == NetworkingErrorType.NotConnected)
                {
                    errorMessage = catalog.GetString(
                        "Die Verbindung zum Server konnte nicht hergestellt werden. " +
                        "Bitte prüfen Sie die Internet-Verbindung auf Ihrem Gerät.");
                }
                else if (n.NetworkingErrorType == NetworkingErrorType.Unauthorized2FA)
                {
                    errorMessage = catalog.GetString(
                        n.Message);
                }
                else
                {
                    errorMessage = catalog.GetString("Der Zaltenex ist erreichbar, scheint jedoch technischen Problemen zu unterliegen.");
                }


            }
            catch (FormatException)
            {
                errorMessage = catalog.GetString("Angabe Server/Hostname ungültig. Sollte die Form demo.server.example o.ä. haben");
            }
            catch (Exception e)
            {
                errorMessage = String.Format("{0} ({1}: {2})", catalog.GetString("Die Zugangsdaten konnten nicht bestätigt werden."), catalog.GetString("Fehler"), e.GetType().Name + ": " + e.Message);
            }
            result.ErrorMessage = errorMessage;
            result.Success = string.IsNullOrWhiteSpace(errorMessage);
            return result;
        }
    }


    /// <summary>
    /// Result of the login checks. The constructor starts every field at its failure value, so the
    /// early returns only need to set ErrorMessage.
    /// </summary>
    public class CheckLoginResult
    {
        public string ErrorMessage { get; set; }
        public bool ServerIsAccessible { get; set; }
        public bool Success { get; set; }
        public Torbeno.OfficeLoginInfo OLoginInfo { get; set; }
        public CheckLoginResult()
        {
            ErrorMessage = null;
            ServerIsAccessible = false;
            Success = false;
            OLoginInfo = null;
        }
    }
    /// <summary>
    /// Snapshot of device and app details. CreateDate has no access modifier, so it is private, and
    /// it is stamped with local time on construction.
    /// </summary>
    public class UserSystemInfo
    {
        public string DeviceName { get; set; }
        public string DeviceUserName { get; set; }
        public string DeviceManufacturer { get; set; }

        public string DisplayResolution { get; set; }

        public float? DisplayResolutionDPI { get; set; }

        public string RAMSize { get; set; }
        public string OSVersion { get; set; }
        public string AppVersion { get; set; }

        public string AppVersionNr { get; set; }

        DateTime CreateDate { get; set; }

        public string AndroidID { get; set; }
        public string Platform { get; set; }

        //Nur Android
        public string StorageInternalPath_selfDetected { get; set; }
        public string StorageExternalPath_selfDetected { get; set; }

        public string StoragePathAPI_ExternalStorageDirectory { get; set; }

        public string StoragePathAPI_GetExternalFilesDirNull { get; set; }

        public string SaveOnSDCard { get; set; }

        public string SyncDWGFiles { get; set; }

        public int CapturedImageSize { get; set; }

        public float FontScale { get; set; }
        public string Locale { get; set; }
        /// <summary>
        /// Uses the Android orientation type, so this class builds only where the Android bindings
        /// are referenced.
        /// </summary>
        public Android.Content.Res.Orientation Orientation { get; set; }


        public string BaseFolderPath { get; set;}
        public string AvailableFreeSpaceInternal { get; set; }
        public string AvailableFreeSpaceExternal { get; set; }
        public UserSystemInfo()
        {
            CreateDate = DateTime.Now;
        }
    }
    /// <summary>
    /// Pairs a path with its path type; both are assigned only by the constructor.
    /// </summary>
    public class AppPathInfo
    {
        public string Path { get; private set; }
        public AppPathType PathType { get; private set; }

        public AppPathInfo(string path, AppPathType pathType)
        {
            Path = path;
            PathType = pathType;
        }
    }
}
