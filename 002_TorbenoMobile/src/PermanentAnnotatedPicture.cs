namespace Torbeno.Mobile
{
    /// <summary>
    /// A shelf photo the server holds; its file is the server picture PictureFileId.
    /// </summary>
    public class PermanentAnnotatedPicture : AnnotatedPicture
    {
        public int PictureFileId { get; set; }
        public string PictureExtension { get; set; }
    }
}
