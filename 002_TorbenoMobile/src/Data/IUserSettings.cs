/*
 * Exposes one read-write user preference flag, FetchDrawingFormatFilesByDefault.
 */
namespace Torbeno.Mobile.Data
{
    public interface IUserSettings
    {
        bool FetchDrawingFormatFilesByDefault { get; set; }
    }
}
