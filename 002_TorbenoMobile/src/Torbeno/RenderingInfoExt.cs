namespace Torbeno
{
    /// <summary>
    /// A snag's mark on a plan: the rendering plus the snag and file it belongs to. The server sends
    /// its marks with the snag tree (Tree3Info.Marks); a snag keeps its own in TreeRecord.Mark.
    /// </summary>
    public class RenderingInfoExt : RenderingInfo
    {
        /// <summary>
        /// The server's id of the mark; a snag's field Char049 holds it as text.
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// The snag's tree id, or the negated temporary id of a snag not yet on the server.
        /// </summary>
        public int TreeId { get; set; }
        /// <summary>
        /// The file the mark is shown on; it differs from SourceFileId for a plan section.
        /// </summary>
        public int FileId { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Shown on the mark: the snag's number, "Neu" for a snag not yet on the server.
        /// </summary>
        public string SnagNr { get; set; }
        /// <summary>
        /// The colour of the snag's status as 0xAARRGGBB, null for the default colour.
        /// </summary>
        public long? SnagStatusColor { get; set; }
        public bool isToShow { get; set; }

        /// <summary>
        /// A copy with the same values; the position objects are shared, so a copy gets new ones
        /// by assignment.
        /// </summary>
        public static RenderingInfoExt Clone(RenderingInfoExt source)
        {
            return (RenderingInfoExt)source.MemberwiseClone();
        }
    }
}
