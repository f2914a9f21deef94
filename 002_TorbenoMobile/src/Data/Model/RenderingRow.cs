namespace Torbeno.Mobile.Data.Model
{
    using SQLite;

    /// <summary>
    /// Stores how a plan image was displayed when a marking was placed. Position and rects are JSON
    /// strings in the shapes shown.
    /// </summary>
    [Table("renderings")]
    public class RenderingRow
    {
        [PrimaryKey]
        [AutoIncrement]
        [Column("id")]
        public int Id { get; set; }

        /// <summary>
        /// "{"x": x, "y": y}"
        /// </summary>
        [Column("marking_position_json")]
        public string MarkingPositionJson { get; set; }

        /// <summary>
        /// "{"left": l, "top": t, "right": r, "bottom": b}"
        /// </summary>
        [Column("view_marking_rect_json")]
        public string ViewMarkingRectJson { get; set; }

        /// <summary>
        /// "{"width": w, "height": h}"
        /// </summary>
        [Column("image_size_json")]
        [NotNull]
        public string ImageSizeJson { get; set; }

        /// <summary>
        /// "{"left": l, "top": t, "right": r, "bottom": b}"
        /// </summary>
        [Column("view_rect_json")]
        [NotNull]
        public string ViewRectJson { get; set; }

        [Column("view_angle")]
        [NotNull]
        public double ViewAngle { get; set; }

        [Column("view_scale")]
        [NotNull]
        public double ViewScale { get; set; }

        [Column("render_scale")]
        [NotNull]
        public double RenderScale { get; set; }

        [Column("timestamp_created")]
        [NotNull]
        public string TimestampCreated { get; set; }

        /// <summary>
        /// Nullable, so rows written without a rotation still load.
        /// </summary>
        [Column("image_rotation")]
        public int? ImageRotation { get; set; }
    }

    /// <summary>
    /// Has no Table attribute and repeats every RenderingRow column plus file_id. Any change to
    /// RenderingRow columns must be mirrored here.
    /// </summary>
    public class RenderingRowExt
    {
        [PrimaryKey]
        [AutoIncrement]
        [Column("id")]
        public int Id { get; set; }

        /// <summary>
        /// "{"x": x, "y": y}"
        /// </summary>
        [Column("marking_position_json")]
        public string MarkingPositionJson { get; set; }

        /// <summary>
        /// "{"left": l, "top": t, "right": r, "bottom": b}"
        /// </summary>
        [Column("view_marking_rect_json")]
        public string ViewMarkingRectJson { get; set; }

        /// <summary>
        /// "{"width": w, "height": h}"
        /// </summary>
        [Column("image_size_json")]
        [NotNull]
        public string ImageSizeJson { get; set; }

        /// <summary>
        /// "{"left": l, "top": t, "right": r, "bottom": b}"
        /// </summary>
        [Column("view_rect_json")]
        [NotNull]
        public string ViewRectJson { get; set; }

        [Column("view_angle")]
        [NotNull]
        public double ViewAngle { get; set; }

        [Column("view_scale")]
        [NotNull]
        public double ViewScale { get; set; }

        [Column("render_scale")]
        [NotNull]
        public double RenderScale { get; set; }

        [Column("timestamp_created")]
        [NotNull]
        public string TimestampCreated { get; set; }

        /// <summary>
        /// Named after the column itself, unlike the other properties.
        /// </summary>
        [Column("file_id")]
        [NotNull]
        public int file_id { get; set; }

        [Column("image_rotation")]
        public int? ImageRotation { get; set; }
    }
}
