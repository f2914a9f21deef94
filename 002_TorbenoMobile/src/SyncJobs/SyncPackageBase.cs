/*
 * Sync payloads that tie a record to its images not yet uploaded, with one subtype that adds the
 * record's outgoing changes.
 */
using PageFiles.Tree;
using Torbeno.Dto;
using Torbeno.Mobile.Data;
using System.Collections.Generic;

namespace Torbeno.Mobile.SyncJobs
{
    public abstract class SyncPackageBase
    {
        public TreeRecord Origin { get; set; }
        public List<ImageInfo> UnsyncedImages { get; set; }
    }

    public class ChangePackage : SyncPackageBase
    {
        public Tree3Info.UpChangesUp Changes { get; set; }
    }
}
