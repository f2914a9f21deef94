/*
 * Event argument carrying one public, freely writable WasInitialized flag.
 */
using System;

namespace Torbeno.Mobile.ViewModels
{
	public class ActivationEventArgs : EventArgs
	{
		public bool WasInitialized;
	}
}
