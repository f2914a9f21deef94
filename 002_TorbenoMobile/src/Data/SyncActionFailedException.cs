/*
 * Exception carrying a message, optionally wrapping the underlying exception that caused the sync
 * action to fail.
 */
using System;
namespace Torbeno.Mobile.Data
{
	public class SyncActionFailedException : Exception
	{
		public SyncActionFailedException (string message) : base (message)
		{
		}
		/// <summary>
		/// Passing the cause through keeps it available as InnerException.
		/// </summary>
		public SyncActionFailedException (string message, Exception innerException) : base (message, innerException)
		{
		}
	}
}
