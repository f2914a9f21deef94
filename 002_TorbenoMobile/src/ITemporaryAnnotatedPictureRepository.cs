namespace Torbeno.Mobile
{
    /// <summary>
    /// Photos of the photo shelf not yet sent to the server (TemporaryAnnotatedPictures.json).
    /// </summary>
    public interface ITemporaryAnnotatedPictureRepository : IWriteableRepository<TemporaryAnnotatedPicture>
    {
    }
}
