using System.Collections.Generic;
using Torbeno.Mobile;

namespace Torbeno
{
    /// <summary>
    /// The server's photo shelf (cached as PictureShelf.json): all pictures, the offered tag
    /// values and the members pictures can be assigned to, each as [id, name].
    /// </summary>
    public class PictureShelfSyncResponse
    {
        public List<PermanentAnnotatedPicture> AllItems { get; set; }
        public List<string> MiscTagValues { get; set; }
        public List<List<string>> AnnoPicMembersInfo { get; set; }
    }
}
