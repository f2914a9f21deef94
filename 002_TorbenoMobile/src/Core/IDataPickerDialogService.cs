/*
 * Declares dialogs for picking a date, showing a message, and picking a room through an awaitable
 * call.
 */
using System;
using System.Windows;
using Android.Content;
using System.Threading;

using PageFiles;
using System.Threading.Tasks;

namespace Torbeno.Mobile.Core
{
    public interface IDataPickerDialogService
    {
        /// <summary>
        /// Date may be null, and context and ct are optional; the awaited result is always a
        /// non-null DateTime.
        /// </summary>
        Task<DateTime> ShowAsync(DateTime? Date, Context context = null, CancellationToken ct = default(CancellationToken));
        void Show(string message, String title);
        Task<bool?> ShowRoomPickerAsync(string message, String title, String OKButtonContent, String CancelButtonContent);
    }
}
