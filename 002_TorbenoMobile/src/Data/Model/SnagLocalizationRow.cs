/*
 * Maps one row of the SQLite table snag_localizations, pairing a local image id with a file
 * extract id under a non-unique two-column index, local_image_id first.
 */
namespace Torbeno.Mobile.Data.Model
{
    using SQLite;
    
    [Table("snag_localizations")]
    public class SnagLocalizationRow
    {
        /// <summary>
        /// Set by SQLite on insert; new rows leave it 0.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        [Column("id")]
        public int Id { get; set; }

        // T_CONSTRAINT: snag_localizations.idx@H_CONSTRAINT
        [Indexed(Name = "idx_snag_localizations", Order = 1)]
        [Column("local_image_id")]
        [NotNull]
        public int LocalImageId { get; set; }

        // T_CONSTRAINT: snag_localizations.idx@H_CONSTRAINT
        [Indexed(Name = "idx_snag_localizations", Order = 2)]
        [Column("file_extract_id")]
        [NotNull]
        public int FileExtractId { get; set; }

        /// <summary>
        /// Stored as text, not as a date type.
        /// </summary>
        [Column("timestamp_created")]
        [NotNull]
        public string TimestampCreated { get; set; }
    }
}
