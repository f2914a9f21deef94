/*
 * Tracks a nullable tree ID, a nullable temporary record ID and a Synced flag.
 */
namespace Torbeno.Dto
{
    public interface ITreeIdentifyable
    {
        int? TreeId { get; set; }
        int? TemporaryRecordId { get; set; }       
        bool Synced { get; set; }
    }
}
