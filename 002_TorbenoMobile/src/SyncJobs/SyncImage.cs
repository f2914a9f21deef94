/*
 * Pairs an image's info with the wrapper used to transfer it.
 */
namespace Torbeno.Mobile.SyncJobs
{
    public class SyncImage
    {
        public ImageInfo ImageInfo { get; set; }
        public ImageTransferWrapper Wrapper { get; set; }
    }
}
