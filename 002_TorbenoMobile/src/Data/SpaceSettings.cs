/*
 * Holds one user setting: whether drawing-format files are fetched by default.
 */
namespace Torbeno.Mobile.Data
{
    public class SpaceSettings : IUserSettings
    {
        public bool FetchDrawingFormatFilesByDefault { get; set; }
    }
}
