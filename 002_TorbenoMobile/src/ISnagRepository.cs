namespace Torbeno.Mobile
{
    /// <summary>
    /// Snags of the former snag store (TemporarySnags.json).
    /// </summary>
    public interface ISnagRepository : IWriteableRepository<TemporarySnag>
    {
    }
}
