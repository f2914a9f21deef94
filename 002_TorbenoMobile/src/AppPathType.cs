/*
 * Names two path kinds, relative and absolute; relative is listed first, so it is the enum's
 * default value.
 */
namespace Torbeno.Mobile
{
    public enum AppPathType
    {
        relative,
        absolute
    }
}
