/*
 * Keeps one ordered in-memory list of TreeRecords, with a parallel list of SnagRecords, and writes
 * the whole list back through SnagsDataSource after every change. Records holding a
 * TemporaryRecordId come first, highest id first, followed by records holding a TreeId, highest id
 * first. Each public method that touches the lists takes the shared lock and then calls an
 * Internal variant that expects the lock to be held already. The list is loaded lazily by
 * GetCurrentRecordsInternal when it is null, so Reset only clears it and the next read reloads it.
 * New records get a unique temporary id from the space, and their starting values come from
 * CreateNewInternal or ApplyValues.
 */
namespace Torbeno.Mobile.Data
{
    using Torbeno;
    using Torbeno.Dto;
    using Torbeno.Mobile.NorroTor;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// A centralized manager for snags that builds SnagRecords from Tree3Info items.
    /// New records are ordered by descending TemporaryRecordId and placed before
    /// the server records, which are ordered by descending tree Id.
    /// </summary>
    public class SnagManager
    {
        private readonly Space space;
        private readonly SnagsDataSource source;
        /// <summary>
        /// Fields from the last Tree3Info that was applied; ApplyValues and ApplyPresetValues read
        /// them, so a set or load must run before either is used.
        /// </summary>
        private IList<Tree3Info.Field> fields;
        /// <summary>
        /// Ordered records, parallel by index to currentSnags; null means not loaded yet.
        /// </summary>
        private List<TreeRecord> current;
        private List<SnagRecord> currentSnags;
        /// <summary>
        /// Static, so one lock is shared by every SnagManager instance, not one per manager.
        /// </summary>
        private static readonly AsyncLockSlim Lock = new AsyncLockSlim();
        /// <summary>
        /// Bank holidays used for deadline defaults; stays null until SetBankHolidays has finished.
        /// </summary>
        private List<HoursBankHolyRow> baHo;

        public SnagManager(Space space, SnagsDataSource source)
        {
            this.space = space;
            this.source = source;
            // Holidays are loaded in the background only in local mode; until they arrive,
            // GetDefaultDeadLineValue uses its plain 14-day fallback.
            if (source.Source.Mode == RetrievalMode.Local)
            {
                //// should be responsive:
                Task.Run(async () =>
                {
                    await this.SetBankHolidays();
                });
            }
        }

        /// <summary>
        /// Clears only the record list, not currentSnags or fields; the next
        /// GetCurrentRecordsInternal call reloads both lists from the source.
        /// </summary>
        public void Reset()
        {
            this.current = null;
        }

        public async Task<TreeRecord[]> SetAsync(Tree3Info info)
        {
            using (await Lock.LockAsync())
            {
                return await this.SetInternalAsync(info);
            }
        }

        /// <summary>
        /// Caller must hold Lock; parses the tree info into records and rebuilds both lists from
        /// them.
        /// </summary>
        private async Task<TreeRecord[]> SetInternalAsync(Tree3Info info)
        {
            var records = TreeRecordReader.GetRecords(info);
            await this.SetInternalAsync(records, info.Fields);
            return this.current.ToArray();
        }

        /// <summary>
        /// Caller must hold Lock, and current must already be loaded, because ResetInternalAsync
        /// reads it.
        /// </summary>
        private async Task<TreeRecord[]> ResetSnagInternalAsync(Tree3Info info, SnagRecord snag)
        {
            var records = TreeRecordReader.GetRecords(info);
            await this.ResetInternalAsync(records, info.Fields, snag);
            return this.current.ToArray();
        }

        /// <summary>
        /// Rebuilds the list from current, not from records; records is only searched for the
        /// server copy of the given snag. Entries with neither id are dropped.
        /// </summary>
        protected async Task ResetInternalAsync(TreeRecord[] records, IList<Tree3Info.Field> fields, SnagRecord snag)
        {
            this.fields = fields;
            var newItems = this.current.Where(r => r.TemporaryRecordId is not null).OrderByDescending(r => r.TemporaryRecordId.Value);
            var newServerItems = this.current.Where(r => r.TreeId is not null).OrderByDescending(r => r.TreeId.Value);
            var serverItems = records.Where(r => r.TreeId is not null).OrderByDescending(r => r.TreeId.Value);
            var currentList = newItems.Concat(newServerItems).ToList();

            //// For the selected snag remove it if it exists.
            if (snag.TemporaryRecordId != null)
            {
                currentList = currentList.Where(r => r.TemporaryRecordId != snag.TemporaryRecordId).ToList();
            }
            else
            {
                var snagRecord = serverItems.FirstOrDefault(r => r.TreeId == snag.TreeId);
                //// save for insertion:
                if (snagRecord != null)
                {
                    // Finds the snag's index in the list, so the server copy can take the same
                    // slot.
                    var position = 0;
                    foreach (var item in currentList)
                    {
                        if (item.TreeId == snag.TreeId)
                        {
                            break;
                        }

                        position++;
                    }

                    // When the snag is not in the list, position equals Count and becomes Count -
                    // 1; for example, with 3 entries the server copy is inserted at index 2. On an
                    // empty list position becomes -1, which List.Insert rejects with an exception.
                    if (position == currentList.Count)
                    {
                        position--;
                    }

                    currentList = currentList.Where(r => r.TreeId != snag.TreeId).ToList();
                    currentList.Insert(position, snagRecord);
                }
            }

            // currentSnags is rebuilt from current so the two lists stay parallel, and then the
            // full list is written.
            this.current = currentList;
            this.currentSnags = this.current.Select(r => new SnagRecord(fields, r)).ToList();
            await this.SaveAsync();
        }

        public async Task SetAsync(TreeRecord[] records, IList<Tree3Info.Field> fields)
        {
            using (await Lock.LockAsync())
            {
                await this.SetInternalAsync(records, fields);
            }
        }

        /// <summary>
        /// Caller must hold Lock. Records with neither TemporaryRecordId nor TreeId are left out of
        /// the result.
        /// </summary>
        protected async Task SetInternalAsync(TreeRecord[] records, IList<Tree3Info.Field> fields)
        {
            this.fields = fields;
            var newItems = records.Where(r => r.TemporaryRecordId is not null).OrderByDescending(r => r.TemporaryRecordId.Value);
            var serverItems = records.Where(r => r.TreeId is not null).OrderByDescending(r => r.TreeId.Value);
            this.current = newItems.Concat(serverItems).ToList();
            this.currentSnags = this.current.Select(r => new SnagRecord(fields, r)).ToList();
            await this.SaveAsync();
        }

        /// <summary>
        /// Loads current first, because ResetInternalAsync reorders the existing list; nothing
        /// changes if the source has no tree info or no items.
        /// </summary>
        public async Task ResetSnagAsync(SnagRecord snag)
        {
            using (await Lock.LockAsync())
            {
                var info = await this.source.GetTreeInfo();
                if (info is not null && info.Items is not null)
                {
                    await this.GetCurrentRecordsInternal();
                    await this.ResetSnagInternalAsync(info, snag);
                }
            }
        }

        public async Task ResetAsync()
        {
            using (await Lock.LockAsync())
            {
                var info = await this.source.GetTreeInfo();
                if (info is not null && info.Items is not null)
                {
                    await this.SetInternalAsync(info);
                }
            }
        }

        /// <summary>
        /// Writes the entire current list, not just the changed record; current must be non-null.
        /// </summary>
        protected async Task SaveAsync()
        {
            await this.source.WriteRecords(this.current.ToArray());
        }

        public async Task SaveAsync(SnagRecord snag)
        {
            using (await Lock.LockAsync())
            {
                await this.SaveInternalAsync(snag);
            }
        }

        /// <summary>
        /// Caller must hold Lock. A record not yet in the list is prepended to both lists only when
        /// it has no TreeId; an unknown server record is not added, but the list is still written.
        /// </summary>
        private async Task SaveInternalAsync(SnagRecord snag)
        {
            await this.GetCurrentRecordsInternal();
            // SingleOrDefault throws if the record matches more than one entry.
            var pos = this.current.SingleOrDefault(s => s == snag.Record);
            var rec = snag.Record;
            if (pos == null)
            {
                if (rec.TreeId is null)
                {
                    this.current.Insert(0, rec);
                    this.currentSnags.Insert(0, snag);
                }
            }

            await this.SaveAsync();
        }

        /// <summary>
        /// Duplicates pass the original snag and no mark, so CreateNew clones its values and leaves
        /// Mark null.
        /// </summary>
        public Task<SnagRecord> DuplicateAsync(SnagRecord snag, AppState state, HomePageInfo hpi, Dictionary<string, ImageInfo> images)
        {
            return this.CreateNew(snag, state, hpi, images, null);
        }

        public async Task DeleteAsync(SnagRecord snag)
        {
            using (await Lock.LockAsync())
            {
                await this.DeleteInternalAsync(snag);
            }
        }

        /// <summary>
        /// Caller must hold Lock; removing an absent record or snag leaves the lists unchanged, but
        /// they are still written.
        /// </summary>
        private async Task DeleteInternalAsync(SnagRecord snag)
        {
            this.current.Remove(snag.Record);
            this.currentSnags.Remove(snag);
            await this.SaveAsync();
        }

        public async Task DeleteAsync(TreeRecord record)
        {
            using (await Lock.LockAsync())
            {
                // Uses currentSnags without loading it first; Single throws unless exactly one
                // snag wraps the record.
                var snag = this.currentSnags.Single(s => s.Record == record);
                await this.DeleteInternalAsync(snag);
            }
        }

        public async Task<IEnumerable<TreeRecord>> GetCurrentRecords()
        {
            using (await Lock.LockAsync())
            {
                return await this.GetCurrentRecordsInternal();
            }
        }

        /// <summary>
        /// Caller must hold Lock. When nothing is stored yet but the tree info has items, the list
        /// is built from the tree info. Otherwise the stored records are used, even when there are
        /// none.
        /// </summary>
        private async Task<IEnumerable<TreeRecord>> GetCurrentRecordsInternal()
        {
            if (this.current is null)
            {
                var ti = await this.source.GetTreeInfo();
                if (ti is not null)
                {
                    var fields = ti.Fields;
                    var records = await this.source.ReadRecordsAsync(fields);
                    if (!records.Any() && ti.Items is not null && ti.Items.Any())
                    {
                        await this.SetInternalAsync(ti);
                    }
                    else
                    {
                        await this.SetInternalAsync(records, fields);
                    }
                }
            }

            // If the source returned no tree info, current stays null, so the next call tries to
            // load again.
            return this.current ?? new List<TreeRecord>();
        }

        public async Task<IEnumerable<SnagRecord>> GetCurrentSnags()
        {
            using (await Lock.LockAsync())
            {
                await this.GetCurrentRecordsInternal();
                return this.currentSnags ?? new List<SnagRecord>();
            }
        }

        /// <summary>
        /// The record is built outside the lock, and only the save into the lists takes it, so the
        /// lock is not held during the source and space calls.
        /// </summary>
        public async Task<SnagRecord> CreateNew(SnagRecord original, AppState state, HomePageInfo hpi, Dictionary<string, ImageInfo> images, RenderingInfoExt mark)
        {
            var ti = await this.source.GetTreeInfo();
            if (ti is null)
            {
                throw new InvalidOperationException();
            }

            var fields = ti.Fields;

            TreeRecord newRecord;
            if (original == null)
            {
                // A new record gets default values from the fields; a copy takes the original's
                // values through ApplyValues.
                newRecord = await this.CreateNewInternal(fields, hpi);
            }
            else
            {
                newRecord = this.Clone(original.Record, state, hpi, images);
            }

            var nextTemporaryRecord = await this.space.GetUniqueInteger();
            newRecord.TemporaryRecordId = nextTemporaryRecord;
            newRecord.Synced = false;
            newRecord.Mark = mark;
            if (newRecord.Mark != null)
            {
                // The mark gets the negated temporary id; for example, temporary id 7 gives a mark
                // TreeId of -7.
                newRecord.Mark.TreeId = nextTemporaryRecord * -1;
            }

            var snag = new SnagRecord(fields, newRecord);
            using (await Lock.LockAsync())
            {
                await this.SaveInternalAsync(snag);
            }

            return snag;
        }

        /// <summary>
        /// Starts from an empty TreeRecord, so only Values is carried over, after the rewriting
        /// done by ApplyValues.
        /// </summary>
        private TreeRecord Clone(TreeRecord original, AppState state, HomePageInfo hpi, Dictionary<string, ImageInfo> images)
        {
            var record = new TreeRecord();
            var originalValues = original.Values;
            this.ApplyValues(record, originalValues, true, state, hpi, images);
            return record;
        }

        /// <summary>
        /// Reads the second entry in the list; a new record that SaveInternalAsync inserted at
        /// index 0 is skipped, so the values come from the entry just after it.
        /// </summary>
        public async Task ApplyMostRecentValues(SnagRecord snag)
        {
            TreeRecord shouldBeLast;
            using (await Lock.LockAsync())
            {
                // Only the lookup runs under the lock; applying the values and fetching home
                // screen info happen after it is released.
                shouldBeLast = this.current.Skip(1).FirstOrDefault();
            }

            if (shouldBeLast is not null)
            {
                var record = snag.Record;
                var values = shouldBeLast.Values;
                var info = await this.source.Source.GetHomeScreenInfo();
                // state is null here, so the photo step and all Duplicate_* resets are skipped,
                // while cloning still resets date, member and message fields.
                this.ApplyValues(record, values, true, null, info, null);
            }
        }

        /// <summary>
        /// Copies the dictionary first, so originalValues is never modified, and then replaces
        /// record.Values with the copy.
        /// </summary>
        public void ApplyValues(TreeRecord record, IDictionary<string, object> originalValues, bool cloning, AppState state, HomePageInfo hpi, Dictionary<string, ImageInfo> images)
        {
            var values = new Dictionary<string, object>(originalValues);
            // Single throws unless the fields contain exactly one Message field.
            var messageFieldIntern = this.fields.Single(f => f.IType == Tree3Info.Field.ITypeEnum.Message).Intern;
            var integerFields = this.fields.Where(f => f.IType == Tree3Info.Field.ITypeEnum.Image).Select(f => f.Intern);
            foreach (var integerField in integerFields)
            {
                // Image field values are always cleared, and are only refilled below when photos
                // are duplicated.
                values[integerField] = null;
            }

            if (state is not null
                && state.Duplicate_Fotos)
            {
                if (images != null && images.Count > 0)
                {
                    foreach (var image in images)
                    {
                        // Image entries are written under their dictionary keys without checking
                        // that those keys are fields.
                        values[image.Key] = image.Value;
                    }
                }
            }

            values[messageFieldIntern] = "";
            if (cloning)
            {
                // Date007 is cleared whether or not such a field exists, so the key is always
                // present after cloning.
                values["Date007"] = null;
                if (this.fields.Where(f => f.Intern == "Int002").Any())
                {
                    values["Int002"] = hpi.MemberId;
                }

                if (this.fields.Where(f => f.Intern == "Date001").Any())
                {
                    // Creation date set to the current UTC time, boxed as a nullable DateTime.
                    DateTime? temp = DateTime.UtcNow;
                    values["Date001"] = temp;
                }

                if (state is not null)
                {
                    // Each Duplicate_* flag that is false resets its field to that field's
                    // DefaultValue, or to an empty string for text fields; the company and
                    // deadline fields are reset to null instead.
                    if (state.Duplicate_Company == false)
                    {
                        values["Int009"] = null;
                    }

                    if (state.Duplicate_Room == false)
                    {
                        var def = string.Empty;
                        var defaultValue = this.fields.Where(f => f.Intern.Equals("Char010", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (defaultValue is not null && defaultValue.DefaultValue is not null)
                        {
                            def = defaultValue.DefaultValue;
                        }

                        values["Char010"] = def;
                    }

                    if (state.Duplicate_ShortDescription == false)
                    {
                        var shortDescriptionStr = string.Empty;
                        var shortDescription = this.fields.Where(f => f.Intern.Equals("treeName", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (shortDescription is not null && shortDescription.DefaultValue is not null)
                        {
                            shortDescriptionStr = shortDescription.DefaultValue;
                        }

                        values["treeName"] = shortDescriptionStr;
                    }

                    if (state.Duplicate_Description == false)
                    {
                        var descriptionStr = string.Empty;
                        var description = this.fields.Where(f => f.Intern.Equals("Char001", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (description is not null && description.DefaultValue is not null)
                        {
                            descriptionStr = description.DefaultValue;
                        }

                        values["Char001"] = descriptionStr;
                    }

                    if (state.Duplicate_InternalDescription == false)
                    {
                        var internalDescriptionStr = string.Empty;
                        var internalDescription = this.fields.Where(f => f.Intern.Equals("Char012", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (internalDescription is not null && internalDescription.DefaultValue is not null)
                        {
                            internalDescriptionStr = internalDescription.DefaultValue;
                        }

                        values["Char012"] = internalDescriptionStr;
                    }

                    if (state.Duplicate_Deadline == false)
                    {
                        values["Date002"] = null;
                    }
                }
            }

            // These fields are cleared on every call, cloning or not, but only when the field
            // exists in the current field list.
            if (this.fields.Where(f => f.Intern == "Char024").Any())
            {
                values["Char024"] = null;
            }

            if (this.fields.Where(f => f.Intern == "Char149").Any())
            {
                values["Char149"] = null;
            }

            if (this.fields.Where(f => f.Intern == "Char027").Any())
            {
                values["Char027"] = null;
            }

            if (this.fields.Where(f => f.Intern == "Char028").Any())
            {
                values["Char028"] = null;
            }

            if (this.fields.Where(f => f.Intern == "Char029").Any())
            {
                values["Char029"] = null;
            }

            if (this.fields.Where(f => f.Intern == "Int011").Any())
            {
                values["Int011"] = null;
            }

            if (this.fields.Where(f => f.Intern == "Int012").Any())
            {
                values["Int012"] = null;
            }

            record.Values = values;
        }

        /// <summary>
        /// Uses the manager's fields for the parsing functions, not the snag's own. The method
        /// contains no await, so it finishes synchronously.
        /// </summary>
        public async Task ApplyPresetValues(SnagRecord snag, PresetItem presetItem)
        {
            var functs = TreeRecordReader.GetReadFunctions(fields);
            foreach (var item in presetItem.dicFields)
            {
                // Blank preset values are skipped, so they never overwrite an existing value.
                if (!string.IsNullOrWhiteSpace(item.Value))
                {
                    // get fieldInfo:
                    var field = snag.GetFieldOrNullByName(item.Key);
                    if (field is not null
                        && field.IType != Tree3Info.Field.ITypeEnum.Image
                        && field.Access == Tree3Info.Field.AccEnum.Enabled)
                    {
                        if (functs.ContainsKey(item.Key))
                        {
                            var val = functs[item.Key].Invoke(item.Value);
                            if (val is not null)
                            {
                                // A value is written only when a read function exists for the key
                                // and it returns non-null.
                                snag.Record.SetValue(item.Key, val);
                            }
                        }

                        // The record is marked unsynced for any eligible field, even when no value
                        // was set.
                        snag.Record.Synced = false;
                    }
                }
            }
        }

        /// <summary>
        /// Fills baHo, which GetDefaultDeadLineValue reads; any deadline computed before this
        /// finishes uses the 14-day fallback.
        /// </summary>
        public async Task SetBankHolidays()
        {
            var BaHo = await this.source.GetBankHolidays();
            this.baHo = BaHo.data;
        }

        /// <summary>
        /// Builds one value per field, in field order, skipping PsType fields, and then turns the
        /// item into a record through TreeRecordReader.
        /// </summary>
        private async Task<TreeRecord> CreateNewInternal(List<Tree3Info.Field> fields, HomePageInfo hpi)
        {
            var item = new Tree3Info.Item();

            var i = 0;
            foreach (var field in fields)
            {
                if (field.IType != Tree3Info.Field.ITypeEnum.PsType)
                {
                    if (field.IType == Tree3Info.Field.ITypeEnum.Message)
                    {
                        item.Values.Add(string.Empty);
                    }
                    else if (field.Intern.Equals("Date001", StringComparison.OrdinalIgnoreCase))
                    {
                        var now = DateTime.UtcNow;
                        DateTime? temp = now;
                        item.Values.Add(temp);
                    }
                    else if (field.Intern.Equals("Int002", StringComparison.OrdinalIgnoreCase))
                    {
                        item.Values.Add(hpi.MemberId);
                    }
                    else if (field.Intern.Equals("Date002", StringComparison.OrdinalIgnoreCase))
                    {
                        // The deadline default comes from the field's DefaultFunc and the loaded
                        // bank holidays.
                        item.Values.Add(this.GetDefaultDeadLineValue(field.DefaultFunc));
                    }
                    else
                    {
                        // Any other field takes its DefaultValue, which may be null.
                        item.Values.Add(field.DefaultValue);
                    }

                    i++;
                }
            }

            return TreeRecordReader.GetRecord(fields, item);
        }

        /// <summary>
        /// Falls back to the date part of UTC now plus 14 days; for example, 10:30 UTC on day 3
        /// gives midnight of day 17. That fallback is replaced only when defaultFunc is non-empty,
        /// holidays are loaded and GetDateDefault returns a value.
        /// </summary>
        private DateTime GetDefaultDeadLineValue(string defaultFunc)
        {
            var now = DateTime.UtcNow;
            var defaultDate = now.AddDays(14).Date;
            if (!string.IsNullOrEmpty(defaultFunc))
            {
                if (baHo is not null)
                {
                    var result = UtilAddDayNet6.GetDateDefault(defaultFunc, baHo);
                    if (result is not null && result.HasValue)
                    {
                        defaultDate = result.Value;
                    }
                }
            }

            return defaultDate;
        }
    }
}
