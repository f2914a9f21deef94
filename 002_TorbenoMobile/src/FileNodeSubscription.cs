using System;
using System.Collections.Generic;
using System.Linq;

namespace Torbeno.Mobile
{
    /// <summary>
    /// A file or folder of the file tree, by its top-level folder and its path of names joined by
    /// backslashes ("Pläne\EG\EG.pdf"). Stored as a sync subscription (files kept on the device)
    /// or as a last viewed file (IsFile).
    /// </summary>
    public class FileNodeSubscription : IIdentifyable, IEquatable<FileNodeSubscription>
    {
        public int Id { get; set; }
        public int RootFolderId { get; private set; }
        public string Path { get; private set; }
        /// <summary>
        /// True when the entry stands for this one file only; otherwise it also takes in
        /// everything below its path.
        /// </summary>
        public bool IsFile { get; private set; }

        public FileNodeSubscription(int rootFolderId, string path, bool isFile)
        {
            RootFolderId = rootFolderId;
            Path = path;
            IsFile = isFile;
        }

        /// <summary>
        /// A node matches when it lies in the same top-level folder and is the subscribed node or,
        /// unless IsFile, lies below it. DWG files match only when syncDwgFiles is set.
        /// </summary>
        public bool Matches(PageFiles.Tree.Node node, bool syncDwgFiles)
        {
            if (node.RootFolderId != RootFolderId)
                return false;
            if (!syncDwgFiles && string.Equals(System.IO.Path.GetExtension(node.Name), ".dwg", StringComparison.OrdinalIgnoreCase))
                return false;
            if (node.FullName == Path)
                return true;
            return !IsFile && node.FullName.StartsWith(Path + "\\", StringComparison.Ordinal);
        }

        public IEnumerable<string> getPathParts()
        {
            return Path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The last name of the path, e.g. "EG.pdf".
        /// </summary>
        public string getName()
        {
            return getPathParts().LastOrDefault();
        }

        public bool Equals(FileNodeSubscription other)
        {
            return other != null
                   && RootFolderId == other.RootFolderId
                   && Path == other.Path
                   && IsFile == other.IsFile;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FileNodeSubscription);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(RootFolderId, Path, IsFile);
        }
    }
}
