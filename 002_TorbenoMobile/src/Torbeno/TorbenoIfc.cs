namespace Torbeno
{
    /// <summary>
    /// IFC (building model) information of a plan file, from "getFileTreeFileInfo".
    /// </summary>
    public class TorbenoIfc
    {
        public BoundingBox ModelBox { get; set; }

        // The height range of the model.
        public class BoundingBox
        {
            public double MinZ { get; set; }
            public double MaxZ { get; set; }
        }
    }
}
