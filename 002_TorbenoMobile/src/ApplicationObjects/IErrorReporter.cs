/*
 * Declares a contract for anything that accepts an error given as plain text.
 */
namespace Torbeno.Mobile.ApplicationObjects
{
    public interface IErrorReporter
    {
        void ReportError(string error);
    }
}
