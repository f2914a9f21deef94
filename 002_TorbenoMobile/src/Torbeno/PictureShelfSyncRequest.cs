using System;
using System.Collections.Generic;
using Torbeno.Mobile;

namespace Torbeno
{
    /// <summary>
    /// Upload of the photo shelf ("postPictureShelfRequest"): the device's unsynced pictures and
    /// when the request was made (UTC).
    /// </summary>
    public class PictureShelfSyncRequest
    {
        public DateTime CreatedTimestamp { get; set; }
        public List<TemporaryAnnotatedPicture> Items { get; set; }
    }
}
