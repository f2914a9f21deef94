/*
 * Holds a module descriptor and null-returning parsers that turn user or server text into numbers
 * and dates. Each parser returns null for null, empty or whitespace input and for text that fails
 * to parse, so it never throws on bad input. Doubles are parsed with the current culture for text
 * the user typed and with the invariant culture for server text.
 */
using System;
using Newtonsoft.Json;

using static Torbeno.Tree3Info;
using Torbeno.Dto;

using Torbeno.Mobile.Data.Model;

namespace Torbeno.Mobile
{
	public class ModuleInfo
	{
		private int _sort;

		public Type Type { get; set; }
		public string Title { get; set; }
		public bool IsEnabled { get; set; }
		/// <summary>
		/// Factory that creates a fresh screen each time it is invoked, rather than holding one
		/// instance.
		/// </summary>
		public Func<NorroTor.FrameScreen> New { get; set; }
		public bool ShowInTabNavigation { get; set; }
		public NorroTor.ViewModels.SyncViewModel SyncVM { get; set; }
		public int Sort { get { return _sort; } set { _sort = value; } }
	}

	public static class Parse
	{
		public static int? IntOrNull(string s)
		{
			if (string.IsNullOrWhiteSpace(s)) return null;

			if (int.TryParse(s, out int o)) return o;

			return null;
		}

		public static double? DoubleOrNullLocal(string s)
		{
			if (string.IsNullOrWhiteSpace(s)) return null;

			// NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
			// whitespace, but not thousands separators. With a comma-decimal culture, "1,5"
			// becomes 1.5.
			if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double o)) return o;

			return null;
		}

		public static double? DoubleOrNullServer(string s)
		{
			if (string.IsNullOrWhiteSpace(s)) return null;

			// With the invariant culture, "1.5" becomes 1.5 whatever the device culture is.
			if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double o)) return o;

			return null;
		}

		public static DateTime? DateTimeOrNull(string s)
		{
			return DateTimeOrNull(s, null, null, System.Globalization.DateTimeStyles.None);
		}

		public static DateTime? DateTimeOrNull(string s, string format, System.Globalization.CultureInfo culture, System.Globalization.DateTimeStyles style)
		{
			if (string.IsNullOrWhiteSpace(s)) return null;

			// The culture and style arguments are only used when a format is given. The other
			// branch ignores them.
			if (format != null)
			{
				if (DateTime.TryParseExact(s, format, culture, style, out DateTime o)) return o;
			}
			else
			{
				// With AssumeUniversal, text that has no offset is read as UTC, and the result is
				// converted to local time.
				if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime o)) return o;
			}

			return null;
		}
	}
}
