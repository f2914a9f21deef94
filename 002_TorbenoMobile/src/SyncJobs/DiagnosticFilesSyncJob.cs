/*
 * Sync step that uploads the app's log files to the server. It gets one sync session key and posts
 * each log file path with a file-access instance from the injected factory. Upload failures are
 * collected instead of stopping the loop, and they are raised together as one exception at the
 * end. The list of log files is read once, in the constructor that receives the file-access
 * factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Handlers;
using System.Threading;
using System.Threading.Tasks;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;
using PageFiles.Tree;
using System.Reactive.Subjects;
using System.Collections.Concurrent;
using System.Reactive.Concurrency;


namespace Torbeno.Mobile.SyncJobs
{
    public class DiagnosticFilesSyncJob : SyncJobBase
    {
        private Func<IFileAccess> fileSystemFactory;
        /// <summary>
        /// This overload sets neither the factory nor the list, so logFiles stays empty and
        /// ExecuteAsync uploads nothing and never calls the factory.
        /// </summary>
        public DiagnosticFilesSyncJob(
            CancellationToken ct, 
            Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, 
            INetworking network, 
            ITextSerializer serializer, 
            Space space, 
            ICatalog catalog, 
            UserSystemInfo usi, 
            AppState state)
            : base(ct, httpFactory, network, serializer, space, catalog, usi, state)
        {
           
        }

        public DiagnosticFilesSyncJob(
            CancellationToken ct,
            Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory,
            INetworking network,
            ITextSerializer serializer,
            Space space,
            ICatalog catalog,
            UserSystemInfo usi,
            AppState appState,
            Func<IFileAccess> FileSystemFactory)
            : base(ct, httpFactory, network, serializer, space, catalog, usi, appState)
        {
            this.Usi = usi;
            this.appState = appState;
            fileSystemFactory = FileSystemFactory;
            // The paths are captured at construction, so log files created afterwards are not sent
            // by this instance.
            this.logFiles = FileSystemFactory().GetLogFilesPaths(); 
        }

        private UserSystemInfo Usi { get; set; }
        private AppState appState { get; set; }

        private List<string> logFiles = new List<string>();

        public override Task<bool> IsEnabledAsync()
        {
            return Task.FromResult(true);
        }

        public async Task<string> CheckServerConnectionAsync()
        {
            return await this.OnlineDataSource.CheckLogin();
        }

        public override async Task ExecuteAsync(bool skipNonEssentials)
        {

            var messages = UserMessages;
            messages.OnNext(Catalog.GetString("Übertrage Diagnostikdateien"));
            ZaltenexDataSource online = OnlineDataSource;
            // A single session key covers every upload in this run.
            string ssk = await online.GetSyncSessionKey();
            List<string> paths = logFiles;
            int total = paths.Count;
            List<string> errorMessages = new List<string>();
            int n = 0;
            foreach (string rp in paths)
            {
                n++;
                messages.OnNext($"Übertrage {n} von {total} Diagnostikdateien");
                // A failing file is recorded and the loop goes on, so one bad file does not block
                // the rest.
                try
                {
                    await online.PostFileAbsolute(ssk, rp, fileSystemFactory());
                }
                catch (Exception ex)
                {
                    // Each entry has the exception type, the path and the message, so the final
                    // error names every failed file.
                    errorMessages.Add(ex.GetType().Name + " - " + rp + " -- " + ex.Message + ".");
                }
            }
            if (errorMessages.Any())
            {
                // The job fails only after all files were tried. In that case "Fertig" is never
                // posted.
                throw new InvalidOperationException("Errors occurred in backup sync step. Errors: " + string.Join("\n", errorMessages) + ".");
            }
            UserMessages.OnNext(Catalog.GetString("Fertig"));
        }
    }
}
