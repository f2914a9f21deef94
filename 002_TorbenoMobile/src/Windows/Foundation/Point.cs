using System.Runtime.Serialization;

namespace Windows.Foundation
{
    /// <summary>
    /// A position on a plan image. Unlike the WinRT struct of this name it is a class: the app
    /// uses null for "no position". Stored as {"x": x, "y": y} (RenderingRow).
    /// </summary>
    [DataContract]
    public class Point
    {
        [DataMember(Name = "x")]
        public double X { get; set; }
        [DataMember(Name = "y")]
        public double Y { get; set; }

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
