/*
 * Sync step that loads the server's file tree and then, unless non-essential work is skipped,
 * downloads subscribed files and deletes local files that are no longer referenced. Downloads use
 * the stored file subscriptions plus any directories the server marks as ForceSync. Deletion
 * builds a keep-list from the file tree previews, the picture shelf, snag images and diary images.
 * The keep-list is reduced to lowercase file names before three media folders are cleaned.
 * Progress goes out as fractions from 0 to 1, and status texts go out through UserMessages.
 */
using Newtonsoft.Json;
using PageFiles.Tree;
using Torbeno.Dto;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;
using Torbeno.Mobile.NorroTor.ViewModels;
using NorroTor;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Handlers;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;


namespace Torbeno.Mobile.SyncJobs
{
    public class FileTreeSyncJob : SyncJobBase
    {
        private AppState state;
        private AppContext Context;

        public FileTreeSyncJob(
            CancellationToken ct,
            Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory,
            INetworking network,
            ITextSerializer serializer,
            Space space,
            ICatalog catalog,
            AppState state,
            UserSystemInfo usi,
            AppContext context)
            : base(ct, httpFactory, network, serializer, space, catalog, usi, state)
        {
            this.state = state;
            Context = context;
        }

        public override Task<bool> IsEnabledAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// With skipNonEssentials set, only the tree is fetched and the null check runs; nothing is
        /// downloaded or deleted.
        /// </summary>
        public override async Task ExecuteAsync(bool skipNonEssentials)
        {
            // The download progress callback maps a percentage to a fraction, so 45 becomes 0.45.
            UserMessages.OnNext(Context.Tr("Get file tree", "Hole Dateibaum", "Charger l'arborescence des fichiers"));
            // get file tree
            var rootNode = await OnlineDataSource.GetFileTree(os =>
                os.Received.Subscribe(e => Progress.OnNext(e.ProgressPercentage / 100d))
            );
            // A null tree is treated as a failed login and ends the job before any local change.
            if (rootNode == null)
                throw new AuthenticationException();

            if (!skipNonEssentials)
                await FetchFilesAsync(rootNode);

            // Runs after the download step, so the deletion works from the tree fetched in this
            // same run.
            if (!skipNonEssentials)
                await DeleteOldFilesAsync(rootNode);

            UserMessages.OnNext(Context.Tr("Finished", "Fertig", "Fini"));
        }

        private async Task FetchFilesAsync(RootNode rootNode)
        {
            var fileNodes = rootNode.TraverseFiles().ToList();

            int c = 0;

            // A local copy of the stored subscriptions. The ForceSync directories are added here
            // for this run only, with false as the last argument.
            var subscriptions = new List<FileNodeSubscription>(await Space.FileSubscriptions.GetAllAsync());
            foreach (var f in rootNode.TraverseDirectories().Where(d => d.ForceSync))
                subscriptions.Add(
                    new FileNodeSubscription(
                        f.RootFolderId,
                        f.FullName,
                        false
                    )
                );
            // Write errors in the root and the three media folders are cleared before downloading.
            await this.Space.ClearWriteErrorsInFolderAsync("");
            await this.Space.ClearWriteErrorsInFolderAsync("files");
            await this.Space.ClearWriteErrorsInFolderAsync("filesDownload");
            await this.Space.ClearWriteErrorsInFolderAsync("images/remote");
            // A file is fetched when at least one subscription matches it. The SyncDWGFiles
            // setting is passed into each match.
            var matchingNodes = fileNodes.Where(n => subscriptions.Any(s => s.Matches(n, this.state.SyncDWGFiles))).ToList();

            
            Progress.OnNext(0);
            // One HTTP client serves every download and is disposed after the loop.
            using (var http = await OnlineDataSource.HttpFactoryAsync())
            {
                foreach (var n in matchingNodes)
                {
                    // Cancellation is checked before each file; files already downloaded stay on
                    // disk.
                    Ct.ThrowIfCancellationRequested();

                    UserMessages.OnNext(string.Format(Catalog.GetString("Hole Datei {0} von {1}"), c + 1, matchingNodes.Count));
                    // Progress is reported before the download. For the 3rd of 4 files it is 3/4 =
                    // 0.75.
                    Progress.OnNext((double)(c + 1) / matchingNodes.Count);

                    try
                    {
                        // A false result and an exception are both logged to the console and the
                        // file is skipped; neither stops the loop.
                        if (!await OnlineDataSource.EnsureDisplayFile(http, n.Id, Path.GetExtension(n.Name), null))
                        {
                            ConsoleMessages.OnNext("Datei " + n.Name + " konnte vom Server nicht abgerufen werden und wurde übersprungen.");
                        }
                    }
                    catch (Exception)
                    {
                        System.String errMsg = "";
                        ConsoleMessages.OnNext("Datei " + n.Name + " wurde wegen Fehler übersprungen" + errMsg);
                    }
                    c++;
                }
            }
            UserMessages.OnNext(Catalog.GetString(string.Format("{0} neue Dateien geholt", 0)));
        }


        /// <summary>
        /// Collects every relative path that must survive, then deletes the other files in "files",
        /// "filesDownload" and "images/remote".
        /// </summary>
        private async Task DeleteOldFilesAsync(RootNode rootNode)
        {
            var fileNodes = rootNode.TraverseFiles().ToList();

            await this.Space.ClearWriteErrorsInFolderAsync("");
            await this.Space.ClearWriteErrorsInFolderAsync("files");
            await this.Space.ClearWriteErrorsInFolderAsync("filesDownload");
            await this.Space.ClearWriteErrorsInFolderAsync("images/remote");

            Progress.OnNext(0);
            UserMessages.OnNext(Catalog.GetString("Projektraum wird von veralteten Dateien bereinigt."));
            //Löschen der Dateien aus dem Media Ordner, wenn aktueller Verzeichnisbaum mit gespeicherten Verzeichnisbaum verglichen wird
            var relativePath_Aktuell = new List<string>();

            UserMessages.OnNext(Catalog.GetString("Projektraum wird von veralteten Dateien bereinigt."));
            // Paths the file tree view model keeps for the current tree nodes.
            var fts = FileTreeListViewModel.GetFileTreePathsToPreserve(fileNodes, Space);
            relativePath_Aktuell.AddRange(fts.SelectMany(f => f.Paths));
            // PNG previews at sizes 40, 100 and 215 are kept for each of those entries.
            relativePath_Aktuell.AddRange(fts.Select(f => new ImageInfo(false, f.Id, ".png", ImageSize.Low).GetPreviewRelativePath(40)));
            relativePath_Aktuell.AddRange(fts.Select(f => new ImageInfo(false, f.Id, ".png", ImageSize.Low).GetPreviewRelativePath(100)));
            relativePath_Aktuell.AddRange(fts.Select(f => new ImageInfo(false, f.Id, ".png", ImageSize.Low).GetPreviewRelativePath(215)));

            Progress.OnNext(0);
            UserMessages.OnNext(Catalog.GetString("Projektraum wird von veralteten Dateien bereinigt."));
            //Löschen der Fotos aus dem Media Ordner, wenn aktueller Verzeichnisbaum mit gespeicherten Verzeichnisbaum verglichen wird
            var pss = await OfflineDataSource.GetPictureShelf();
            // With no stored picture shelf, the list is empty and no picture paths are added.
            var picturesLocalAll = pss?.AllItems ?? new List<PermanentAnnotatedPicture>();
            var pictures = new AnnotatedPictures(picturesLocalAll.ToList().Cast<AnnotatedPicture>()).Where(p => p is PermanentAnnotatedPicture);
            foreach (var tap in pictures)
            {
                // For each permanent picture that yields image info, the original and its three
                // previews are kept.
                var ii = PictureShelfHomeViewModel.GetImageInfo(tap);
                if (ii != null)
                {
                    relativePath_Aktuell.Add(ii.GetRelativePath());
                    var ii40 = ii.GetPreviewRelativePath(40);
                    var ii100 = ii.GetPreviewRelativePath(100);
                    var ii215 = ii.GetPreviewRelativePath(215);
                    relativePath_Aktuell.Add(ii40);
                    relativePath_Aktuell.Add(ii100);
                    relativePath_Aktuell.Add(ii215);
                }
            }

            Progress.OnNext(0);
            UserMessages.OnNext(Catalog.GetString("Projektraum wird von veralteten Dateien bereinigt."));
            //Löschen der Fotos (Rote Punkte) aus dem Media Ordner, wenn aktueller Verzeichnisbaum mit gespeicherten Verzeichnisbaum verglichen wird
            var records = (await OfflineDataSource.Snags.Manager.GetCurrentSnags()).ToList();
            var isFeedbackEnabled = await OfflineDataSource.IsSnagFeedbackEnabledAsync();
            foreach (var r in records)
            {
                var images = new List<ImageInfo>();
                // Snag records keep images 1 to 4. Feedback images 1 and 2 are kept only while
                // snag feedback is enabled, so turning feedback off lets their files be deleted.
                images.Add(r.Image1.Value);
                images.Add(r.Image2.Value);
                images.Add(r.Image3.Value);
                images.Add(r.Image4.Value);
                if (isFeedbackEnabled)
                {
                    images.Add(r.FeedbackImage1.Value);
                    images.Add(r.FeedbackImage2.Value);
                }
                foreach (var i in images)
                {
                    // Null images and ids of 0 or below add no paths.
                    if (i != null && i.Id > 0)
                    {
                        relativePath_Aktuell.Add(i.GetRelativePath());
                        var i40 = i.GetPreviewRelativePath(40);
                        var i100 = i.GetPreviewRelativePath(100);
                        var i215 = i.GetPreviewRelativePath(215);
                        relativePath_Aktuell.Add(i40);
                        relativePath_Aktuell.Add(i100);
                        relativePath_Aktuell.Add(i215);
                    }
                }
            }

            Progress.OnNext(0);
            UserMessages.OnNext(Catalog.GetString("Projektraum wird von veralteten Dateien bereinigt."));
            //Löschen der Fotos (Bautagsbericht) aus dem Media Ordner, wenn aktueller Verzeichnisbaum mit gespeicherten Verzeichnisbaum verglichen wird
            var recordsDiary = (await OfflineDataSource.Diary.Manager.GetCurrentDiary()).ToList();
            var isExtendendBTBPicFieldsEnabled = await OfflineDataSource.IsExtendendBTBPicFieldsEnabledAsync();
            foreach (var r in recordsDiary)
            {
                var images = new List<ImageInfo>();
                // Diary records keep 4 images, or 12 when the extended picture fields are enabled.
                images.Add(r.Image1.Value);
                images.Add(r.Image2.Value);
                images.Add(r.Image3.Value);
                images.Add(r.Image4.Value);
                if (isExtendendBTBPicFieldsEnabled)
                {
                    images.Add(r.Image5.Value);
                    images.Add(r.Image6.Value);
                    images.Add(r.Image7.Value);
                    images.Add(r.Image8.Value);
                    images.Add(r.Image9.Value);
                    images.Add(r.Image10.Value);
                    images.Add(r.Image11.Value);
                    images.Add(r.Image12.Value);
                }
                foreach (var i in images)
                {
                    if (i != null && i.Id > 0)
                    {

                        relativePath_Aktuell.Add(i.GetRelativePath());
                        var i40 = i.GetPreviewRelativePath(40);
                        var i100 = i.GetPreviewRelativePath(100);
                        var i215 = i.GetPreviewRelativePath(215);
                        relativePath_Aktuell.Add(i40);
                        relativePath_Aktuell.Add(i100);
                        relativePath_Aktuell.Add(i215);
                    }
                }
            }

            Progress.OnNext(0);
            UserMessages.OnNext(Catalog.GetString("Projektraum wird von veralteten Dateien bereinigt."));

            // Only the lowercased file name is kept, so a name kept from any folder protects a
            // file of that name in all three folders. For example, "images/remote/A_1.PNG" becomes
            // "a_1.png".
            var preserveFileNames = relativePath_Aktuell.Select(p => Path.GetFileName(p).ToLower()).ToHashSet();

            // Only these three folders are cleaned; the root folder's write errors were cleared,
            // but nothing is deleted there.
            await this.Space.DeleteAllFilesInFolderAsync("files", preserveFileNames);
            await this.Space.DeleteAllFilesInFolderAsync("filesDownload", preserveFileNames);
            await this.Space.DeleteAllFilesInFolderAsync("images/remote", preserveFileNames);

            Progress.OnNext(1);
            UserMessages.OnNext(Catalog.GetString("Projektraum wurde von veralteten Dateien bereinigt."));
        }
    }
}
