/*
 * Declares a contract for objects that publish errors through an ErrorReported event carrying
 * ErrorEventArgs.
 */
using System;

namespace Torbeno.Mobile.ApplicationObjects
{
    public interface IErrorSource
    {
        event EventHandler<ErrorEventArgs> ErrorReported;
    }
}
