using System;

namespace PageFiles.Tree
{
    public class FileNode : Node
    {
        /// <summary>
        /// File size in bytes, null when the server does not know it.
        /// </summary>
        public long? Size { get; set; }
        public DateTime Date { get; set; }
        public string Comment { get; set; }
        public string Status { get; set; }
        public string StatusColor { get; set; }
    }
}
