/*
 * Exposes a single read-write Bounce flag.
 */
namespace Torbeno.Mobile
{
    public interface IBouncer
    {
        bool Bounce { get; set; }
    }
}
