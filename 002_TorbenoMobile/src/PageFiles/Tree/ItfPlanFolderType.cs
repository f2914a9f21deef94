namespace PageFiles.Tree
{
    /// <summary>
    /// Kinds of special folders in Node.FolderType; ordinary folders have 0.
    /// </summary>
    public enum ItfPlanFolderType
    {
        PlanFolder = 1,
        TaskFolder = 2
    }
}
