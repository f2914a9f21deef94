/*
 * Backs up the space's local state to the server under one sync session key. It first refreshes
 * and saves the user system info, then gathers the space's relative file paths, and adds the NLog
 * log paths captured when the job was built. Each path is uploaded in turn with up to RetryCount
 * attempts. A two-factor refusal stops all remaining uploads. Errors that survive the retries are
 * collected and thrown together at the end. NLog ZIP files are deleted only after a run with no
 * collected errors.
 */
using Cirrious.CrossCore;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Torbeno.Mobile.SyncJobs {
    public class StashSpaceStateSyncJob : SyncJobBase {

        AppContext Context;
        Func<IFileAccess> fileSystemFactory;
        /// <summary>
        /// Starts empty and is filled only by the second constructor, so a job built with the first
        /// one uploads no log files.
        /// </summary>
        List<AppPathInfo> nlogFiles = new List<AppPathInfo>();

        public StashSpaceStateSyncJob(CancellationToken ct, Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Space space, ICatalog catalog, UserSystemInfo usi, AppState state) : 
            base(ct, httpFactory, network, serializer, space, catalog, usi, state) {

        }

        public StashSpaceStateSyncJob(CancellationToken ct, Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Space space, ICatalog catalog, UserSystemInfo usi, AppState appState, Func<IFileAccess> FileSystemFactory, AppContext context) : 
            base(ct, httpFactory, network, serializer, space, catalog, usi, appState) {
            this.Usi = usi;
            this.appState = appState;
            Context = context;
            fileSystemFactory = FileSystemFactory;

            // Log paths are read once at construction, so logs created later are not part of this
            // job's upload.
            nlogFiles = FileSystemFactory().GetNLogFilesPaths();

            // When sending system info is not allowed, the job still gets created and only the
            // device ID is blanked.
            if (!appState.SendSystemInfoToZaltenex) Usi.AndroidID = ""; // Hier kein Abbruch, weil die App sonst nicht gestartet werden kann.
        }

        UserSystemInfo Usi { get; set; }
        AppState appState { get; set; }

        public override Task<bool> IsEnabledAsync() {
            // its fast, so its always enabled
            return Task.FromResult(true);
        }

        /// <summary>
        /// Passes the server's login-check result straight through to the caller.
        /// </summary>
        public async Task<string> CheckServerConnectionAsync() {
            return await OnlineDataSource.CheckLogin();
        }

        public override async Task ExecuteAsync(bool skipNonEssentials) {
            var messages = UserMessages;

            messages.OnNext(Context.Tr("Backup current status", "Sichere aktuellen Stand", "Sauvegarde statut actuel"));

            var online = OnlineDataSource;

            // One session key is fetched per run and is used for every upload in the loop below.
            var ssk = await online.GetSyncSessionKey();

            // A failure while refreshing the system info never stops the backup. The inner try
            // lets the folder lookup fail while the other fields are still saved.
            try
            {
                Usi.SaveOnSDCard = appState.SaveOnSDCard.ToString();
                Usi.SyncDWGFiles = appState.SyncDWGFiles.ToString();
                try
                {
                    Usi.BaseFolderPath = await appState.GetAllSpacesFolders();
                }
                catch(Exception e)
                {
                }
                // A missing image size is recorded as 0.
                Usi.CapturedImageSize = appState.CapturedImageSize.HasValue ? appState.CapturedImageSize.Value : 0;
                await appState.SaveUserSystemInfo(Usi, Space);
            }
            catch (Exception)
            {
            }

            var additionalFiles = new List<string>() { 
                "home.jpg"
            };

            var existingFiles = await Space.GetAllRelativeFilePathsAsync(new HashSet<string> { 
                "previews",
                "remote",
                "files",
                "filesDownload",
                "deletetemp"
            }, additionalFiles);

            // The total shown to the user is counted after this conversion to a case-insensitive
            // set.
            var files = existingFiles.ToSetCaseInsensitive();

            int total = files.Count;

            var combinedPaths = files.Select(p => new AppPathInfo(p, AppPathType.relative)).ToList();

            // All log paths together add one to total, however many there are; e.g. 10 files plus
            // 3 log paths give total 11, while 13 paths are processed.
            if (nlogFiles.Count > 0)
            {
                combinedPaths.AddRange(nlogFiles);
                total++;
            }

            // Collector for errors from individual file uploads
            var errorMessages = new List<string>();

            int index = 0;
            foreach (var relativePath in combinedPaths) {
                index++;
                messages.OnNext(Context.Tr($"Save { index } from { total } files", $"Sichere { index } von { total } Dateien", $"Sauvegarde { index } des fichiers { total }"));
                var retryCounter = 0;
                var success = true;
                var notAuthorized = false; // if notAuthorized = true then break the file upload loop

                // Runs at least once. With RetryCount 3, attempts use retryCounter 0, 1 and 2. An
                // error is recorded only when the third attempt fails, and the earlier failures
                // wait one second before retrying.
                do {
                    success = true;
                    if (retryCounter > 0) {
                        // The retry notice is German only and numbers attempts from 1, so the
                        // second try shows "Versuch 2".
                        messages.OnNext($"Sichere { index } von { total } Dateien. Versuch {retryCounter + 1}");
                    }

                    try {


                        switch (relativePath.PathType) {
                            case AppPathType.relative:
                                // FileTree.json is always posted. Any other relative file that no
                                // longer exists is skipped: continue jumps to the loop condition
                                // with success still true, so the path is neither uploaded nor
                                // reported.
                                if (!relativePath.Path.Equals("FileTree.json", StringComparison.OrdinalIgnoreCase)) {
                                    if (!await Space.Exists2Async(relativePath.Path)) continue;
                                }

                                await online.PostFile(ssk, relativePath.Path);

                                break;
                            case AppPathType.absolute:
                                // Upload errors for absolute (log) paths are logged here and
                                // swallowed, so these uploads are never retried and never reach
                                // errorMessages.
                                try {
                                    await online.PostFileAbsolute(ssk, relativePath.Path, fileSystemFactory());

                                } catch (Exception ex) {
                                    NLog.LogManager.GetLogger("general").Error(ex, "[StashSpaceStateSyncJob]");
                                }

                                break;
                        }
                        
                    } catch (NetworkingException nex) {
                        NLog.LogManager.GetLogger("general").Error(nex, "[StashSpaceStateSyncJob_PostFile] Path:" + relativePath.Path);
                        success = false;
                        // A 2FA rejection ends the retries right away and is always reported,
                        // whatever attempt it happened on.
                        if (nex.NetworkingErrorType == NetworkingErrorType.Unauthorized2FA)
                        {
                            notAuthorized = true;
                            errorMessages.Add(GetUserFacingErrorMessage(nex));
                        }
                        else if (retryCounter == RetryCount - 1) {
                            errorMessages.Add(GetUserFacingErrorMessage(nex));
                        }
                        else {
                            await Task.Delay(1000);
                        }
                    } catch (Exception ex) {
                        NLog.LogManager.GetLogger("general").Error(ex, "[StashSpaceStateSyncJob_PostFile] Path:" + relativePath.Path);
                        success = false;

                        Exception innerException;

                        // An AggregateException with exactly one inner exception is unwrapped, so
                        // the 2FA header check looks at the real cause.
                        if (ex is AggregateException aggr && aggr.InnerExceptions.Count == 1) {
                            // possible Exceptions that occur here are probably: FileNotFoundException, IOException, WebException
                            innerException = aggr.InnerExceptions.Single();
                        } else {
                            innerException = ex;
                        }
                        // A web error counts as a 2FA refusal only when the auth source header
                        // starts with 2fa_; other web errors are retried and reported like any other.
                        if (innerException is WebException web && web.Response is HttpWebResponse response && response.GetResponseHeader("X-Torbeno-Auth-Source").StartsWith("2fa_", StringComparison.OrdinalIgnoreCase)) {
                            notAuthorized = true;
                            errorMessages.Add(GetUserFacingErrorMessage(ex));
                        }
                        else if (retryCounter == RetryCount - 1) {
                            errorMessages.Add(GetUserFacingErrorMessage(ex));
                        }
                        else {
                            await Task.Delay(1000);

                        }
                    }

                } while (!success && ++retryCounter < RetryCount && !notAuthorized);

                // Leaves the file loop, so later paths are not uploaded and the collected 2FA
                // message is thrown below.
                if (notAuthorized) break;
            }

            // Wenn Fehler aufgetreten sind, diese gesammelt als Exception werfen
            if (errorMessages.Any()) {
                // All collected messages are joined with newlines into one exception. It is thrown
                // before DeleteNLogZIPs, so the ZIPs are kept whenever an error was collected.
                throw new InvalidOperationException(
                    "Errors occurred in backup sync step. Errors: "
                    + String.Join("\n", errorMessages)
                    + ".");
            }

            // Reached only when no upload error was collected.
            fileSystemFactory().DeleteNLogZIPs();

            UserMessages.OnNext(Context.Tr("Finished", "Fertig", "Fini"));
        }

        /// <summary>
        /// Builds the German text used in the thrown summary. A WebException caused by an
        /// IOException becomes the connectivity message. Anything else gets the exception type, its
        /// message and any inner message; a missing inner message adds nothing after the comma.
        /// </summary>
        public static string GetUserFacingErrorMessage(Exception ex) {
            // Only a single inner exception is unwrapped; aggregates holding several inner
            // exceptions are described as the aggregate itself.
            if (ex is AggregateException aggr && aggr.InnerExceptions.Count == 1) {
                ex = aggr.InnerExceptions.Single();
            }

            if (ex is WebException web) {
                if (web.InnerException is System.IO.IOException ioex) {
                    return "Vermutlich Konnektivitätsprobleme (" + ioex.Message + ")";
                }

                return "Allgemeiner Fehler (" + web.GetType().Name + ": " + web.Message + ", " + ex.InnerException?.Message + ")";
            }

            return "Allgemeiner Fehler (" + ex.GetType().Name + ": " + ex.Message + ", " + ex.InnerException?.Message + ")";
        }
    }
}
