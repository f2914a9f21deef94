/*
 * Holds one settable string property, TName, and has no logic of its own.
 */
namespace Torbeno.Mobile.NorroTor.ViewModels
{
	public class DetailParameters
	{
		public string TName { get; set; }
	}
}
