/*
 * Fetches the project's home-screen data from the server and stores the long project name in the
 * current settings. It then downloads the project picture and logo when the server names them, and
 * loads the member list. Steps run strictly in order, and each one first posts a translated status
 * line to UserMessages. Both image downloads push their percentages into the shared Progress
 * subject. A null home-screen response aborts the job with AuthenticationException. A missing user
 * list only shows a warning dialog, and the job still finishes.
 */
using Cirrious.CrossCore;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;
using System;
using System.Net.Http.Handlers;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using System.Timers;

namespace Torbeno.Mobile.SyncJobs {
    public class SpaceInfoSyncJob : SyncJobBase {

        /// <summary>
        /// Supplies the Tr lookups used for the English, German and French status lines, so both
        /// constructors must set it before ExecuteAsync runs.
        /// </summary>
        AppContext Context;

        public SpaceInfoSyncJob(CancellationToken ct, Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Space space, ICatalog catalog, UserSystemInfo usi, AppContext context) :
            base(ct, httpFactory, network, serializer, space, catalog, usi, context.State) {
            this.appState = context.State;
            Context = context;
        }

        /// <summary>
        /// Unlike the other constructor, this one keeps usi in this class too and takes appState
        /// directly; the first constructor takes appState from the context.
        /// </summary>
        public SpaceInfoSyncJob(CancellationToken ct, Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Space space, ICatalog catalog, UserSystemInfo usi, AppState appState, AppContext context) : 
            base(ct, httpFactory, network, serializer, space, catalog, usi, appState) {
            this.Usi = usi;
            this.appState = appState;
            Context = context;

        }
        UserSystemInfo Usi { get; set; }
        AppState appState { get; set; }

        public override Task<bool> IsEnabledAsync() {
            // its fast, so its always enabled
            return Task.FromResult(true);
        }

        public override async Task ExecuteAsync(bool skipNonEssentials) {
            UserMessages.OnNext(Catalog.GetString(""));
            UserMessages.OnNext(Context.Tr("Get project information", "Hole Projektinformationen", "Charger informationsdu projet"));
            var info = await OnlineDataSource.GetHomeScreenInfo();
            // A null response is reported as an authentication failure, and nothing after this
            // point runs.
            if (info == null) throw new AuthenticationException();
            // Only the workspace name is changed on the current settings, and the settings are
            // then written back through SaveCredentials.
            var s = appState.GetCurrentSettings();
            s.WsName = info.ProjNameLong;
            await appState.SaveCredentials(s);

            // The picture is downloaded only when the server reports a non-blank file name; the
            // stored extension is ".jpg".
            if (!string.IsNullOrWhiteSpace(info.FileName))
            {
                UserMessages.OnNext(Context.Tr("Get project picture", "Hole Projektbild", "Charger image du projet"));
                await OnlineDataSource.EnsureHomeScreenImageAsync(".jpg", os => {
                    os.Received.Subscribe(e => {
                        // Percentages become fractions for the shared Progress stream, e.g. 45
                        // becomes 0.45.
                        Progress.OnNext(e.ProgressPercentage / 100d);
                    });
                });
            }

            if (!string.IsNullOrWhiteSpace(info.LogoFileName))
            {
                // The logo uses ".png" and reports to the same Progress subject, so progress
                // starts again from the logo's own percentages.
                await OnlineDataSource.EnsureHomeScreenLogoImageAsync(".png", os =>
                {
                    os.Received.Subscribe(e =>
                    {
                        Progress.OnNext(e.ProgressPercentage / 100d);
                    });
                });
            }

            UserMessages.OnNext(Context.Tr("Get member list", "Hole Mitgliederliste", "Charger liste des membres"));
            var u = await OnlineDataSource.GetUsersInfo();
            // A response without users is handled as a likely credentials problem: the user is
            // warned, but no exception is thrown.
            if(u.Users == null)
            {
                ShowSettingsWarning();
            }

            UserMessages.OnNext(Context.Tr("Finished", "Fertig", "Fini"));
        }

        /// <summary>
        /// Static, so other code can show the same dialog without a job instance. The German text
        /// says the access data seems wrong, and that office credentials cannot be used for a
        /// project login.
        /// </summary>
        public static void ShowSettingsWarning()
        {

            MessageBox.Show("Ihre Zugangsdaten scheinen nicht zu stimmen. Bitte überprüfen Sie Ihre Eingaben in den Einstellungen. Es kann auch sein, dass sie Bürozugangsdaten für einen Projektzugang verwendet haben. Solche Zugänge können Sie nur über die Auswahl in der Projektliste hinzufügen.");
        }

    }
}
