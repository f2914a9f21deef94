namespace PageFiles.Tree
{
    /// <summary>
    /// A folder or file of the project's file tree as the server sends it ("fileTree",
    /// FileTree.json). FullName and AbsolutePath are filled in by RootNode.SetPaths.
    /// </summary>
    public abstract class Node
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Id of the top-level folder the node lies in.
        /// </summary>
        public int RootFolderId { get; set; }
        /// <summary>
        /// An <see cref="ItfPlanFolderType"/> value for special folders, 0 for ordinary ones.
        /// </summary>
        public int FolderType { get; set; }
        /// <summary>
        /// Names from the top-level folder down to this node, joined by backslashes
        /// ("Pläne\EG\EG.pdf"); file subscriptions and jumps use it as the node's path.
        /// </summary>
        public string FullName { get; set; }
        /// <summary>
        /// The same path from the tree's root, with a leading backslash ("\Pläne\EG\EG.pdf").
        /// </summary>
        public string AbsolutePath { get; set; }

        public bool IsDirectory
        {
            get
            {
                return this is DirectoryNode;
            }
        }
    }
}
