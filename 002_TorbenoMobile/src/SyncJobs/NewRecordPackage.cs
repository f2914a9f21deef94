/*
 * Sync package that carries one UpNewItemUp item together with an integer temporary record id.
 */
using static Torbeno.Tree3Info;


namespace Torbeno.Mobile.SyncJobs
{
    public class NewRecordPackage : SyncPackageBase
    {
        public int TemporaryRecordId { get; set; }
        
        public Torbeno.Tree3Info.UpNewItemUp Item { get; set; }

        public NewRecordPackage()
        {

        }
    }
}
