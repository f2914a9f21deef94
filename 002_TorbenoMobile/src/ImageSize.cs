/*
 * Lists image size choices; None comes first, so it is the enum's default value.
 */
namespace Torbeno.Mobile
{
    public enum ImageSize
    {
        None,
        Low,
        High,
        P4096,
        P40,
        P100,
        P215,
        P60,
        Original
    }
}
