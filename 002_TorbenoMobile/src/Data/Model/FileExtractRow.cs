/*
 * Maps one row of the SQLite table file_extracts, pairing a file id with a rendering id under a
 * non-unique two-column index, file_id first.
 */
namespace Torbeno.Mobile.Data.Model
{
    using SQLite;

    [Table("file_extracts")]
    public class FileExtractRow
    {
        /// <summary>
        /// Set by SQLite on insert; new rows leave it 0.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        [Column("id")]
        public int Id { get; set; }

        // T_CONSTRAINT: file_extracts.idx@H_CONSTRAINT
        [Indexed(Name = "idx_file_extracts", Order = 1)]
        [Column("file_id")]
        [NotNull]
        public int FileId { get; set; }

        // T_CONSTRAINT: file_extracts.idx@H_CONSTRAINT
        [Indexed(Name = "idx_file_extracts", Order = 2)]
        [Column("rendering_id")]
        [NotNull]
        public int RenderingId { get; set; }

        /// <summary>
        /// Stored as text, not as a date type.
        /// </summary>
        [Column("timestamp_created")]
        [NotNull]
        public string TimestampCreated { get; set; }
    }
}
