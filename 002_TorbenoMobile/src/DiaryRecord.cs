/*
 * Wraps one TreeRecord and exposes its columns as typed Tree3Value objects, each keyed by a
 * field's internal name. The objects are created on first access and cached in Values. For fields
 * that are not of the File type, a change on the wrapper is written back to the record, clears the
 * synced flags and raises ModifiedAsync. TreeId, TemporaryRecordId and Synced are captured from
 * the record in the constructor, and their setters throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torbeno.Dto;

namespace Torbeno.Mobile
{
    public class DiaryRecord : ITreeIdentifyable
    {
        readonly IList<Torbeno.Tree3Info.Field> fields;

        public Torbeno.Dto.TreeRecord Record { get; protected set; }
        /// <summary>
        /// Handlers are awaited one invocation at a time from OnModified. The field is public, so
        /// callers can assign it directly as well as add to it.
        /// </summary>
        public AsyncEventHandler ModifiedAsync;

        /// <summary>
        /// True when the record has no server TreeId yet.
        /// </summary>
        public bool IsLocalOnly
        {
            get { return !TreeId.HasValue; }
        }

        protected async Task OnModified(EventArgs e)
        {
            AsyncEventHandler handler = ModifiedAsync;
            if (handler != null)
                await handler(this, e);
        }


        /// <summary>
        /// Starts as Record.Synced. It is set to false here and on Record whenever an edit actually
        /// changes a value.
        /// </summary>
        private bool synced;
        public bool Synced
        {
            get { return synced; }
            set { throw new NotSupportedException(); }
        }
        /// <summary>
        /// A snapshot taken at construction, so later changes to Record.TreeId are not seen here.
        /// </summary>
        private readonly int? treeId;
        public int? TreeId
        {
            get { return treeId; }
            set { throw new NotSupportedException(); }
        }
        private readonly int? temporaryRecordId;
        public int? TemporaryRecordId
        {
            get { return temporaryRecordId; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Each typed property reads one column by its internal name. That name must exist in
        /// fields, or GetIndexOfField throws ArgumentException on first access.
        /// </summary>
        public Tree3Value<string> InternalId
        {
            get { return GetValue<string>("treeNum1"); }

        }
        public Tree3Value<DateTime?> Date
        {
            get { return GetValue<DateTime?>("Date001"); }
        }

        public Tree3Value<int?> Type
        {
            get { return GetValue<int?>("Char001"); }
        }
        public Tree3Value<int?> Creator
        {
            get { return GetValue<int?>("Int001"); }
        }
        public Tree3Value<int?> LiableMemberId
        {
            get { return GetValue<int?>("Int002"); }
        }

        public Tree3Value<string> Weather
        {
            get { return GetValue<string>("Char003"); }
        }
        public Tree3Value<string> TemperatureFrom
        {
            get { return GetValue<string>("Char004"); }
        }
        public Tree3Value<string> TemperatureTo
        {
            get { return GetValue<string>("Char005"); }
        }
        public Tree3Value<string> Precipitation
        {
            get { return GetValue<string>("Char011"); }
        }

        public Tree3Value<string> Section
        {
            get { return GetValue<string>("Char090"); }
        }
        public Tree3Value<string> BuildingElement
        {
            get { return GetValue<string>("Char006"); }
        }
        public Tree3Value<string> Level
        {
            get { return GetValue<string>("Char007"); }
        }
        public Tree3Value<string> Area
        {
            get { return GetValue<string>("Char008"); }
        }
        public Tree3Value<string> ExtraAreas
        {
            get { return GetValue<string>("Char009"); }
        }

        public Tree3Value<DateTime?> HinderanceDateFrom
        {
            get { return GetValue<DateTime?>("Date002"); }
        }
        public Tree3Value<DateTime?> HinderanceDateTo
        {
            get { return GetValue<DateTime?>("Date003"); }
        }
        public Tree3Value<string> HinderanceReason
        {
            get { return GetValue<string>("Char017"); }
        }

        public Tree3Value<double?> CountOfPersons
        {
            get { return GetValue<double?>("Real001"); }
        }
        public Tree3Value<string> Equipment
        {
            get { return GetValue<string>("Char014"); }
        }
        public Tree3Value<string> CompletedWorks
        {
            get { return GetValue<string>("Char015"); }
        }
        public Tree3Value<string> Special
        {
            get { return GetValue<string>("Char028"); }
        }

        public Tree3Value<double?> CountOfForemans
        {
            get { return GetValue<double?>("Real002"); }
        }
        public Tree3Value<double?> CountOfWorkers
        {
            get { return GetValue<double?>("Real003"); }
        }
        public Tree3Value<double?> CountOfHelpers
        {
            get { return GetValue<double?>("Real004"); }
        }
        public Tree3Value<string> CompletedWorksFirma
        {
            get { return GetValue<string>("Char018"); }
        }
        public Tree3Value<string> Disruptions
        {
            get { return GetValue<string>("Char019"); }
        }
        public Tree3Value<string> QualityManagemant
        {
            get { return GetValue<string>("Char020"); }
        }
        public Tree3Value<string> WorkProgress
        {
            get { return GetValue<string>("Char010"); }
        }
        public Tree3Value<string> SpecialEvents
        {
            get { return GetValue<string>("Char016"); }
        }

        /// <summary>
        /// The image properties read Int-named columns as ImageInfo. Whether their edits reach the
        /// record depends on the field's IType, because File fields get no change subscription.
        /// </summary>
        public Tree3Value<ImageInfo> Image1
        {
            get { return GetValue<ImageInfo>("Int003"); }
        }
        public Tree3Value<ImageInfo> Image2
        {
            get { return GetValue<ImageInfo>("Int004"); }
        }
        public Tree3Value<ImageInfo> Image3
        {
            get { return GetValue<ImageInfo>("Int005"); }
        }
        public Tree3Value<ImageInfo> Image4
        {
            get { return GetValue<ImageInfo>("Int006"); }
        }
        public Tree3Value<ImageInfo> Image5
        {
            get { return GetValue<ImageInfo>("Int011"); }
        }
        public Tree3Value<ImageInfo> Image6
        {
            get { return GetValue<ImageInfo>("Int012"); }
        }
        public Tree3Value<ImageInfo> Image7
        {
            get { return GetValue<ImageInfo>("Int013"); }
        }
        public Tree3Value<ImageInfo> Image8
        {
            get { return GetValue<ImageInfo>("Int014"); }
        }
        public Tree3Value<ImageInfo> Image9
        {
            get { return GetValue<ImageInfo>("Int015"); }
        }
        public Tree3Value<ImageInfo> Image10
        {
            get { return GetValue<ImageInfo>("Int016"); }
        }
        public Tree3Value<ImageInfo> Image11
        {
            get { return GetValue<ImageInfo>("Int017"); }
        }
        public Tree3Value<ImageInfo> Image12
        {
            get { return GetValue<ImageInfo>("Int018"); }
        }

        /// <summary>
        /// Caches one wrapper per field name, so repeated property reads return the same instance
        /// and the handler is attached only once. If the same name is later requested as a
        /// different T, the cast in GetValue throws InvalidCastException.
        /// </summary>
        private IDictionary<string, Tree3Value> Values = new Dictionary<string, Tree3Value>();

        /// <summary>
        /// The record must be non-null, since its ids and Synced flag are read right away. The
        /// field list must cover every column the properties use.
        /// </summary>
        public DiaryRecord(IList<Torbeno.Tree3Info.Field> fields, Torbeno.Dto.TreeRecord record)
        {
            this.fields = fields;
            Record = record;
            this.treeId = Record.TreeId;
            this.temporaryRecordId = Record.TemporaryRecordId;
            synced = Record.Synced;
        }

        public async Task ResetAsync()
        {
            // Dropping the cache makes the next property read rebuild its wrapper from the current
            // Record values.
            Values.Clear();

            await OnModified(EventArgs.Empty);

            foreach (KeyValuePair<string, Torbeno.Mobile.Tree3Value> value in Values)
                value.Value.NotifyOfPropertyChange("");
        }

        /// <summary>
        /// Does a linear scan by Intern where the first match wins. An unknown name throws instead
        /// of returning -1.
        /// </summary>
        private int GetIndexOfField(string fieldName)
        {
            for (int i = 0; i < fields.Count; i++)
                if (fields[i].Intern == fieldName)
                    return i;
            throw new ArgumentException("Unknown field name '" + fieldName + "'", "fieldName");
        }

        /// <summary>
        /// On a cache miss, the field metadata is looked up, the stored value (or default) is read,
        /// wrapped and cached. For example, the first read of Date looks up "Date001", reads a
        /// DateTime? from Record and caches the wrapper under that name. Later reads return it
        /// straight from Values.
        /// </summary>
        protected Tree3Value<T> GetValue<T>(string fieldName)
        {
            Tree3Value tmp;
            if (Values.TryGetValue(fieldName, out tmp))
                return (Torbeno.Mobile.Tree3Value<T>)tmp;

            int index = GetIndexOfField(fieldName);
            Torbeno.Tree3Info.Field fieldInfo = fields[index];

            T value = Record.GetValueOrDefault<T>(fieldName);

            Tree3Value<T> result = new Tree3Value<T>(fieldInfo, value);
            Values[fieldName] = result;

            // File-type fields are skipped, so changes to them are not written to Record here and
            // do not mark the record unsynced.
            if (result.FieldInfo.IType != Tree3Info.Field.ITypeEnum.File)
            {
                result.PropertyChanged += (sender, e) =>
                {
                    tv_PropertyChanged<T>(fieldName, result);
                };
            }
            return result;
        }
        /// <summary>
        /// Runs as async void from the PropertyChanged callback, so the code raising the event does
        /// not wait for the ModifiedAsync handlers. The sync flags and the event are touched only
        /// when Record.SetValue reports true.
        /// </summary>
        private async void tv_PropertyChanged<T>(string fieldName, Tree3Value<T> tv)
        {
            T value = (T)tv.Value;
            if (SetValue(fieldName, value))
            {
                this.synced = false;
                Record.Synced = false;
                await OnModified(EventArgs.Empty);
            }
        }
        /// <summary>
        /// Writes to "Int001", the column behind Creator, are logged at debug level to the
        /// "general" logger, matching the name case-insensitively. The result of Record.SetValue
        /// decides whether the caller treats the record as modified.
        /// </summary>
        protected bool SetValue<T>(string fieldName, T value)
        {
            if(fieldName.Equals("Int001", StringComparison.OrdinalIgnoreCase))
                NLog.LogManager.GetLogger("general").Debug(string.Format("[SITEDIARY] {0} = {1}, value = {2}", nameof(fieldName), fieldName, value));
            return Record.SetValue(fieldName, value);
        }
    }
}
