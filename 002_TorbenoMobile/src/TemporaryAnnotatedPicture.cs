namespace Torbeno.Mobile
{
    /// <summary>
    /// A shelf photo taken on the device and not yet sent to the server; its file is the local
    /// picture LocalPictureId.
    /// </summary>
    public class TemporaryAnnotatedPicture : AnnotatedPicture, IIdentifyable
    {
        public int Id { get; set; }
        /// <summary>
        /// Null until a photo is taken or chosen.
        /// </summary>
        public int? LocalPictureId { get; set; }
        public string PictureExtension { get; set; }
        public bool IsSynced { get; set; }
    }
}
