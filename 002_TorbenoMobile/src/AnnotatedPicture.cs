using System;
using System.Collections.Generic;

namespace Torbeno.Mobile
{
    /// <summary>
    /// A photo of the photo shelf with what the user noted about it: a text, the room, the liable
    /// company, keywords and optionally its position on a plan.
    /// </summary>
    public abstract class AnnotatedPicture
    {
        public string Text { get; set; }
        public string RoomIdentifier { get; set; }
        public int? LiableMemberId { get; set; }
        public RenderingInfoExt Marking { get; set; }
        public HashSet<string> SelectedMiscTagValues { get; set; }
        /// <summary>
        /// UTC time the photo was first annotated.
        /// </summary>
        public DateTime FirstAnnotatedTimestamp { get; set; }

        protected AnnotatedPicture()
        {
            SelectedMiscTagValues = new HashSet<string>();
        }
    }
}
