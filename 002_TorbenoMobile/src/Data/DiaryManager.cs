/*
 * Keeps an in-memory list of tree records and a parallel list of DiaryRecord wrappers, loaded
 * lazily from a DiaryDataSource and written back through it after each add, delete or reload. Most
 * public methods take one static async lock and then call private or protected Internal methods,
 * which assume the lock is held and call each other without locking again. New records get a
 * temporary id from the Space and go to the front of both lists. ApplyValues and Clone use the
 * field list stored by the last load.
 */
namespace Torbeno.Mobile.Data
{
    using Torbeno;
    using Torbeno.Dto;
    using Torbeno.Mobile;
    using Torbeno.Mobile.NorroTor;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using static Torbeno.Tree3Info;
    
    public class DiaryManager
    {
        /// <summary>
        /// Static, so every DiaryManager instance shares this one lock, not just the calls on this
        /// object.
        /// </summary>
        private static AsyncLockSlim Lock = new AsyncLockSlim();

        Space space;
        DiaryDataSource source;
        IList<Field> fields;

        /// <summary>
        /// Null means not loaded yet, and GetCurrentRecordsInternal then reads from the source;
        /// currentDiary holds one DiaryRecord per entry, in the same order.
        /// </summary>
        List<TreeRecord> current = null;
        List<DiaryRecord> currentDiary = null;

        public DiaryManager(Space space, DiaryDataSource source)
        {
            this.space = space;
            this.source = source;
        }

        public void Reset()
        {
                // Only current is cleared, and no lock is taken; the next GetCurrentRecords or
                // GetCurrentDiary reloads both lists from the source.
                current = null;
        }

        public async Task<TreeRecord[]> SetAsync(Tree3Info info)
        {
            using (await Lock.LockAsync())
            {
                return await SetInternalAsync(info);
            }
        }

        private async Task<TreeRecord[]> SetInternalAsync(Tree3Info info)
        {
            // Returns a copy of the reordered list, not the list itself.
            var records = TreeRecordReader.GetRecords(info);
            await SetInternalAsync(records, info.Fields);
            return current.ToArray();
        }

        public async Task SetAsync(TreeRecord[] records, IList<Field> fields)
        {
            using (await Lock.LockAsync())
            {
                await SetInternalAsync(records, fields);
            }
        }

        protected async Task SetInternalAsync(TreeRecord[] records, IList<Field> fields)
        {
            // Kept for later ApplyValues calls, which read the PK, Insert and Image fields from
            // it.
            this.fields = fields;
            // Unsaved records come first, newest temporary id first, then synced ones by TreeId
            // descending: temporary ids 3 and 7 with TreeIds 10 and 12 give 7, 3, 12, 10. A record
            // with neither id is left out, and one with both appears twice.
            var temporaryRecords = records
                .Where(r => r.TemporaryRecordId != null)
                .OrderByDescending(r=>r.TemporaryRecordId.Value);
            var databaseRecords = records
                .Where(r => r.TreeId != null)
                .OrderByDescending(r => r.TreeId.Value);
            var items = temporaryRecords.Concat(databaseRecords).ToList();
            current = items;
            currentDiary = current
                .Select(r => new DiaryRecord(fields, r))
                .ToList();
            // The reordered list is written back at once, so the stored order matches memory.
            await SaveAsync();
        }

        public async Task ResetAsync()
        {
            using (await Lock.LockAsync())
            {
                var info = await source.GetTreeInfo();
                // When the source has no items, the current lists are kept unchanged.
                if (info != null && info.Items != null)
                {
                    await SetInternalAsync(info);
                }
            }
        }

        protected async Task SaveAsync()
        {
            await source.WriteRecords(current.ToArray());
        }

        public async Task SaveAsync(DiaryRecord diaryItem)
        {
            using (await Lock.LockAsync())
            {
                await SaveInternalAsync(diaryItem);
            }
        }

        private async Task SaveInternalAsync(DiaryRecord diaryItem)
        {
            // SingleOrDefault throws if the record appears more than once in the list.
            var existing = current.SingleOrDefault(s => s == diaryItem.Record);
            var v = diaryItem.Record;
            if (existing == null)
            {
                // An unknown record that already has a TreeId is not added, but the list is still
                // written.
                if (v.TreeId == null)
                {
                    // Index 0 keeps new records at the front, like the temporary-first order of
                    // SetInternalAsync; ApplyMostRecentValues relies on this.
                    current.Insert(0, v);
                    currentDiary.Insert(0, diaryItem);
                }
            }
            await SaveAsync();
        }

        public async Task<DiaryRecord> DuplicateAsync(DiaryRecord diaryItem, HomePageInfo hpi)
        {
            return await CreateNew(diaryItem, hpi);
        }
        public async Task<DiaryRecord> DuplicateAsync(DiaryRecord diaryItem, int? Type, int? Creator, DateTime? Date)
        {
            return await CreateNew(diaryItem, Type, Creator, Date, doSave: true);
        }

        public async Task DeleteAsync(DiaryRecord diaryItem)
        {
            using (await Lock.LockAsync())
            {
                await DeleteInternalAsync(diaryItem);
            }
        }

        private async Task DeleteInternalAsync(DiaryRecord diaryItem)
        {
            // List.Remove returns false instead of throwing when the item is absent, so the list
            // is written even if nothing was removed.
            current.Remove(diaryItem.Record);
            currentDiary.Remove(diaryItem);
            await SaveAsync();
        }

        public async Task DeleteAsync(TreeRecord record)
        {
            using (await Lock.LockAsync())
            {
                // Single throws unless exactly one diary entry wraps this record.
                var diaryItem = currentDiary.Single(s => s.Record == record);
                await DeleteInternalAsync(diaryItem);
            }
        }

        public async Task<IEnumerable<TreeRecord>> GetCurrentRecords()
        {
            using (await Lock.LockAsync())
            {
                return await GetCurrentRecordsInternal();
            }
        }

        private async Task<IEnumerable<TreeRecord>> GetCurrentRecordsInternal()
        {
            if (current == null)
            {
                var info = await source.GetTreeInfo();
                // With no tree info, current stays null, an empty list is returned and the next
                // call tries again.
                if (info != null)
                {
                    var fields = info.Fields;
                    var records = await source.ReadRecordsAsync(fields);
                    await SetInternalAsync(records, fields);
                }
            }
            return current ?? new List<TreeRecord>();
        }

        public async Task<IEnumerable<DiaryRecord>> GetCurrentDiary()
        {
            using (await Lock.LockAsync())
            {
                await GetCurrentRecordsInternal();
                return this.currentDiary
                    ?? new List<DiaryRecord>();
            }
        }

        public async Task<DiaryRecord> CreateNew(DiaryRecord original, HomePageInfo hpi)
        {
            return await CreateNew(original, null, hpi.MemberId, null, doSave: true);
        }

        public async Task<DiaryRecord> CreateNew(DiaryRecord original, int? Type, int? Creator, DateTime? Date, bool doSave)
        {
            // Tree info is read without the lock; the lock is taken only around saving the new
            // entry.
            var info = await source.GetTreeInfo();
            if (info == null)
            {
                throw new InvalidOperationException();
            }
            var fields = info.Fields;
            TreeRecord record;
            if (original == null)
            {
                record = await CreateNewInternal(fields);
            }
            else
            {
                // A duplicate starts from the original's values, with the PK, Insert and image
                // fields cleared by ApplyValues.
                record = Clone(original.Record);
            }
            // Each given value overwrites the cloned or default field; a null argument keeps what
            // the record already has.
            if (Type != null)
            {
                record.SetValue("Char001", Type);
            }
            if (Creator != null)
            {
                record.SetValue("Int001", Creator);
            }
            if (Date != null)
            {
                record.SetValue("Date001", Date);
            }
            // The temporary id and Synced false mark the record as local-only; SaveInternalAsync
            // adds it only if TreeId is null.
            var id = await this.space.GetUniqueInteger();
            record.TemporaryRecordId = id;
            record.Synced = false;

            var diaryItem = new DiaryRecord(fields, record);
            // With doSave false the entry is returned without being added to either list.
            if (doSave)
            {
                using (await Lock.LockAsync())
                {
                    await SaveInternalAsync(diaryItem);
                }
            }
            return diaryItem;
        }
        
        private TreeRecord Clone(TreeRecord original)
        {
            // Only Values are carried over; CreateNew then sets TemporaryRecordId and Synced.
            var result = new TreeRecord();
            var originalValues = original.Values;
            ApplyValues(result, originalValues, cloning: true);
            return result;
        }

        public async Task ApplyMostRecentValues(DiaryRecord diaryItem)
        {
            TreeRecord mostRecentRecord;
            using (await Lock.LockAsync())
            {
                // Takes the second entry, skipping index 0, where SaveInternalAsync puts the
                // newest record; with fewer than two entries nothing is applied.
                mostRecentRecord = current.Skip(1).FirstOrDefault();
            }
            if (mostRecentRecord != null)
            {
                // Applied outside the lock; the whole Values dictionary of diaryItem.Record is
                // replaced by a cleaned copy.
                ApplyValues(diaryItem.Record, mostRecentRecord.Values, cloning: true);
            }
        }

        public void ApplyValues(TreeRecord record, IDictionary<string,object> originalValues, bool cloning)
        {
            // Copying the dictionary leaves the source record's values untouched.
            var s = new Dictionary<string, object>(originalValues);
            // Single throws unless the field list has exactly one PK field.
            var iFieldName = fields.Single(f => f.IType == Field.ITypeEnum.PK).Intern;
            var targetFieldNames = fields.Where(f => f.IType == Field.ITypeEnum.Insert).Select(f => f.Intern).ToArray();
            foreach (var targetFieldName in targetFieldNames)
            {
                s[targetFieldName] = null;
            }
            s[iFieldName] = "";
            if (cloning)
            {
                s["Date007"] = null;
                // A copy is made without photos: it would share the original's local image files.
                foreach (var imageField in fields.Where(f => f.IType == Field.ITypeEnum.Image))
                {
                    s[imageField.Intern] = null;
                }
            }
            record.Values = s;
        }

        private async Task<TreeRecord> CreateNewInternal(List<Field> fields)
        {
            var item = new Tree3Info.Item();
            foreach (var f in fields)
            {
                // Identity fields get no slot, so item.Values follows the non-Identity fields in
                // order: PK gets an empty string and the others their DefaultValue.
                if (f.IType != Field.ITypeEnum.Identity)
                {
                    if (f.IType == Field.ITypeEnum.PK)
                    {
                        item.Values.Add("");
                    }
                    else
                    {
                        item.Values.Add(f.DefaultValue);
                    }
                }
            }
            return TreeRecordReader.GetRecord(fields, item);
        }
    }

}
