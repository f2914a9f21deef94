/*
 * Lists retrieval modes numbered from 1, so default(RetrievalMode) is 0 and matches no member.
 */
namespace Torbeno.Mobile
{
    public enum RetrievalMode
    {
        Local = 1,
        Remote = 2,
        PreferLocal = 3,
        PreferRemote = 4
    }
}
