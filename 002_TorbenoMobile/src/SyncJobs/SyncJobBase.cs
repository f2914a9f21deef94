/*
 * Shared base for sync steps. Its constructor builds two data sources over the same space, one
 * local and one remote, and keeps the serializer, state and catalog for subclasses. Subclasses
 * report through three private Rx subjects, and callers read them only as observables from
 * GetObservables. Subclasses supply ExecuteAsync and IsEnabledAsync. The two-factor helper asks
 * the server for a code, shows the dialog and saves the confirmed parameters against the space's
 * office credential.
 */
using Cirrious.CrossCore;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Torbeno.Mobile.SyncJobs
{
    public abstract class SyncJobBase
    {
        /// <summary>
        /// Subclasses push values with OnNext, and callers receive them only through
        /// GetObservables.
        /// </summary>
        protected readonly Subject<double> Progress = new Subject<double>();
        protected readonly Subject<string> UserMessages = new Subject<string>();
        protected readonly Subject<string> ConsoleMessages = new Subject<string>();

        protected readonly ZaltenexDataSource OfflineDataSource;
        protected readonly ZaltenexDataSource OnlineDataSource;
        protected readonly AppState State;
        protected readonly ITextSerializer Serializer;
        protected readonly Space Space;
        protected readonly ICatalog Catalog;
        readonly CancellationToken ct;
        /// <summary>
        /// Subclasses use this as the total number of attempts per upload, not as the number of
        /// extra retries.
        /// </summary>
        public readonly int RetryCount = 3;

        public SyncJobBase(CancellationToken ct, Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Space space, ICatalog catalog, UserSystemInfo usi, AppState state) {
            this.ct = ct;
            // The two data sources get identical arguments and differ only in RetrievalMode: local
            // versus remote.
            OfflineDataSource = new ZaltenexDataSource(httpFactory, network, serializer, space, RetrievalMode.Local, usi, state);
            OnlineDataSource = new ZaltenexDataSource(httpFactory, network, serializer, space, RetrievalMode.Remote, usi, state);
            Serializer = serializer;
            Space = space;
            State = state;
            Catalog = catalog;
        }

        public string Title { get; set; }
        protected CancellationToken Ct { get { return ct; } }

        public abstract Task ExecuteAsync(bool skipNonEssentials);
        public abstract Task<bool> IsEnabledAsync();

        /// <summary>
        /// AsObservable hides the subjects, so consumers can subscribe but cannot push values. Each
        /// call wraps the same three subjects.
        /// </summary>
        public SyncJobProgress GetObservables() => new SyncJobProgress(Progress.AsObservable(), UserMessages.AsObservable(), ConsoleMessages.AsObservable());

        public async Task<Show2FAResult> Show2FA(TwoFactorParameterInfo tfpi)
        {
            return await SyncJobBase.Show2FA(tfpi, OnlineDataSource, State);
        }

        /// <summary>
        /// Static, so code outside a job can run the dialog with its own data source and state.
        /// </summary>
        public static async Task<Show2FAResult> Show2FA(TwoFactorParameterInfo tfpi, ZaltenexDataSource onlineDataSource, AppState state)
        {
            try {
                // Without an office credential for this space, no code is requested and a failed
                // result is returned.
                var officeCred = onlineDataSource.GetOfficeCredentialForThisSpace();
                if (officeCred != null) {
                    var tfpiNew = await onlineDataSource.requestTwoFactorCode(tfpi);
                    // A null code request is turned into a failed result with a fixed German
                    // message and no dialog.
                    if (tfpiNew != null) {
                        var res = await Mvx.Resolve<IDialogService>().Show2FADialog("", "", onlineDataSource, tfpiNew);
                        if (res.Success) {
                            // The confirmed two-factor parameters are saved against the office
                            // credential found at the start of this method.
                            await state.Save2FA(res.TFPI, officeCred);

                            return new Show2FAResult(true, "");
                        } else {
                            return new Show2FAResult(false, res.ErrorMessage);
                        }
                    } else {
                        return new Show2FAResult(false, "Fehler bei der Anfrage von Code für Zwei-Faktor-Authentifizierung.");
                    }
                } else {
                    return new Show2FAResult(false, "Kein Büro-Login.");
                }
            } catch (Exception e) {
                // Every exception inside the try is logged to the "2FA_Error" logger and returned
                // as a failed result with its message, so callers get a result instead of an
                // exception.
                NLog.LogManager.GetLogger("2FA_Error").Error(e, "[Show2FA] Error: " + e.Message + " " + e.StackTrace);
                return new Show2FAResult(false, e.Message);
            }            
        }

        /// <summary>
        /// ErrorMessage is empty when Success is true.
        /// </summary>
        public class Show2FAResult
        {
            public bool Success { get; }
            public string ErrorMessage { get; }

            public Show2FAResult(bool success, string error)
            {
                this.Success = success;
                this.ErrorMessage = error;
            }
        }
    }
}
