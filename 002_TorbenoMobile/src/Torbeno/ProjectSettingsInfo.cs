namespace Torbeno
{
    /// <summary>
    /// Photo settings the project prescribes; a value the server leaves out (null) is left to the
    /// user's own setting.
    /// </summary>
    public class ProjectSettingsInfo
    {
        public int? PicResolution { get; set; }
        public int? PicJpegQuality { get; set; }
    }
}
