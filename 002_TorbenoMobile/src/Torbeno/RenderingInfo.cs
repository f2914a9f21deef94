using System;

namespace Torbeno
{
    /// <summary>
    /// How a plan image was shown when a marking was set or a plan section was taken. Positions are
    /// in the image's source pixels, except ViewMarkingRect and ViewMarkingPosition, which are in
    /// view pixels. Kept in the SQLite table "renderings" and sent with snag photos.
    /// </summary>
    public class RenderingInfo
    {
        public Windows.Foundation.Size ImageSize { get; set; }
        public Windows.Foundation.Point MarkingPosition { get; set; }
        public Windows.Foundation.Point ViewMarkingPosition { get; set; }
        public Windows.Foundation.Rect ViewMarkingRect { get; set; }
        public Windows.Foundation.Rect ViewRect { get; set; }
        public double RenderScale { get; set; }
        public double ViewAngle { get; set; }
        public double ViewScale { get; set; }
        /// <summary>
        /// The plan's rotation when the marking was set; null when none was stored.
        /// </summary>
        public int? ImageRotation { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        /// <summary>
        /// The file-tree id of the plan.
        /// </summary>
        public int? SourceFileId { get; set; }
        /// <summary>
        /// What the marking is for: "Snag", "Foto", "NewSnag", "NewMark", "Duplicate".
        /// </summary>
        public string Purpose { get; set; }
        /// <summary>
        /// The captured plan section (a JPEG file) when one was saved.
        /// </summary>
        public string AttachmentFullName { get; set; }
        public string Action { get; set; }
    }
}
