using System.Runtime.Serialization;

namespace Windows.Foundation
{
    /// <summary>
    /// Width and height of a plan image. Stored as {"width": w, "height": h} (RenderingRow).
    /// </summary>
    [DataContract]
    public struct Size
    {
        [DataMember(Name = "width")]
        public double Width { get; set; }
        [DataMember(Name = "height")]
        public double Height { get; set; }

        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }
}
