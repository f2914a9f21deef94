/*
 * Presents one tree record as typed snag fields, each looked up by its internal name in the field
 * list. GetValue builds a Tree3Value wrapper from Record on first access and caches it. For
 * non-file fields it hooks the wrapper's PropertyChanged, so an edit is written back with
 * Record.SetValue. An accepted edit, like a new Mark, clears the synced flags and then awaits the
 * ModifiedAsync handlers. TreeId, TemporaryRecordId and the starting synced state are copied from
 * Record once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Torbeno.Dto;

namespace Torbeno.Mobile
{
    /// <summary>
    /// A snag (defect) of the snag list, as typed field values over its TreeRecord. Built like
    /// DiaryRecord: each property is one field of the snag tree, found by its internal name.
    /// </summary>
    public class SnagRecord : ITreeIdentifyable
    {
        /// <summary>
        /// The field definitions matched on Intern; GetValue throws ArgumentException for a name
        /// that is not among them.
        /// </summary>
        readonly IList<Torbeno.Tree3Info.Field> fields;

        public Torbeno.Dto.TreeRecord Record { get; protected set; }
        /// <summary>
        /// Raised by ResetAsync and after each accepted field or mark change; OnModified awaits its
        /// handlers in turn.
        /// </summary>
        public AsyncEventHandler ModifiedAsync;

        public bool IsLocalOnly
        {
            // True when the record had no TreeId at construction; later changes to Record.TreeId
            // are not seen here.
            get { return !TreeId.HasValue; }
        }

        protected async Task OnModified(EventArgs e)
        {
            // The handler is copied first, so one removed between the null check and the call
            // still runs instead of throwing.
            AsyncEventHandler handler = ModifiedAsync;
            if (handler != null)
                await handler(this, e);
        }

        /// <summary>
        /// Starts as Record.Synced; in this class only SetUnsyncedAsync changes it, and only to
        /// false.
        /// </summary>
        private bool synced;
        public bool Synced
        {
            get { return synced; }
            // The setters throw, so these values come only from the record given to the
            // constructor.
            set { throw new NotSupportedException(); }
        }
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
        /// The snag's position on a plan. It is kept in Record; setting another mark counts as an
        /// edit like a field change.
        /// </summary>
        public RenderingInfoExt Mark
        {
            get { return Record.Mark; }
            set
            {
                // Assigning a mark that is equal by == does nothing, so the snag is not flagged
                // unsynced for a no-op.
                if (Record.Mark == value)
                    return;
                Record.Mark = value;
                // MarkChanged is async void, so the setter returns before the ModifiedAsync
                // handlers have finished.
                MarkChanged();
            }
        }

        public Tree3Value<string> InternalId
        {
            get { return GetValue<string>("treeNum1"); }
        }
        public Tree3Value<int?> Status
        {
            get { return GetValue<int?>("Char002"); }
        }
        public Tree3Value<int?> Type
        {
            get { return GetValue<int?>("Char007"); }
        }
        public Tree3Value<int?> Priority
        {
            get { return GetValue<int?>("Char020"); }
        }
        public Tree3Value<string> RoomId
        {
            get { return GetValue<string>("Char010"); }
        }
        public Tree3Value<string> Floor
        {
            get { return GetValue<string>("Char003"); }
        }
        public Tree3Value<string> Part
        {
            get { return GetValue<string>("Char004"); }
        }
        public Tree3Value<string> RoomType
        {
            get { return GetValue<string>("Char005"); }
        }
        public Tree3Value<string> HintLocation
        {
            get { return GetValue<string>("Char011"); }
        }
        public Tree3Value<int?> LiableMemberId
        {
            get { return GetValue<int?>("Int009"); }
        }
        public Tree3Value<int?> CreatorMemberId
        {
            get { return GetValue<int?>("Int002"); }
        }
        public Tree3Value<DateTime?> InitialDeadline
        {
            get { return GetValue<DateTime?>("Date002"); }
        }
        /// <summary>
        /// The extended deadline ("Nachfrist"); a duplicate starts without one.
        /// </summary>
        public Tree3Value<DateTime?> CurrentDeadline
        {
            get { return GetValue<DateTime?>("Date007"); }
        }
        public Tree3Value<string> NameShort
        {
            get { return GetValue<string>("treeName"); }
        }
        public Tree3Value<string> Name
        {
            get { return GetValue<string>("Char001"); }
        }
        public Tree3Value<string> Remarks
        {
            get { return GetValue<string>("Char012"); }
        }
        public Tree3Value<int?> CostsCats
        {
            get { return GetValue<int?>("Char021"); }
        }
        public Tree3Value<double?> Costs
        {
            get { return GetValue<double?>("Real001"); }
        }
        public Tree3Value<int?> Gewerk
        {
            get { return GetValue<int?>("Char140"); }
        }
        public Tree3Value<GeoCoordinate> Coordinate
        {
            get { return GetValue<GeoCoordinate>("Char024"); }
        }

        /// <summary>
        /// Photo slots are the Int fields 001, 003, 007 and 008.
        /// </summary>
        public Tree3Value<ImageInfo> Image1
        {
            get { return GetValue<ImageInfo>("Int001"); }
        }
        public Tree3Value<ImageInfo> Image2
        {
            get { return GetValue<ImageInfo>("Int003"); }
        }
        public Tree3Value<ImageInfo> Image3
        {
            get { return GetValue<ImageInfo>("Int007"); }
        }
        public Tree3Value<ImageInfo> Image4
        {
            get { return GetValue<ImageInfo>("Int008"); }
        }

        /// <summary>
        /// The feedback of the liable company; a duplicate starts without any of these.
        /// </summary>
        public Tree3Value<int?> FeedbackTyp
        {
            get { return GetValue<int?>("Char027"); }
        }
        public Tree3Value<string> FeedbackTitle
        {
            get { return GetValue<string>("Char149"); }
        }
        public Tree3Value<string> FeedbackComment
        {
            get { return GetValue<string>("Char028"); }
        }
        public Tree3Value<string> FeedbackHtmlContent
        {
            get { return GetValue<string>("Char029"); }
        }
        public Tree3Value<ImageInfo> FeedbackImage1
        {
            get { return GetValue<ImageInfo>("Int011"); }
        }
        public Tree3Value<ImageInfo> FeedbackImage2
        {
            get { return GetValue<ImageInfo>("Int012"); }
        }

        /// <summary>
        /// One wrapper per field name, so every read of a property returns the same instance, and
        /// its change handler is attached only once.
        /// </summary>
        private IDictionary<string, Tree3Value> Values = new Dictionary<string, Tree3Value>();

        public SnagRecord(IList<Torbeno.Tree3Info.Field> fields, Torbeno.Dto.TreeRecord record)
        {
            this.fields = fields;
            Record = record;
            // Captured here because TreeId, TemporaryRecordId and Synced expose these copies
            // rather than Record's live values.
            this.treeId = Record.TreeId;
            this.temporaryRecordId = Record.TemporaryRecordId;
            synced = Record.Synced;
        }

        /// <summary>
        /// Clearing the cache makes the next read rebuild each wrapper from Record.
        /// </summary>
        public async Task ResetAsync()
        {
            // Any later read rebuilds its wrapper with Record's current value; wrappers held
            // elsewhere stay detached from the cache.
            Values.Clear();

            await OnModified(EventArgs.Empty);

            // The cache was just cleared, so this reaches only the wrappers that ModifiedAsync
            // handlers re-created by reading properties. Each of them gets a notification with an
            // empty property name.
            foreach (KeyValuePair<string, Torbeno.Mobile.Tree3Value> value in Values)
                value.Value.NotifyOfPropertyChange("");
        }

        public bool FieldExists(string fieldName)
        {
            // Ordinal match on the internal name; the display name is not considered.
            return fields.Any(f => f.Intern == fieldName);
        }

        public Torbeno.Tree3Info.Field GetFieldOrNullByName(string fieldName)
        {
            return fields.FirstOrDefault(f => f.Intern == fieldName);
        }

        /// <summary>
        /// The colour of the snag's status as 0xAARRGGBB, taken from the status option's style
        /// ("color:red", "color:green" or "color: #RRGGBB;"). Null when the snag has no status or
        /// the option has no colour that can be read.
        /// </summary>
        public long? getStatusColor()
        {
            int? status = Status.Value;
            // Null when the snag has no status or the field defines no options.
            if (!status.HasValue || Status.FieldInfo.OptionValues == null)
                return null;

            foreach (var option in Status.FieldInfo.OptionValues)
            {
                int id;
                // Option entries hold the id text at index 0 and the style at index 2. Entries
                // that are null, have fewer than three items or have a non-integer id are skipped.
                // The first matching id wins; for example, ["3", …, "color: #00AA00;"] with Status
                // 3 yields 0xFF00AA00.
                if (option != null && option.Count > 2 && int.TryParse(option[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id == status.Value)
                    return ParseStyleColor(option[2]);
            }
            return null;
        }

        private static long? ParseStyleColor(string style)
        {
            if (style == null)
                return null;
            // For example, " color: #00AA00; " becomes "color: #00AA00" here and "#00AA00" after
            // the prefix is removed.
            string color = style.Trim().TrimEnd(';').Trim();
            if (color.StartsWith("color:", StringComparison.OrdinalIgnoreCase))
                color = color.Substring("color:".Length).Trim();

            if (color.Equals("red", StringComparison.OrdinalIgnoreCase))
                return 0xFFFF0000;
            if (color.Equals("green", StringComparison.OrdinalIgnoreCase))
                return 0xFF00FF00;

            long value;
            // HexNumber accepts no sign or prefix, so "#00AA00" parses to 0xAA00, and a length of
            // 7 then adds the alpha byte 0xFF000000.
            if (color.StartsWith("#") && long.TryParse(color.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                // #RRGGBB gets full opacity; #AARRGGBB is taken as it is.
                if (color.Length == 7)
                    return 0xFF000000 | value;
                // For example, "#80FF0000" is returned as 0x80FF0000; a short form like "#F00" has
                // length 4 and falls through to null.
                if (color.Length == 9)
                    return value;
            }
            // Other colour names, such as "blue", and text that is not hex both end here.
            return null;
        }

        private int GetIndexOfField(string fieldName)
        {
            for (int i = 0; i < fields.Count; i++)
                if (fields[i].Intern == fieldName)
                    return i;
            // Reached for an internal name that is not in the field list, such as a field that the
            // project's snag tree does not define.
            throw new ArgumentException("Unknown field name '" + fieldName + "'", "fieldName");
        }

        protected Tree3Value<T> GetValue<T>(string fieldName)
        {
            Tree3Value tmp;
            // The cached wrapper is cast to the requested T. Reading the same field with another
            // type throws InvalidCastException.
            if (Values.TryGetValue(fieldName, out tmp))
                return (Torbeno.Mobile.Tree3Value<T>)tmp;

            int index = GetIndexOfField(fieldName);
            Torbeno.Tree3Info.Field fieldInfo = fields[index];

            // Record is read only on this first access; later reads use the cached wrapper's
            // value.
            T value = Record.GetValueOrDefault<T>(fieldName);

            Tree3Value<T> result = new Tree3Value<T>(fieldInfo, value);
            // Cached before the handler is attached, so a re-entrant read during setup finds this
            // same instance.
            Values[fieldName] = result;

            // File fields get no change handler, so editing them never writes back into Record.
            if (result.FieldInfo.IType != Tree3Info.Field.ITypeEnum.File)
            {
                result.PropertyChanged += (sender, e) =>
                {
                    // The closure captures the field name and wrapper, so each edit is written to
                    // its own field of Record.
                    tv_PropertyChanged<T>(fieldName, result);
                };
            }
            return result;
        }

        /// <summary>
        /// Async void: the wrapper raising PropertyChanged does not wait for the unsynced marking
        /// or the ModifiedAsync handlers.
        /// </summary>
        private async void tv_PropertyChanged<T>(string fieldName, Tree3Value<T> tv)
        {
            // Only a change that Record accepts marks the snag unsynced and raises ModifiedAsync.
            if (Record.SetValue(fieldName, tv.Value))
            {
                await SetUnsyncedAsync();
            }
        }

        private async void MarkChanged()
        {
            await SetUnsyncedAsync();
        }

        private async Task SetUnsyncedAsync()
        {
            // Both flags are cleared before OnModified, so the handlers already see Synced as
            // false on the snag and on Record.
            this.synced = false;
            Record.Synced = false;
            await OnModified(EventArgs.Empty);
        }
    }
}
