namespace Torbeno.Mobile
{
    /// <summary>
    /// The stored file subscriptions (FileNodeSubscriptions.json) and last viewed files
    /// (LastViewedFiles.json).
    /// </summary>
    public interface IFileSubscriptionRepository : IWriteableRepository<FileNodeSubscription>
    {
    }
}
