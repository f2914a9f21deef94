namespace Torbeno
{
    /// <summary>
    /// A photo in an upload: the name of its file part and, if the photo shows a plan section,
    /// how that section was rendered.
    /// </summary>
    public class ImageTransferWrapper
    {
        public string TransferFileName { get; set; }
        public RenderingInfo RenderingInfo { get; set; }
    }
}
