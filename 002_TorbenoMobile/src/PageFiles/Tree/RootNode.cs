using System;
using System.Collections.Generic;
using System.Linq;

namespace PageFiles.Tree
{
    /// <summary>
    /// The root of the file tree; its children are the top-level folders.
    /// </summary>
    public class RootNode : DirectoryNode
    {
        /// <summary>
        /// Fills FullName and AbsolutePath of every node below the root from the names on its way.
        /// </summary>
        public void SetPaths()
        {
            FullName = "";
            AbsolutePath = "";
            SetPaths(this);
        }

        private static void SetPaths(DirectoryNode parent)
        {
            foreach (var child in parent.SortedChildren)
            {
                child.FullName = parent.FullName == "" ? child.Name : parent.FullName + "\\" + child.Name;
                child.AbsolutePath = parent.AbsolutePath + "\\" + child.Name;
                if (child is DirectoryNode directory)
                {
                    SetPaths(directory);
                }
            }
        }

        /// <summary>
        /// All nodes below the root whose FullName is path; names need not be unique across top-level
        /// folders.
        /// </summary>
        public IEnumerable<Node> GetByPath(string path, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return TraverseDirectories().Cast<Node>().Concat(TraverseFiles())
                .Where(n => string.Equals(n.FullName, path, comparison));
        }

        public Node GetSingleByPath(string path)
        {
            return GetByPath(path, false).SingleOrDefault();
        }

        public FileNode GetFileByPath(string path)
        {
            return GetByPath(path, false).OfType<FileNode>().SingleOrDefault();
        }
    }
}
