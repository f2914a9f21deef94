/*
 * Turns the OptionValues of a Field, arrays with the key at index 0 and the title at index 1, into
 * option pairs and looks up titles by numeric id. int.Parse throws on a non-numeric key.
 */
using System.Collections.Generic;
using System.Linq;
using static Torbeno.Tree3Info;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
	using Torbeno.Mobile.NorroTor.ViewModels.Tree3;

public static class Tree3Extensions
	{
		public static IList<Pair> GetOptions(this Field field)
		{
			return field.OptionValues.Select(a => new Pair { Id = int.Parse(a[0]), Title = a[1] }).ToList();
		}

		public static IList<Pair<int?>> GetIntegerOptions(this Field field)
		{
			return field.OptionValues.Select(a => new Pair<int?>(a[1], int.Parse(a[0]))).ToList();
		}

		public static IList<Pair<string>> GetStringOptions(this Field field)
		{
			// Null OptionValues gives one pair with empty title and value, not an empty list.
			return field.OptionValues != null ?
				field.OptionValues.Select(a => new Pair<string>(a[1], a[0])).ToList()
				: new List<Pair<string>> { new Pair<string>("", "") };
		}

		/// <summary>
		/// Returns "" when no option has the id. The whole option list is parsed on every call.
		/// </summary>
		public static string GetOptionByIdAsStrign(this Field field, int id)
		{
			var item = field.GetOptions().Where(o => o.Id == id).FirstOrDefault();
			if (item != null)
				return item.Title;

			return "";
		}
	}
}
