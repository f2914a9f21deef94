namespace Torbeno.Mobile
{
    /// <summary>
    /// Marks the object that holds a space's files (Space). Nothing is called through it.
    /// </summary>
    public interface IFileServices
    {
    }
}
