/*
 * Immutable result of a dialog, carrying a success flag, an error message and a
 * TwoFactorParameterInfo value, all fixed at construction.
 */
namespace Torbeno.Mobile.Core
{
    public class Show2FADialogResult
    {
        public bool Success { get; }

        public string ErrorMessage { get; }

        public TwoFactorParameterInfo TFPI { get; }

        public Show2FADialogResult(bool success, string error, TwoFactorParameterInfo tfpi)
        {
            Success = success;
            ErrorMessage = error;
            TFPI = tfpi;
        }
    }
}
