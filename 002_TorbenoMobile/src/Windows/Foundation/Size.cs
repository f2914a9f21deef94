using System.Runtime.Serialization;

namespace Windows.Foundation
{
    /// <summary>
    /// Width and height of a plan image. A class like <see cref="Point"/> and <see cref="Rect"/>.
    /// Stored as {"width": w, "height": h} (RenderingRow).
    /// </summary>
    [DataContract]
    public class Size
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
