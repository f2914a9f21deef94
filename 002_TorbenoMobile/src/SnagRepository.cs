/*
 * Stores TemporarySnag entities through the base JsonBackedRespository, adding no behaviour of its
 * own.
 */
namespace Torbeno.Mobile
{
    public class SnagRepository : JsonBackedRespository<TemporarySnag>, ISnagRepository
    {

        public SnagRepository(ITextSerializer serializer, Space space)
            : base(serializer, space)
        { }

    }
}
