namespace Torbeno.Mobile
{
    /// <summary>
    /// Field changes of snags kept by the former change store (Changes.json).
    /// </summary>
    public interface ISnagChangeRepository : IWriteableRepository<Tree3Info.Change>
    {
    }
}
