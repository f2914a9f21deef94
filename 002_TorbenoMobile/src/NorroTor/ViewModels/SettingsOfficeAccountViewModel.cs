/*
 * Backs an Android settings screen where the user enters an office server's host, user name and
 * password, then checks, saves or logs out. Each change of Host starts a cancellable backend query
 * for that host's authentication setup, and each change of UserName matches the name's suffix
 * against that setup to decide whether the password field gives way to browser sign-in. Save and
 * check run either a browser authentication through the dialog service or a plain login check
 * through the context, and store credentials in State. _padlock guards _cts and
 * _authenticationSetup, which both the property-changed handler and background continuations
 * touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.ViewModels;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.MvvmCross.Droid.Views;
using System.Windows;
using Cirrious.MvvmCross.Plugins.JsonLocalization;
using NLog;
using Torbeno;
using Torbeno.Mobile.Core;
using ServiceStack.Text;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class SettingsOfficeAccountViewModel : AccountViewModelBase
    {
        string _Host;
        string _UserName;
        string _Password;
        /// <summary>
        /// Raw flag only; the HidePasswordField getter also masks it with
        /// State.DisableBrowserAuthentication.
        /// </summary>
        bool _HidePasswordField;
        Visibility _LogoutButtonVisibility;

        /// <summary>
        /// Written as a side effect of reading SavedOfficeCredentials and read by
        /// OfficeListVisibility, so it reflects the most recent read of that list.
        /// </summary>
        int SavedOfficeCredentialsCount;

        /// <summary>
        /// Guards _cts and _authenticationSetup, which are written from continuations that may run
        /// off the main thread.
        /// </summary>
        readonly object _padlock = new object();

        /// <summary>
        /// Source for the setup query in flight; each new host cancels and disposes it, so only the
        /// newest query keeps an uncancelled token.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// Skips repeat queries for an unchanged host; RefreshOfficeList resets it to "" so the
        /// same host is queried again.
        /// </summary>
        string _lastCheckedHost;
        AuthenticationSetup _authenticationSetup;
        NLog.Logger _logger;

        public SettingsOfficeAccountViewModel(AppContext context, IFragmentNavigationService navigation) : base(context, navigation)
        {
            _logger = NLog.LogManager.GetLogger("general");
            // This empty setup reports browser authentication as unavailable, so CanSkipPassword
            // returns false until a query succeeds; the failure paths restore the same value.
            _authenticationSetup = new AuthenticationSetup() { IsBrowserAuthenticationAvailable = false, AuthenticationOptions = new List<AuthenticationOption>() };
            // Below Android M, browser authentication is switched off and persisted once; the flag
            // check keeps later constructions from saving again.
            if (Build.VERSION.SdkInt < BuildVersionCodes.M && !State.DisableBrowserAuthentication)
            {
                State.DisableBrowserAuthentication = true;
                // Await is crucial for the execution order
                Task.Run(async () => await State.Save()).Wait();
            }

            // Subscribing before SetCurrentCredetials means loading a stored Host already starts
            // the first setup query.
            PropertyChanged += SettingsOfficeAccountViewModel_PropertyChangedAsync;
            LogoutButtonVisibility = Visibility.Collapsed;
            SetCurrentCredetials();
        }

        /// <summary>
        /// Event handlers must return void, so this wrapper only awaits the Task-returning
        /// implementation that holds the logic.
        /// </summary>
        async void SettingsOfficeAccountViewModel_PropertyChangedAsync(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            await SettingsOfficeAccountViewModel_PropertyChangedImplAsync(sender, e);
        }

        async Task SettingsOfficeAccountViewModel_PropertyChangedImplAsync(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Update password OFF/ON marker
            if (e.PropertyName == nameof(UserName))
            {
                // With browser authentication disabled, the HidePasswordField getter returns false
                // anyway, so no matching is needed.
                if (State.DisableBrowserAuthentication)
                    return;

                bool skipPassword;
                lock (_padlock)
                {
                    // Get the skip-password false/true value
                    skipPassword = CanSkipPassword(_authenticationSetup);
                }
                HidePasswordField = skipPassword;
            }

            if (e.PropertyName == nameof(Host))
            {
                if (State.DisableBrowserAuthentication)
                    return;

                // ConfigureAwait(false) lets the rest of the query run off the main thread, which
                // is why UI updates there go through InvokeOnMainThread.
                await UpdateAuthenticationSetupAsync(Host).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Turns the host into an authority only to decide whether a query is worth running,
        /// cancels any earlier query, fetches the setup for the raw host, and stores it and updates
        /// the password field only if no newer host superseded this call. Failures fall back to the
        /// empty setup.
        /// </summary>
        async Task UpdateAuthenticationSetupAsync(string host)
        {
            // _lastCheckedHost is set before querying, so repeated notifications for the same
            // value do not start duplicate queries.
            if (_lastCheckedHost == host) return;

            _lastCheckedHost = host;
            try
            {
                string authority;
                if (!string.IsNullOrWhiteSpace(host))
                {
                    if (host.Contains("//"))
                    {
                        // Already contains a scheme like http:// or https://
                        var candidate = host;
                        if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
                            authority = candidate;
                        else
                            authority = null;
                    }
                    else if (!new UriHostNameType[] { UriHostNameType.Basic, UriHostNameType.Unknown }.Contains(Uri.CheckHostName(host)))
                    {
                        var candidate = "https://" + host;
                        if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
                            authority = candidate;
                        else
                            authority = null;
                    }
                    else
                        authority = null;
                }
                else
                    authority = null;

                // A null authority starts no query and leaves the setup and the password field as
                // they were.
                if (authority != null)
                {
                    CancellationTokenSource cts;
                    // Cancel, dispose and replace happen under one lock so two concurrent calls
                    // cannot both keep a live source.
                    lock (_padlock)
                    {
                        // Cancel previous call
                        if (_cts != null)
                        {
                            _cts.Cancel();
                            _cts.Dispose();
                            _cts = null;
                        }
                        // Create new cts
                        cts = new CancellationTokenSource();
                        _cts = cts;
                    }

                    // This call's token; it becomes cancelled as soon as a newer host replaces the
                    // source.
                    var cancellationToken = _cts.Token;
                    try
                    {
                        // Call backend
                        var authenticationSetup = await GetAuthenticationSetupAsync(host, cancellationToken).ConfigureAwait(false);

                        // _cts is cleared only if it is still this call's source, since a newer
                        // call may already own it. The result is stored only when not cancelled,
                        // so a late answer for an older host cannot overwrite a newer one.
                        lock (_padlock)
                        {
                            if (_cts == cts)
                                _cts = null;
                            cts.Dispose();

                            if (!cancellationToken.IsCancellationRequested)
                                _authenticationSetup = authenticationSetup;
                        }

                        // Property bindings must be updated on the main thread, and after
                        // ConfigureAwait(false) this code may be on a pool thread.
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            // Get skip-password false/true value
                            var skipPassword = CanSkipPassword(authenticationSetup);
                            // Set value on main thread
                            InvokeOnMainThread(() => HidePasswordField = skipPassword);
                            // Update last checked host now: Everything worked
                            _lastCheckedHost = host;
                        }
                    }
                    catch (Exception e)
                    {
                        // Same ownership rule for _cts as on success; the setup falls back to the
                        // empty one, so CanSkipPassword answers false.
                        lock (_padlock)
                        {
                            if (_cts == cts)
                                _cts = null;
                            cts.Dispose();

                            _authenticationSetup = new AuthenticationSetup() { IsBrowserAuthenticationAvailable = false, AuthenticationOptions = new List<AuthenticationOption>() };
                        }

                        // Logging is skipped when the call was superseded, so cancelled queries do
                        // not produce warnings.
                        if (!cancellationToken.IsCancellationRequested)
                            _logger.Warn(e, $@"Failed to fetch authentication setup for host: ""{authority}"".");

                        // The password field is shown again so the user can enter a password.
                        InvokeOnMainThread(() => HidePasswordField = false);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when normalising the host throws; the setup is reset and the raw host
                // value is logged.
                lock (_padlock)
                {
                    _authenticationSetup = new AuthenticationSetup() { IsBrowserAuthenticationAvailable = false, AuthenticationOptions = new List<AuthenticationOption>() };
                }

                _logger.Warn(e, $@"Failed to process host value: ""{host}""");
            }
        }

        /// <summary>
        /// Queries with blank user name and password against the "office" project in remote mode,
        /// using the host text as given, not the derived authority.
        /// </summary>
        async Task<AuthenticationSetup> GetAuthenticationSetupAsync(string host, CancellationToken cancellationToken)
        {
            var serverSettings = new ServerSettings
            {
                Host = host,
                UserName = "",
                Password = "",
                ProjectName = "office"
            };

            var dataSource = Context.GetDataSource(serverSettings, RetrievalMode.Remote);
            return await dataSource.GetAuthenticationSetupAsync("office", cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// True only when browser authentication is available and the trimmed, null-safe user name
        /// ends with any option's RequiredUserNameSuffix, ignoring case. An empty option list gives
        /// false, while an empty suffix matches every name.
        /// </summary>
        bool CanSkipPassword(AuthenticationSetup authenticationSetup)
        {
            if (!authenticationSetup.IsBrowserAuthenticationAvailable)
                // No OIDC option available
                return false;

            var userName = (UserName ?? "").Trim();

            // Test all OIDC auth settings
            return authenticationSetup.AuthenticationOptions.Any(ao => userName.EndsWith(ao.RequiredUserNameSuffix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The setter notifies even when the value is unchanged; the handler then relies on
        /// _lastCheckedHost to avoid a repeat query.
        /// </summary>
        public string Host
        {
            get { return _Host; }
            set
            {
                _Host = value;
                NotifyOfPropertyChange(() => Host);
            }
        }

        /// <summary>
        /// Each change makes the handler re-run suffix matching against the current setup.
        /// </summary>
        public string UserName
        {
            get { return _UserName; }
            set
            {
                _UserName = value;
                NotifyOfPropertyChange(() => UserName);
            }
        }

        public string Password
        {
            get { return _Password; }
            set
            {
                _Password = value;
                NotifyOfPropertyChange(() => Password);
            }
        }

        public string UserHint { get { return context.Tr("", "z.B. testarchitekt", "par ex. testarchitekt"); } }
        public string HostHint { get { return context.Tr("", "z.B. buero.officeserver.example", "par ex. buero.officeserver.example"); } }

        /// <summary>
        /// The getter returns false whenever browser authentication is disabled, whatever the
        /// stored flag. The setter also notifies userVisibility and pwdVisibility, since both
        /// derive from it for binding.
        /// </summary>
        public bool HidePasswordField
        {
            get { return !State.DisableBrowserAuthentication && _HidePasswordField; }
            set
            {
                _HidePasswordField = value;
                NotifyOfPropertyChange(() => HidePasswordField);
                NotifyOfPropertyChange(() => userVisibility);
                NotifyOfPropertyChange(() => pwdVisibility);
            }
        }

        public Visibility LogoutButtonVisibility
        {
            get { return _LogoutButtonVisibility; }
            set
            {
                _LogoutButtonVisibility = value;
                NotifyOfPropertyChange(() => LogoutButtonVisibility);
            }
        }

        /// <summary>
        /// Builds a new collection on every read from stored logins that are not deleted, not the
        /// current office settings, and marked as direct office credentials. Each item gets
        /// RefreshOfficeList as its callback. Reading it also updates SavedOfficeCredentialsCount
        /// and notifies OfficeListVisibility.
        /// </summary>
        public BindableCollection<SpaceListItemViewModel> SavedOfficeCredentials
        {
            get
            {
                var spaceAdministration = new SpaceAdministration(Context);

                var savedOfficeCredentials =
                    State.KnownServerLogins.Where(o => !o.IsDeleted && !o.IsCurrentOfficeSettings && o.AreDirectOfficeCredentials).ToList().
                    Select(
                        c => new SpaceListItemViewModel(Context, null, gcn, spaceAdministration, c, RefreshOfficeList)
                    );

                SavedOfficeCredentialsCount = savedOfficeCredentials.Count();
                NotifyOfPropertyChange(() => OfficeListVisibility);

                return new BindableCollection<SpaceListItemViewModel>(savedOfficeCredentials);
            }
        }

        /// <summary>
        /// Clearing _lastCheckedHost lets the reloaded Host start a fresh setup query even if its
        /// text is unchanged.
        /// </summary>
        void RefreshOfficeList()
        {
            _lastCheckedHost = "";
            NotifyOfPropertyChange(() => SavedOfficeCredentials);
            SetCurrentCredetials();
        }

        /// <summary>
        /// Depends on the count from the most recent read of SavedOfficeCredentials, so it only
        /// changes after the list is read again.
        /// </summary>
        public Visibility OfficeListVisibility
        {
            get { return SavedOfficeCredentialsCount > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility userVisibility
        {
            get
            {
                return Visibility.Visible;
            }
        }

        public Visibility pwdVisibility
        {
            get
            {
                if (!HidePasswordField)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }


        /// <summary>
        /// If nothing is stored, the fields stay untouched. UserName is set before Host, so the
        /// name is matched against the setup already held, then Host starts the query. The password
        /// field is pre-hidden unless browser authentication is disabled, until the query's result
        /// decides.
        /// </summary>
        void SetCurrentCredetials()
        {
            var ocs = context.State.GetOfficeCredentials();
            // Populate fields
            if (ocs != null)
            {
                UserName = ocs.UserName;
                Password = ocs.Password;
                Host = ocs.Host;
                // Special treatment, depending on OIDC availability
                HidePasswordField = !State.DisableBrowserAuthentication;

                SetLogoutButtonVisibility(ocs);
            }
        }

        /// <summary>
        /// The logout button shows only when there is both a non-blank identity token and
        /// authentication settings to log out against.
        /// </summary>
        void SetLogoutButtonVisibility(ServerSettings current)
        {
            LogoutButtonVisibility = !string.IsNullOrWhiteSpace(current.IdentityToken) && current.AuthenticationSettings != null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// After saving, the list and its visibility are re-notified so newly stored credentials
        /// are rebuilt.
        /// </summary>
        async void saveButton_Click(object sender, EventArgs e)
        {
            await Save();
            NotifyOfPropertyChange(() => SavedOfficeCredentials);
            NotifyOfPropertyChange(() => OfficeListVisibility);
        }

        /// <summary>
        /// Trims Host, which may start a setup query, then takes one of two paths. With external
        /// authentication it picks an option, runs browser sign-in and stores the tokens. Otherwise
        /// it checks the login with the password and stores on success. Every outcome ends in
        /// Message and CheckErrorText.
        /// </summary>
        public async Task Save()
        {
            if (Host != null)
                Host = Host.Trim();

            var currCred = context.State.GetOfficeCredentials();
            var enteredCred = GetCurrentlyEnteredCredentials();
            // ExternAuth is true when the password field was hidden, or when
            // GetCurrentlyEnteredCredentials returned the stored settings with that flag.
            if (enteredCred.ExternAuth)
            {
                // Try to find AuthenticationSettings
                var userName = enteredCred.UserName;
                AuthenticationSetup authenticationSetup;
                try
                {
                    // A fresh setup is fetched without cancellation; the cached
                    // _authenticationSetup is used only if this call throws.
                    authenticationSetup = await GetAuthenticationSetupAsync(Host, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    authenticationSetup = _authenticationSetup;
                    _logger.Warn(e, $"Failed to retrieve authentication setup for host {Host} and user {userName}.");
                }
                // No match is an error and one match is used directly. With several matches, they
                // are grouped by ClientId@Authority ignoring case. Example: suffixes
                // "@example.org" and "example.org" with the same client and authority form one
                // group, so the first option is used; two different clients are reported as
                // ambiguous.
                var candidates = GetMatchingAuthenticationOptions(userName, authenticationSetup);
                AuthenticationOption authenticationOption;
                if (candidates.Count == 0)
                {
                    _logger.Warn($"Got no matching candidates for host {Host} and user {userName}. Setup:\n{Context.Serializer.SerializeObject(authenticationSetup)}");
                    CheckErrorText = "Bei diesem Benutzer ist eine Passworteingabe erforderlich";
                    Message = "";
                    authenticationOption = null;
                }
                else if (candidates.Count == 1)
                    authenticationOption = candidates.Single();
                else
                {
                    var cidGroups = candidates
                        .GroupBy(ao => ao.ClientId + "@" + ao.Authority, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    _logger.Warn($"Got multiple matching candidates for host {Host} and user {userName}. Setup:\n{Context.Serializer.SerializeObject(authenticationSetup)}");

                    if (cidGroups.Count == 1)
                        authenticationOption = candidates.First();
                    else
                    {
                        CheckErrorText = "Authentifizierungsdaten sind nicht eindeutig";
                        Message = "";
                        authenticationOption = null;
                    }
                }

                // Without a chosen option, nothing is authenticated or stored.
                if (authenticationOption == null)
                {
                    if (CheckErrorText == null)
                        CheckErrorText = "Authentifizierungsdaten fehlen";
                    return;
                }

                enteredCred.AuthenticationSettings = authenticationOption;
                // Browser sign-in through the dialog service from the Mvx container; a null result
                // or a non-empty Error counts as failure.
                var authRes = await Mvx.Resolve<Core.IDialogService>().WebAuthenticateAsync(enteredCred.AuthenticationSettings);

                if (authRes != null && string.IsNullOrEmpty(authRes.Error))
                {
                    var at = authRes.AccessToken;
                    var rt = authRes.RefreshToken;
                    var it = authRes.IdentityToken;

                    enteredCred.AccessToken = at;
                    enteredCred.RefreshToken = rt;
                    enteredCred.IdentityToken = it;

                    // Stored only when nothing is stored yet or the Id differs. The stored copy is
                    // then re-read so later steps work on what State holds.
                    if (currCred == null || currCred.Id != enteredCred.Id)
                    {
                        // Store settings, but leave checking for later...
                        await Context.State.SaveOfficeCredentials(enteredCred);
                        // Retrieve official credentials as they were stored
                        enteredCred = context.State.GetOfficeCredentials();
                    }

                    // Set IdentityToken anyway (may be in changed credentials anyway)
                    enteredCred.IdentityToken = authRes.IdentityToken;
                    // The button now follows the identity token that was just received.
                    SetLogoutButtonVisibility(enteredCred);

                    CheckErrorText = "";
                    Message = "Zugangsdaten wurden gespeichert." + System.Environment.NewLine + "Gehen Sie zurück zu ''Einstellungen'' und rufen Sie die Projektliste ab.";
                }
                else
                {
                    Message = "";

                    CheckErrorText = authRes != null ? "Speichervorgang nicht erfolgreich: " + authRes.Error : "Speichervorgang nicht erfolgreich: Bitte überprüfen Sie eingegebenen Zugangsdaten.";
                }
            }
            else
            {
                // The password path keeps no identity token, so logout is hidden.
                LogoutButtonVisibility = Visibility.Collapsed;
                var loginResult = await context.CheckLoginAsync(enteredCred);
                if (loginResult.Success)
                {
                    // Re-stored when nothing is stored, the Id differs, or the authentication
                    // settings differ; otherwise the existing entry is kept.
                    if (currCred == null || currCred.Id != enteredCred.Id || currCred.AuthenticationSettings != enteredCred.AuthenticationSettings)
                    {
                        await Context.State.SaveOfficeCredentials(enteredCred);
                    }

                    CheckErrorText = "";
                    Message = "Zugangsdaten wurden gespeichert." + System.Environment.NewLine + "Gehen Sie zurück zu ''Einstellungen'' und rufen Sie die Projektliste ab.";
                }
                else
                {
                    Message = "";
                    if (loginResult.ServerIsAccessible)
                        Message = "Der Server wurde gefunden.";
                    CheckErrorText = "Nicht gespeichert: " + loginResult.ErrorMessage;
                }
            }
        }

        /// <summary>
        /// Unlike CanSkipPassword, the user name is not trimmed here and matching uses
        /// current-culture case-insensitivity.
        /// </summary>
        static List<AuthenticationOption> GetMatchingAuthenticationOptions(string userName, AuthenticationSetup setup)
        {
            return setup
                .AuthenticationOptions
                .Where(ao => userName.EndsWith(ao.RequiredUserNameSuffix, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
        }

        async void checkButton_Click(object sender, EventArgs e)
        {
            await checkCurrentOfficeCredentials();
        }
        /// <summary>
        /// Only verifies credentials and stores nothing. The external path needs authentication
        /// settings carried over from stored credentials; a matching stored entry is used to decide
        /// logout visibility.
        /// </summary>
        async Task checkCurrentOfficeCredentials()
        {
            var enteredCred = GetCurrentlyEnteredCredentials();
            if (enteredCred.ExternAuth)
            {
                if (enteredCred.AuthenticationSettings == null)
                {
                    CheckErrorText = "Fehlende Auth.information. Bitte speichern Sie die Zugangsdaten noch einmal.";
                    Message = "";
                    return;
                }
                var authRes = await Mvx.Resolve<Core.IDialogService>().WebAuthenticateAsync(enteredCred.AuthenticationSettings);

                if (authRes != null && string.IsNullOrEmpty(authRes.Error))
                {
                    var current = context.State.GetOfficeCredentials();
                    if (current != null && current.Host == enteredCred.Host && current.UserName == enteredCred.UserName)
                        enteredCred = current;
                    SetLogoutButtonVisibility(enteredCred);

                    CheckErrorText = "";
                    Message = "Zugangsdaten sind korrekt.";
                }
                else
                {
                    Message = "";

                    CheckErrorText = authRes != null ? "Prüfung nicht erfolgreich: " + authRes.Error : "Prüfung nicht erfolgreich: Bitte überprüfen Sie eingegebenen Zugangsdaten.";
                }
            }
            else
            {
                var loginResult = await context.CheckLoginAsync(enteredCred);
                if (loginResult.Success)
                {
                    CheckErrorText = "";
                    Message = "Zugangsdaten sind korrekt.";
                }
                else
                {
                    if (loginResult.ServerIsAccessible)
                        Message = "Der Server wurde gefunden.";
                    CheckErrorText = "Prüfung nicht erfolgreich: " + loginResult.ErrorMessage;
                }
            }
        }

        /// <summary>
        /// Trimming Host fires PropertyChanged, which may start a setup query. When the stored
        /// credentials hold an access key, the password is blank, and host and user are unchanged,
        /// the stored object itself is returned, so callers set tokens on that instance. Otherwise
        /// it returns new settings whose ExternAuth mirrors HidePasswordField and which carry
        /// stored authentication settings only while the field is hidden.
        /// </summary>
        protected override ServerSettings GetCurrentlyEnteredCredentials()
        {
            if (Host != null)
                Host = Host.Trim();

            var ocs = context.State.GetOfficeCredentials();

            if ( // User has an AccessKey instead of a password
                ocs != null && !string.IsNullOrWhiteSpace(ocs.AccessKey) && string.IsNullOrWhiteSpace(Password) &&
                // User still has not changed server address ...
                ocs.Host == Host &&
                // ... and username
                ocs.UserName == UserName
                )
            {
                return ocs;
            }

            // User has either changed server address...
            return new ServerSettings
            {
                Host = Host ?? "",
                UserName = UserName ?? "",
                Password = Password ?? "",
                ExternAuth = HidePasswordField,
                ProjectName = "office",
                IsCurrentOfficeSettings = true,
                AuthenticationSettings = HidePasswordField ? ocs?.AuthenticationSettings : null
            };
        }

        /// <summary>
        /// A new MvxCommand is created on each read of these properties.
        /// </summary>
        public ICommand SaveCommand { get { return new MvxCommand(SaveAndroid); } }
        async void SaveAndroid()
        {
            await Save();
        }

        public ICommand CheckCommand { get { return new MvxCommand(CheckAndroid); } }
        public ICommand LogoutCommand { get { return new MvxCommand(LogoutAsync); } }
        async void CheckAndroid()
        {
            checkCurrentOfficeCredentials();
        }

        async void LogoutAsync()
        {
            await LogoutInternalAsync();
        }

        /// <summary>
        /// Each precondition failure sets the same error text and returns: stored credentials with
        /// authentication settings, fields that match the stored user and host, and a non-blank
        /// identity token.
        /// </summary>
        async Task LogoutInternalAsync()
        {
            Message = "";
            var ocs = context.State.GetOfficeCredentials();

            if (ocs == null || ocs.AuthenticationSettings == null)
            {
                CheckErrorText = "Logout nicht möglich";
                return;
            }

            var enteredCred = GetCurrentlyEnteredCredentials();
            if (ocs.UserName != enteredCred.UserName || ocs.Host != enteredCred.Host)
            {
                CheckErrorText = "Logout nicht möglich";
                return;
            }

            if (string.IsNullOrWhiteSpace(ocs.IdentityToken))
            {
                CheckErrorText = "Logout nicht möglich";
                return;
            }

            var result = await Mvx.Resolve<Core.IDialogService>().WebLogoutAsync(ocs.AuthenticationSettings, ocs.IdentityToken);

            // The logout result is only logged; the steps below run whatever it says.
            _logger.Info($"OIDC logout result:\n{Context.Serializer.SerializeObject(result)}");

            // Tokens are cleared and saved, which hides the logout button through
            // SetLogoutButtonVisibility.
            ocs.IdentityToken = null;
            ocs.AccessToken = null;
            ocs.RefreshToken = null;
            await context.State.SaveOfficeCredentials(ocs);
            SetLogoutButtonVisibility(ocs);
            Message = $"Logout abgeschlossen";
        }
    }
}
