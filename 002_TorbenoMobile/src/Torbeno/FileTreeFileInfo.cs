namespace Torbeno
{
    /// <summary>
    /// What the server says about a plan file before it is downloaded ("getFileTreeFileInfo").
    /// </summary>
    public class FileTreeFileInfo
    {
        // The file is shown through a PNG the server renders of it, not through its original.
        public bool downLoadHighPng { get; set; }
        public int? fileImageRotation { get; set; }
        public TorbenoIfc metaIfc { get; set; }
    }
}
