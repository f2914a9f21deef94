/*
 * Sync step for the annotated picture shelf. It uploads each queued local picture with retries,
 * then sends those items to the server and receives the shelf back. The local queue is emptied
 * only when the returned shelf has items. Unless non-essential work is skipped, it then downloads
 * any images from the returned shelf that are missing locally. All server calls share one sync
 * session key fetched at the start.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Torbeno.Dto;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;


namespace Torbeno.Mobile.SyncJobs
{
    public class PictureShelfSyncJob : SyncJobBase
    {
        public PictureShelfSyncJob(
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

        public override Task<bool> IsEnabledAsync()
        {
            // The job runs only while annotated pictures are enabled in the offline data.
            return OfflineDataSource.IsAnnoPicturesEnabledAsync();
        }

        public override async Task ExecuteAsync(bool skipNonEssentials)
        {       
            // The scheduler is taken from the calling context at the start and is used only for
            // the later missing-image fetch.
            TaskScheduler ui = TaskScheduler.FromCurrentSynchronizationContext();
            UserMessages.OnNext(Catalog.GetString("Beginne Fotos zu synchronisieren"));
            var syncSessionKey = await OnlineDataSource.GetSyncSessionKey();
            UserMessages.OnNext(Catalog.GetString("Lade Fotos hoch"));
            var unsyncedPictures = Space.UnsyncedPictures;
            // Only queue entries with a local picture id that are not marked as synced are
            // uploaded.
            var pictures = (await unsyncedPictures.GetAllAsync()).Where(item => item.LocalPictureId.HasValue && !item.IsSynced).ToList();
            var n = 1;
            foreach (var pd in pictures)
            {
                Ct.ThrowIfCancellationRequested();
                UserMessages.OnNext(string.Format("Lade {0} von {1} Fotos hoch.", n, pictures.Count));

                var ii = new ImageInfo(true, pd.LocalPictureId.Value, pd.PictureExtension);
                var retries = 0;
                var success = true;
                var errMsg = "";
                // A single picture is tried up to RetryCount times. With RetryCount 3, retries
                // runs 0, 1 and 2, and ++retries < 3 ends the loop after the third failure. A file
                // missing under both paths is logged but counts as success, so it is not retried.
                do
                {
                    success = true;
                    if (retries > 0)
                        UserMessages.OnNext(string.Format("Lade {0} von {1} Fotos hoch. Versuch {2}", n, pictures.Count, retries + 1));

                    errMsg = "";
                    var path = ii.GetRelativePath();
                    try
                    {
                        if (await OfflineDataSource.ExistsFileAsync(path))
                            await OnlineDataSource.PostFile(syncSessionKey, path);
                        else
                        {
                            
                            path = ii.GetRelativePath_OLD(); //fallback, der nochmal versucht, das Foto mit falschem Pfad (XXXXXX.jpg statt XXXXXX_o.jpg) zu posten, falls es nicht vorhanden sein sollte
                            if (await OfflineDataSource.ExistsFileAsync(path))
                                await OnlineDataSource.PostFile(syncSessionKey, path);
                            else
                                ConsoleMessages.OnNext( $"Das Foto zum Eintrag [{pd.Text}] vom [{pd.FirstAnnotatedTimestamp.ToShortDateString()}] konnte nicht verarbeitet werden.\n(Pfad: [{path}], ID: {pd.LocalPictureId}, synced: {pd.IsSynced})");
                        }
                    }
                    catch (Exception exc)
                    {
                        // Only the last attempt's message survives to the exception below.
                        errMsg = StashSpaceStateSyncJob.GetUserFacingErrorMessage(exc);
                        LogManager.GetLogger("general").Error(exc, "[PictureShelfSyncJob_PostFile] Path:" + path + " Error: " + errMsg);
                        success = false;
                    }
                } while (!success && ++retries < RetryCount);

                // One picture that runs out of retries aborts the job. Pictures uploaded before it
                // stay in the queue, because the queue is cleared only later.
                if (!success)
                    throw new SyncActionFailedException(String.Format("Synchronisierung von Fotos nicht erfolgreich. Nachricht: {0}", errMsg));

                n++;
            }

            UserMessages.OnNext(Catalog.GetString("Hole neue Einträge"));

            // The request carries exactly the items uploaded above, stamped with the current UTC
            // time.
            var response = await OnlineDataSource.GetPictureShelf(syncSessionKey, new PictureShelfSyncRequest
            {
                CreatedTimestamp = DateTime.UtcNow,
                Items = pictures
            });
            if (response == null)
                throw new InvalidOperationException("Ungültige Antwort vom Server.");
            // An empty AllItems keeps the uploaded items queued, so they are uploaded again on the
            // next run.
            if (response != null && response.AllItems != null && response.AllItems.Count > 0)
            {
                foreach (var p in pictures)
                {
                    p.IsSynced = true;
                    // Each item is marked synced and deleted, and the deletions are saved in one
                    // step afterwards.
                    await unsyncedPictures.DeleteAsync(p);
                }
                await unsyncedPictures.PersistChangesAsync();
            }

            if (!skipNonEssentials && response != null && response.AllItems != null)
            {
                UserMessages.OnNext("Bestimme fehlende Fotos");
                // The missing-image check covers every picture in the returned shelf, not only the
                // ones uploaded in this run.
                var imageIds = response.AllItems.Select(si => si.PictureFileId).ToList();
                await ZaltenexDataSourceBase.FetchAnyMissingImagesAsync(Ct, OfflineDataSource, OnlineDataSource, UserMessages,
                    Progress, imageIds, ui, false);
            }

            UserMessages.OnNext(Catalog.GetString("Fertig"));
        }
    }    
}
