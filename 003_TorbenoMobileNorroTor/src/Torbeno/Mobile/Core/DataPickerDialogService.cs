using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;

namespace Torbeno.Mobile.Core
{
    /// <summary>
    /// Date picker and small prompts on the top activity (or the context given).
    /// </summary>
    public class DataPickerDialogService : IDataPickerDialogService
    {
        /// <summary>
        /// The picker opens on Date, or on today when Date is null. A chosen date completes the
        /// task; cancelling the picker completes it with Date, or leaves it unfinished when Date is
        /// null, so an empty date stays empty; ct cancels the task and closes the picker.
        /// </summary>
        public Task<DateTime> ShowAsync(DateTime? Date, Context context = null, CancellationToken ct = default(CancellationToken))
        {
            var tcs = new TaskCompletionSource<DateTime>();
            var start = Date ?? DateTime.Today;

            var dialog = new DatePickerDialog(context ?? TopActivity,
                (s, e) => tcs.TrySetResult(e.Date),
                start.Year, start.Month - 1, start.Day);
            dialog.CancelEvent += (s, e) =>
            {
                if (Date != null)
                    tcs.TrySetResult(Date.Value);
            };

            ct.Register(() =>
            {
                dialog.Dismiss();
                tcs.TrySetCanceled(ct);
            });

            dialog.Show();
            return tcs.Task;
        }

        public void Show(string message, string title)
        {
            new AlertDialog.Builder(TopActivity)
                .SetTitle(title)
                .SetMessage(message)
                .SetCancelable(true)
                .Create()
                .Show();
        }

        /// <summary>
        /// OK gives true, Cancel false; a blank cancel text means no cancel button.
        /// </summary>
        public Task<bool?> ShowRoomPickerAsync(string message, string title, string OKButtonContent, string CancelButtonContent)
        {
            var tcs = new TaskCompletionSource<bool?>();

            var builder = new AlertDialog.Builder(TopActivity)
                .SetTitle(title)
                .SetMessage(message)
                .SetCancelable(false)
                .SetPositiveButton(OKButtonContent, (s, args) => tcs.TrySetResult(true));
            if (!string.IsNullOrWhiteSpace(CancelButtonContent))
                builder.SetNegativeButton(CancelButtonContent, (s, args) => tcs.TrySetResult(false));

            builder.Create().Show();
            return tcs.Task;
        }

        private static Activity TopActivity
        {
            get { return Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity; }
        }
    }
}
