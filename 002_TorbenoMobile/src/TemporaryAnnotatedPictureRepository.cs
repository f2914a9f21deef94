/*
 * Stores TemporaryAnnotatedPicture entities through the base JsonBackedRespository; the
 * constructor only passes its serializer and Space to the base.
 */
namespace Torbeno.Mobile
{
    public class TemporaryAnnotatedPictureRepository : JsonBackedRespository<TemporaryAnnotatedPicture>, ITemporaryAnnotatedPictureRepository
    {

        public TemporaryAnnotatedPictureRepository(ITextSerializer serializer, Space space)
            : base(serializer, space)
        { }

    }
}
