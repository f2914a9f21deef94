/*
 * Pushes locally edited snag records to the server, then reloads the server's list. ExecuteAsync
 * splits the offline manager's unsynced records into two groups: edits to records whose positive
 * tree id matches a stored record, which are diffed field by field, and records with no tree id,
 * which are sent whole. Each upload carries the record's local-only images and marks and is
 * retried; on success the record is removed from the manager and its temporary image files are
 * deleted. A non-"ok" answer throws and ends the job. GetServerSnagList then reloads the list,
 * rooms, holidays and, unless skipped, missing images; Transition turns stored change entries into
 * unsynced records for this path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Torbeno.Dto;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.Networking;
using static Torbeno.Tree3Info;
using File = Java.IO.File;

namespace Torbeno.Mobile.SyncJobs
{
    /// <summary>
    /// Sync job for the snag list, run only when IsEnabledAsync reports the offline snag list as
    /// enabled.
    /// </summary>
    public class SnagListSyncJob : SyncJobBase
    {
        /// <summary>
        /// Kept for building upload items and resolving field values; the same space is also handed
        /// to the base class.
        /// </summary>
        private readonly Space space;

        /// <summary>
        /// Supplies the translated user messages through Tr and, via its State, the base class
        /// state.
        /// </summary>
        private AppContext Context;

        public SnagListSyncJob(CancellationToken ct, Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Space space, ICatalog catalog, UserSystemInfo usi, AppContext context) : base(ct, httpFactory, network, serializer, space, catalog, usi, context.State)
        {
            this.space = space;
            Context = context;
        }

        public override Task<bool> IsEnabledAsync()
        {
            // The offline data source decides whether this job takes part in a sync run.
            return OfflineDataSource.IsSnagListEnabledAsync();
        }

        public override async Task ExecuteAsync(bool skipNonEssentials)
        {
            UserMessages.OnNext(Context.Tr("Synchronise changes to the shortage list", "Synchronisiere Änderungen der Mangelliste", "Synchroniser les modifications de la liste des observations"));

            var sds = OfflineDataSource.Snags;
            var ti = await sds.GetTreeInfo();
            var manager = sds.Manager;
            // The manager is reset before its current records are read, so the unsynced set below
            // comes from a fresh read.
            manager.Reset();

            // Without local tree info no uploads happen, but the server list is still fetched at
            // the end.
            if (ti != null)
            {
                // Materialised once so the same unsynced records feed the id filter, both package
                // builders and the later deletes.
                var unsyncedRecords = (await manager.GetCurrentRecords()).Where(r => !r.Synced).ToArray();
                foreach (var unsyncedRecord in unsyncedRecords)
                {
                    // A stored 0 in these four fields is normalised to null before any comparison
                    // or upload.
                    if (unsyncedRecord.GetValueOrDefault<int?>("Char027") == 0)
                    {
                        unsyncedRecord.SetValue<int?>("Char027", null);
                    }
                    if (unsyncedRecord.GetValueOrDefault<int?>("Char020") == 0)
                    {
                        unsyncedRecord.SetValue<int?>("Char020", null);
                    }
                    if (unsyncedRecord.GetValueOrDefault<int?>("Char021") == 0)
                    {
                        unsyncedRecord.SetValue<int?>("Char021", null);
                    }
                    if (unsyncedRecord.GetValueOrDefault<int?>("Char140") == 0)
                    {
                        unsyncedRecord.SetValue<int?>("Char140", null);
                    }

                    // Char049 is cleared only when the tree actually defines that field.
                    if (ti.ContainsField("Char049"))
                    {
                        unsyncedRecord.SetValue<string>("Char049", null);
                    }
                }

                UserMessages.OnNext(Context.Tr("Synchronisiere Änderungen bestehender Einträge", "Synchronisiere Änderungen bestehender Einträge", "Synchroniser les modifications des entrées existantes"));
                // Reads only the stored records whose tree id equals a positive TreeId of an
                // unsynced record; these are the old values that edits are diffed against.
                var records = TreeRecordReader.GetRecords(ti, id =>
                {
                    var unsyncedIds = unsyncedRecords.Where(ur =>
                        ur.TreeId.HasValue && ur.TreeId.Value > 0).Select(ur => ur.TreeId.Value).ToHashSet();
                    return id.HasValue && unsyncedIds.Contains(id.Value);
                });

                // Applying the same normalisation to the old records means a field that is 0 on
                // one side and null on the other compares equal in GetChangedValues.
                foreach (var record in records)
                {
                    if (record.GetValueOrDefault<int?>("Char027") == 0)
                    {
                        record.SetValue<int?>("Char027", null);
                    }
                    if (record.GetValueOrDefault<int?>("Char020") == 0)
                    {
                        record.SetValue<int?>("Char020", null);
                    }
                    if (record.GetValueOrDefault<int?>("Char021") == 0)
                    {
                        record.SetValue<int?>("Char021", null);
                    }
                    if (record.GetValueOrDefault<int?>("Char140") == 0)
                    {
                        record.SetValue<int?>("Char140", null);
                    }

                    if (ti.ContainsField("Char049"))
                    {
                        record.SetValue<string>("Char049", null);
                    }
                }

                // Edits to existing records are uploaded before new records.
                var changeCapablePackages = await GetServerRecordChangePackages(ti.Fields, unsyncedRecords, records);
                foreach (var package in changeCapablePackages)
                {
                    // Cancellation is checked between packages only, so a package already being
                    // uploaded finishes first.
                    Ct.ThrowIfCancellationRequested();

                    Tree3Info.UpItemAnswer ua = new Tree3Info.UpItemAnswer();
                    int tryCount = 0;
                    bool success;
                    // Only exceptions trigger a retry; the do-while makes at least one attempt
                    // even if RetryCount is 0 or less. A returned answer with a non-"ok" status
                    // ends the loop at once.
                    do
                    {
                        success = true;
                        try
                        {
                            ua = await OnlineDataSource.Snags.UploadChanges(package.Changes, package.UnsyncedImages);
                        }
                        catch (Exception ex)
                        {
                            success = false;
                            var message = StashSpaceStateSyncJob.GetUserFacingErrorMessage(ex);
                            // After the last failed attempt ua carries the error text and a
                            // non-"ok" status, so HandleSnagSyncResponse throws and later packages
                            // are not sent.
                            ua = new Tree3Info.UpItemAnswer() { Message = message };
                            NLog.LogManager.GetLogger("general").Error(ex, "[SnagListSyncJob_UploadChanges] Error:" + message);
                            ua.Status = "Fehler nach mehreren Versuchen.";
                        }

                        tryCount++;

                    } while (!success && tryCount < RetryCount);

                    // Runs once per package, after retries end; on success it removes the origin
                    // record from the manager.
                    await HandleSnagSyncResponse(manager, package, ua);
                }

                UserMessages.OnNext(Context.Tr("Synchronise newly created entries", "Synchronisiere neu erstellte Einträge", "Synchroniser les entrées nouvellement créées"));
                // Built only after every change package has succeeded, since any failure above has
                // already thrown.
                var newRecordPackages = await GetNewRecordPackages(ti.Fields, unsyncedRecords);
                foreach (var package in newRecordPackages)
                {
                    Ct.ThrowIfCancellationRequested();

                    Tree3Info.UpItemAnswer ua = new Tree3Info.UpItemAnswer();
                    int tryCount = 0;
                    bool success;
                    do
                    {
                        success = true;
                        try
                        {
                            ua = await OnlineDataSource.Snags.UploadNewRecords(package.Item, package.UnsyncedImages);
                        }
                        catch (Exception ex)
                        {
                            success = false;
                            var message = StashSpaceStateSyncJob.GetUserFacingErrorMessage(ex);
                            ua = new Tree3Info.UpItemAnswer() { Message = message };
                            NLog.LogManager.GetLogger("general").Error(ex, "[SnagListSyncJob_UploadNewRecords] Error:" + message);
                            ua.Status = "Fehler nach mehreren Versuchen.";
                        }
                        tryCount++;

                    } while (!success && tryCount < RetryCount);

                    // verbose is false, so server messages for new records are not echoed to the
                    // console.
                    await HandleSnagSyncResponse(manager, package, ua, false);
                }
            }

            // Reached even when no local tree info exists, so the server list is still loaded.
            await GetServerSnagList(manager, skipNonEssentials);

        }

        /// <summary>
        /// Turns an upload answer into either an exception or local cleanup. The status must equal
        /// "ok" exactly, case-sensitively. For example, status "ok" with message "Saved ok" prints
        /// nothing, while "Saved, 2 warnings" is printed when verbose.
        /// </summary>
        private async Task HandleSnagSyncResponse(SnagManager manager, SyncPackageBase package, UpItemAnswer ua, bool verbose = true)
        {
            string cleanMessage = CleanHtmlStringForDisplay(ua.Message);
            string status = ua.Status;

            if (status != "ok")
            {
                throw new SyncActionFailedException($"Mangelsynchronisierung nicht erfolgreich. Status {status}, Nachricht: {cleanMessage}");
            }
            else
            {
                if (verbose && !string.IsNullOrWhiteSpace(cleanMessage) && !cleanMessage.EndsWith("ok", StringComparison.OrdinalIgnoreCase))
                {
                    ConsoleMessages.OnNext(cleanMessage);
                }
            }

            // The local record is deleted only after an "ok" status, so a failed record stays
            // unsynced for the next run.
            var origin = package.Origin;
            await manager.DeleteAsync(origin);

            await DeleteAnyTemporaryImagesAsync(package);
        }

        /// <summary>
        /// Deletes each temporary image file of an uploaded package; a failing delete is reported
        /// to the console and the loop moves on to the next file.
        /// </summary>
        private async Task DeleteAnyTemporaryImagesAsync(SyncPackageBase package)
        {
            var unsyncedImages = package.UnsyncedImages;
            if (unsyncedImages != null)
            {
                foreach (var unsyncedImage in unsyncedImages)
                {
                    try
                    {
                        await Space.DeleteFileAsync(unsyncedImage.GetRelativePath());
                    }
                    catch (Exception ex)
                    {
                        ConsoleMessages.OnNext(ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Uses Android's HTML parser to turn the server message into plain display text.
        /// </summary>
        private static string CleanHtmlStringForDisplay(string message)
        {
            var decoded = Android.Text.Html.FromHtml(message);
            var strip = decoded.ToString();
            return strip;
        }

        private async Task GetServerSnagList(SnagManager manager, bool skipNonEssentials)
        {
            // Captured before the ConfigureAwait(false) below, because later continuations may run
            // without the caller's synchronization context;
            // TaskScheduler.FromCurrentSynchronizationContext throws when the calling thread has
            // none.
            var ui = TaskScheduler.FromCurrentSynchronizationContext();

            UserMessages.OnNext(Context.Tr("Get current shortage list", "Hole aktuelle Mangelliste", "Charger liste actuelle des observarions"));
            var ti = await OnlineDataSource.Snags.GetTreeInfo().ConfigureAwait(false);

            // clear any caches in the data source. This ensures the new data will be loaded! 
            ZaltenexDataSource.ClearCaches();

            if (ti == null)
            {
                // A null tree info from the server is treated as an authentication failure and
                // ends the job before local data is replaced.
                throw new AuthenticationException();
            }

            // Replaces the manager's records with the server's tree and returns the resulting
            // records, which drive the image fetch.
            var current = await manager.SetAsync(ti);

            UserMessages.OnNext(Context.Tr("Get room list", "Hole Raumliste", "Charger liste des locaux"));
            // also load the rooms list
            await OnlineDataSource.Snags.GetRoomsInfo();

            // Holiday loading is optional: both error responses and exceptions are only reported,
            // never rethrown.
            try
            {
                // also load the holdy days
                UserMessages.OnNext(Context.Tr("Get holydays list", "Hole Feiertagsliste", "Charger la liste des jours fériés"));
                var holydays = await OnlineDataSource.GetBankHolidays();
                if (holydays.IsErrorResponse())
                    ConsoleMessages.OnNext(holydays.msg);
            }
            catch (Exception e)
            {
                ConsoleMessages.OnNext(e.Message);
            }

            // Image downloads are the part left out when non-essentials are skipped.
            if (!skipNonEssentials)
            {
                await FetchMissingImages(ti.Fields, current, ui);
            }
            UserMessages.OnNext(Context.Tr("Finished", "Fertig", "Fini"));

        }

        /// <summary>
        /// Builds one upload package per record with no tree id, in ascending temporary record id
        /// order, so new entries reach the server in creation order.
        /// </summary>
        private async Task<IList<NewRecordPackage>> GetNewRecordPackages(List<Tree3Info.Field> fields, TreeRecord[] unsyncedRecords)
        {
            var packages = new List<NewRecordPackage>();

            var newRecords = unsyncedRecords.Where(r => r.TreeId == null).OrderBy(r => r.TemporaryRecordId.Value);
            foreach (var newRecord in newRecords)
            {
                var unsynced = GetUnsyncedImages(newRecord);
                var iws = await GetImageWrappersAsync(unsyncedImages: unsynced);
                // Keeps only the images that received a wrapper, so only files actually sent are
                // deleted after a successful upload.
                unsynced = unsynced.Where(u => iws.Select(i => i.ImageInfo.Id).Contains(u.Id)).ToList();

                var marks = new List<RenderingInfoExt>();
                if (newRecord.Mark != null)
                {
                    marks.Add(newRecord.Mark);
                }

                var cci = new UpNewItemUp()
                {
                    Item = await newRecord.GetItem(space, fields),
                    Fields = fields,
                    Images = iws.Select(o => o.Wrapper).ToList(),
                    Marks = marks,
                };

                // Origin keeps the local record so HandleSnagSyncResponse can delete it after the
                // server accepts the item.
                var package = new NewRecordPackage() { Item = cci, TemporaryRecordId = newRecord.TemporaryRecordId.Value, Origin = newRecord, UnsyncedImages = unsynced };
                packages.Add(package);
            }

            return packages;
        }

        /// <summary>
        /// Pairs each unsynced record that has a tree id with the stored record of the same id.
        /// Records without a stored match get no package and stay unsynced; a TreeId of 0 or less
        /// never matches, because the reader only loaded positive ids.
        /// </summary>
        private async Task<IList<ChangePackage>> GetServerRecordChangePackages(IList<Tree3Info.Field> fields, TreeRecord[] unsyncedRecords, TreeRecord[] oldRecords)
        {
            var packages = new List<ChangePackage>();

            var existingRecords = unsyncedRecords.Where(r => r.TreeId != null);
            foreach (var unsyncedRecord in existingRecords)
            {
                // SingleOrDefault throws if two stored records share the tree id.
                var oldRecord = oldRecords.SingleOrDefault(r => r.TreeId == unsyncedRecord.TreeId);
                if (oldRecord != null)
                {
                    packages.Add(await GetRecordChanges(fields, unsyncedRecord, oldRecord));
                }
            }

            return packages;
        }

        /// <summary>
        /// Builds the change upload for one existing record: its tree id, wrapped local-only
        /// images, its optional mark and the changed field values.
        /// </summary>
        private async Task<ChangePackage> GetRecordChanges(IList<Tree3Info.Field> fields, TreeRecord unsyncedRecord, TreeRecord record)
        {
            var unsynced = GetUnsyncedImages(unsyncedRecord);

            var iws = await GetImageWrappersAsync(unsyncedImages: unsynced);
            // Same filtering as for new records: only wrapped images are sent and later deleted.
            unsynced = unsynced.Where(u => iws.Select(i => i.ImageInfo.Id).Contains(u.Id)).ToList();

            var marks = new List<RenderingInfoExt>();
            if (unsyncedRecord.Mark != null)
            {
                marks.Add(unsyncedRecord.Mark);
            }

            var change = new UpChangesUp
            {
                TreeId = record.TreeId.Value,
                Images = iws.Select(o => o.Wrapper).ToList(),
                Marks = marks
            };
            var changedValues = await GetChangedValues(fields, unsyncedRecord, record);
            change.ChValues.AddRange(changedValues);

            return new ChangePackage { Changes = change, Origin = unsyncedRecord, UnsyncedImages = unsynced };
        }

        private async Task<List<SyncImage>> GetImageWrappersAsync(List<ImageInfo> unsyncedImages)
        {
            // Opens the offline database on each call and wraps it in a store that resolves each
            // image to an upload wrapper.
            var snagStore = new Mobile.Data.SnagLocalizationStore(await this.OfflineDataSource.OpenDatabaseAsync(), Serializer);
            return await snagStore.GetImageWrappersAsync(Space, unsyncedImages);
        }

        /// <summary>
        /// Picks values whose runtime type is exactly ImageInfo and that exist only locally;
        /// subclasses of ImageInfo are not matched.
        /// </summary>
        private static List<ImageInfo> GetUnsyncedImages(TreeRecord record)
        {
            return record.Values.Select(p => p.Value)
                .Where(o => o != null && o.GetType() == typeof(ImageInfo))
                .Cast<ImageInfo>().Where(ii => ii.IsLocalOnly).ToList();
        }

        /// <summary>
        /// Diffs the stored record against the edited one, keyed by the stored record's fields. A
        /// key missing from fields, or listed twice, makes Single throw; fields the stored record
        /// lacks are never compared. Each difference carries both sides as strings.
        /// </summary>
        private async Task<IList<UpChangesUp.ChValue>> GetChangedValues(IList<Field> fields, TreeRecord unsyncedRecord,
            TreeRecord record)
        {
            var result = new List<UpChangesUp.ChValue>();
            foreach (var oldKvp in record.Values)
            {
                var key = oldKvp.Key;
                var f = fields.Single(ff => ff.Intern == key);
                var oldValue = oldKvp.Value;
                // The new value is resolved through the space and field definition, so it is in
                // the same form that TreeRecord.Equal compares with the stored value.
                var newValue = await unsyncedRecord.GetValue(Space, f);

                var areEqual = Dto.TreeRecord.Equal(oldValue, newValue);

                if (areEqual == false)
                {
                    var ch = new UpChangesUp.ChValue()
                    {
                        Intern = key,
                        ValueNew = await Dto.TreeRecord.GetValueString(Space, f, newValue),
                        ValueOld = await Dto.TreeRecord.GetOldValueString(Space, f, oldValue)
                    };
                    result.Add(ch);
                }
            }

            return result;
        }

        /// <summary>
        /// Collects the id of every ImageInfo value across all records, duplicates included, and
        /// lets the shared data-source helper download the ones missing offline, reporting through
        /// UserMessages and Progress.
        /// </summary>
        private async Task FetchMissingImages(IList<Tree3Info.Field> fields, TreeRecord[] records, TaskScheduler scheduler)
        {
            UserMessages.OnNext("Bestimme fehlende Bilder");

            var imageIdSet = new List<int>(records.SelectMany(r => r.Values.Values.Where(o => o != null && o.GetType() == typeof(ImageInfo)).Cast<ImageInfo>().Select(ii => ii.Id)));

            await ZaltenexDataSourceBase.FetchAnyMissingImagesAsync(Ct, OfflineDataSource, OnlineDataSource, UserMessages, Progress, imageIdSet, scheduler);
        }

        /// <summary>
        /// Fills treeItem.Values positionally, one entry per field in ti.Fields order. A change
        /// applies only if both its TemporaryId and TreeId equal the ones given; for example, a
        /// change with TemporaryId 5 and TreeId 0 matches a new item built with treeId null, whose
        /// TreeId becomes 0.
        /// </summary>
        public async Task ApplyChangesToItem(Space space, Tree3Info ti, IList<Change> changes, int? temporarySnagId, Tree3Info.Item treeItem, TreeRecord original)
        {
            var changes2 = changes.Where(c1 => c1.TemporaryId == temporarySnagId && c1.TreeId == treeItem.TreeId).ToList();
            var fields = ti.Fields;

            var values = new List<object>();
            var index = 0;
            foreach (var f in fields)
            {
                var key = f.Intern;
                // More than one change for the same field makes SingleOrDefault throw.
                var change = changes2.SingleOrDefault(c => c.Intern == key);
                object oldValue;
                // A new record starts from field defaults; an existing record starts from its
                // original values, falling back to the default for fields it does not hold.
                if (temporarySnagId != null)
                {
                    oldValue = GetDefaultValue(f);
                }
                else
                {
                    if (original.Values.TryGetValue(key, out oldValue) == false)
                    {
                        oldValue = GetDefaultValue(f);
                    }
                }
                values.Add(oldValue);
                if (change != null)
                {
                    var newValue = change.ValueNew;
                    // Image fields take parsed ImageInfo objects and coordinate fields parsed
                    // GeoCoordinates; blank text clears either to null.
                    if (f.IType == Field.ITypeEnum.Field8)
                    {
                        if (newValue is string imageText && !string.IsNullOrWhiteSpace(imageText))
                        {
                            values[index] = ImageInfo.Parse(imageText);
                        }
                        else
                        {
                            values[index] = null;
                        }
                    }
                    else if (f.IType == Field.ITypeEnum.Field12)
                    {
                        if (newValue is string coordinateText && !string.IsNullOrWhiteSpace(coordinateText))
                        {
                            values[index] = GeoCoordinate.Parse(coordinateText);
                        }
                        else
                        {
                            values[index] = null;
                        }
                    }
                    else
                    {
                        // Every other field type stores the string form produced by
                        // TreeRecord.GetValueString.
                        values[index] = await TreeRecord.GetValueString(space, f, newValue);
                    }
                }

                index++;
            }
            treeItem.Values = values;
        }

        /// <summary>
        /// Field2 fields default to an empty string; every other type uses the field's own
        /// DefaultValue, which may be null.
        /// </summary>
        private static string GetDefaultValue(Tree3Info.Field f)
        {
            if (f.IType == Tree3Info.Field.ITypeEnum.Field2)
            {
                return "";
            }
            else
            {
                return f.DefaultValue;
            }
        }

        /// <summary>
        /// Converts entries from the snag change repository into unsynced records and stores them
        /// with the manager. Entries with no temporary id and a positive tree id edit a stored
        /// record; entries with a temporary id and a tree id below 1 form new records, grouped per
        /// temporary id.
        /// </summary>
        public async Task Transition(Space space, ZaltenexDataSource pds)
        {
            var sds = pds.Snags;
            var manager = sds.Manager;
            var tiToplevel = await sds.GetTreeInfo();
            if (tiToplevel != null)
            {
                var records = TreeRecordReader.GetRecords(tiToplevel).ToList();
                var transitioned = new List<TreeRecord>();

                var fields = tiToplevel.Fields;
                var scr = new SnagChangeRepository(new JsonSerializerWP7(), space);
                var changes = (await scr.GetAllAsync()).ToList();
                var group1 = changes.Where(s => s.TreeId > 0 && s.TemporaryId == null).GroupBy(o => o.TreeId);
                var group2 = changes.Where(s => s.TreeId < 1 && s.TemporaryId != null).GroupBy(o => o.TemporaryId!.Value).OrderBy(o => o.Key);

                var z1 = new List<TreeRecord>();
                foreach (var g in group2)
                {
                    var x = g.Key;
                    var record = await GetRecord(space, tiToplevel, fields, g, null, x, null);
                    // The old temporary id is only used to select its changes; each new record
                    // gets a fresh unique integer from the space.
                    record.TemporaryRecordId = await space.GetUniqueInteger(); 
                    z1.Add(record);
                }
                transitioned.AddRange(z1);

                var z2 = new List<TreeRecord>();
                foreach (var g in group1)
                {
                    var key = g.Key;
                    int? custom = null;
                    // Changes for a tree id with no stored record are dropped.
                    var rl = records.SingleOrDefault(r => r.TreeId.Value == key);
                    if (rl != null)
                    {
                        var record = await GetRecord(space, tiToplevel, fields, g, key, custom, rl);
                        z2.Add(record);
                    }
                }

                // Each stored record is kept in its original order, swapped for its changed
                // version where one exists; new records come first.
                foreach (var r1 in records)
                {
                    var r2 = z2.SingleOrDefault(r2 => r2.TreeId.Value == r1.TreeId.Value);
                    transitioned.Add(r2 ?? r1);
                }

                // Records rebuilt from changes are marked unsynced, so the next ExecuteAsync
                // uploads them.
                await manager.SetAsync(transitioned.ToArray(), fields);
            }
        }

        /// <summary>
        /// Applies one group of changes to an empty item, converts it to a TreeRecord and marks it
        /// unsynced; a null treeId gives tree id 0, which matches the TreeId of changes for new
        /// records.
        /// </summary>
        private async Task<TreeRecord> GetRecord(Space space, Tree3Info ti, List<Field> fields, IGrouping<int, Change> p, int? treeId, int? temporaryId, TreeRecord original)
        {
            var cs1 = p.ToList();
            var item = new Tree3Info.Item();
            item.TreeId = treeId ?? 0;
            await ApplyChangesToItem(space, ti, cs1, temporaryId, item, original);
            var record = TreeRecordReader.GetRecord(fields, item);
            record.Synced = false;
            return record;
        }
    }
}
