/*
 * Stores FileNodeSubscription entities through the base JsonBackedRespository; only single-entity
 * inserts are handled differently.
 */
using System.Threading.Tasks;

namespace Torbeno.Mobile
{
    public class FileSubscriptionRepository : JsonBackedRespository<FileNodeSubscription>, IFileSubscriptionRepository
    {

        public FileSubscriptionRepository
            (ITextSerializer serializer, Space space)
            : base(serializer, space)
        { }

        public override Task<int> InsertAsync(FileNodeSubscription entity)
        {
            // Forwards to the base two-argument overload, always passing true as the second
            // argument.
            return InsertAsync(entity, true);
        }

    }
}
