namespace Torbeno.Mobile
{
    /// <summary>
    /// An entry of a JSON-backed repository; the repository assigns Id when the entry is inserted.
    /// </summary>
    public interface IIdentifyable
    {
        int Id { get; set; }
    }
}
