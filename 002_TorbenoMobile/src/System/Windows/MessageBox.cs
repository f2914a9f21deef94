/*
 * MessageBox calls are routed to the dialog service registered with the Mvx container.
 */
using System;
using System.Threading.Tasks;
using Cirrious.CrossCore;
using Torbeno.Mobile.Core;

namespace System.Windows
{
	public sealed class MessageBox
	{
		public static MessageBoxResult Show(string messageBoxText)
		{
			// The call is not awaited, so OK is returned before the user has answered.
			Mvx.Resolve<IDialogService>().Show(messageBoxText, "");

			return MessageBoxResult.OK;
		}

		public static async Task<MessageBoxResult> ShowAsync(string messageBoxText, string caption, string OKButton, string CancelButton = "", bool removefocus = true)
		{
			var confirmed = await Mvx.Resolve<IDialogService>().ShowAsync(messageBoxText, caption, OKButton, CancelButton, removefocus);
			// Only an explicit true maps to OK. False, or any other result, comes back as Cancel.
			if (confirmed == true)
				return MessageBoxResult.OK;
			return MessageBoxResult.Cancel;
		}
	}
}
