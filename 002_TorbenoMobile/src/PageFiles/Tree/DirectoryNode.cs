using System;
using System.Collections.Generic;
using System.Linq;

namespace PageFiles.Tree
{
    /// <summary>
    /// A folder. Sub-folders and files come in two lists; either may be missing (null).
    /// Sorted children are ordered by name, folders before files.
    /// </summary>
    public class DirectoryNode : Node
    {
        /// <summary>
        /// Folders marked so by the server are synced without a subscription.
        /// </summary>
        public bool ForceSync { get; set; }
        public List<DirectoryNode> Directories { get; set; }
        public List<FileNode> Files { get; set; }

        public IEnumerable<DirectoryNode> SortedDirectoryChildren
        {
            get
            {
                return Directories == null ? null : Directories.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase);
            }
        }

        public IEnumerable<FileNode> SortedFileChildren
        {
            get
            {
                return Files == null ? null : Files.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase);
            }
        }

        public IEnumerable<Node> SortedChildren
        {
            get
            {
                return (SortedDirectoryChildren ?? Enumerable.Empty<DirectoryNode>()).Cast<Node>()
                    .Concat(SortedFileChildren ?? Enumerable.Empty<FileNode>());
            }
        }

        /// <summary>
        /// Every file below this folder: the folder's own files first, then each sub-folder's, in
        /// sorted order.
        /// </summary>
        public IEnumerable<FileNode> TraverseFiles()
        {
            foreach (var file in SortedFileChildren ?? Enumerable.Empty<FileNode>())
            {
                yield return file;
            }
            foreach (var directory in SortedDirectoryChildren ?? Enumerable.Empty<DirectoryNode>())
            {
                foreach (var file in directory.TraverseFiles())
                {
                    yield return file;
                }
            }
        }

        /// <summary>
        /// Every folder below this one (not the folder itself), each before its sub-folders.
        /// </summary>
        public IEnumerable<DirectoryNode> TraverseDirectories()
        {
            foreach (var directory in SortedDirectoryChildren ?? Enumerable.Empty<DirectoryNode>())
            {
                yield return directory;
                foreach (var subDirectory in directory.TraverseDirectories())
                {
                    yield return subDirectory;
                }
            }
        }
    }
}
