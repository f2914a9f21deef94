/*
 * Base view model for account screens that lets the user test the credentials currently entered
 * against the server and shows the outcome. Setting Message or CheckErrorText also shows or hides
 * the matching area and raises change notifications for binding. Check clears both texts and sets
 * IsWaiting. It then awaits the login check for the settings a subclass supplies, updates the
 * texts on the main thread, and finally clears IsWaiting.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public abstract class AccountViewModelBase: FrameViewModelBase
    {
        private Visibility _MessageVisibility;
        private Visibility _CheckErrorTextVisibility;
        private string _Message;
        private string _CheckErrorText;
        public Visibility MessageVisibility
        {
            get { return _MessageVisibility; }
            set
            {
                _MessageVisibility = value;
                NotifyOfPropertyChange(() => MessageVisibility);
            }
        }
        public Visibility CheckErrorTextVisibility
        {
            get { return _CheckErrorTextVisibility; }
            set
            {
                _CheckErrorTextVisibility = value;
                NotifyOfPropertyChange(() => CheckErrorTextVisibility);
            }
        }
        public string Message
        {
            get
            {
                return _Message;
            }
            set
            {
                _Message = value;
                // Null or whitespace-only text collapses the message area; any other text makes it
                // visible.
                MessageVisibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
                NotifyOfPropertyChange(() => Message);
            }
        }
        public string CheckErrorText
        {
            get
            {
                return _CheckErrorText;
            }
            set
            {
                _CheckErrorText = value;
                CheckErrorTextVisibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
                NotifyOfPropertyChange(() => CheckErrorText);
            }
        }
        /// <summary>
        /// Callers cannot await this async void method. The finally block still resets IsWaiting if
        /// the check throws, but the exception is not caught here.
        /// </summary>
        public async void Check()
        {
            CheckErrorText = "";
            Message = "";
            IsWaiting = true;
            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, so every
                // property update below is marshalled back through InvokeOnMainThread.
                var checkResult = await Context.CheckLoginAsync(GetCurrentlyEnteredCredentials()).ConfigureAwait(false);
                InvokeOnMainThread(() =>
                {
                    if (checkResult.Success)
                        Message = "Login OK";
                    else
                    {
                        CheckErrorText = checkResult.ErrorMessage;
                        // A failed login against a reachable server shows both the error text and
                        // an extra message.
                        if (checkResult.ServerIsAccessible)
                        {
                            Message = "Der Server wurde gefunden.";
                        }
                    }
                });
            }
            finally
            {
                InvokeOnMainThread(() => IsWaiting = false);
            }
        }
        protected AccountViewModelBase(AppContext context, IFragmentNavigationService navigation) : base(context, navigation)
        {
        }
        /// <summary>
        /// Check calls this once per run to get the settings currently entered in the subclass's
        /// form.
        /// </summary>
        protected abstract ServerSettings GetCurrentlyEnteredCredentials();
    }
}
