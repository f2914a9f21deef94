/*
 * Color types with the same names as the desktop ones, for code on this platform.
 */
namespace System.Windows.Media
{
	public sealed class Colors
	{
		/// <summary>
		/// These are settable static properties, not constants. Each one holds whatever value was
		/// last assigned to it, and until then it holds the default Color.
		/// </summary>
		public static Color Black { get; set; }
		public static Color Blue { get; set; }
		public static Color Brown { get; set; }
		public static Color Cyan { get; set; }
		public static Color DarkGray { get; set; }
		public static Color Gray { get; set; }
		public static Color Green { get; set; }
		public static Color LightGray { get; set; }
		public static Color Magenta { get; set; }
		public static Color Orange { get; set; }
		public static Color Purple { get; set; }
		public static Color Red { get; set; }
		public static Color Transparent { get; set; }
		public static Color White { get; set; }
		public static Color Yellow { get; set; }
	}

	public struct Color
	{
		/// <summary>
		/// Each channel is a byte, so its range is 0 to 255.
		/// </summary>
		public byte A { get; set; }
		public byte B { get; set; }
		public byte G { get; set; }
		public byte R { get; set; }

		public override string ToString()
		{
			return "Black";
		}
	}
}
