namespace Torbeno.Mobile.Data.IO
{
    /// <summary>
    /// What creating a file or folder does when one already exists at the path.
    /// </summary>
    public enum CreationCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        FailIfExists = 2,
        OpenIfExists = 3,
    }
}
