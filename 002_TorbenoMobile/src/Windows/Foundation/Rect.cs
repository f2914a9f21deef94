using System;
using System.Runtime.Serialization;

namespace Windows.Foundation
{
    /// <summary>
    /// An area of a plan image. Like <see cref="Point"/> a class, since the app uses null for "no
    /// area". Stored as {"left": l, "top": t, "right": r, "bottom": b} (RenderingRow).
    /// </summary>
    [DataContract]
    public class Rect
    {
        [DataMember(Name = "left")]
        public double Left { get; set; }
        [DataMember(Name = "top")]
        public double Top { get; set; }
        [DataMember(Name = "right")]
        public double Right { get; set; }
        [DataMember(Name = "bottom")]
        public double Bottom { get; set; }

        public Rect()
        {
        }

        /// <summary>
        /// The smallest rectangle holding both points, whichever corners they are.
        /// </summary>
        public Rect(Point point1, Point point2)
        {
            Left = Math.Min(point1.X, point2.X);
            Top = Math.Min(point1.Y, point2.Y);
            Right = Math.Max(point1.X, point2.X);
            Bottom = Math.Max(point1.Y, point2.Y);
        }
    }
}
