/*
 * Sends error strings to ErrorReported subscribers, raising the event on the main thread through
 * the MvvmCross dispatcher base class.
 */
using System;
using Cirrious.CrossCore.Core;

namespace Torbeno.Mobile.ApplicationObjects
{
    public class ErrorApplicationObject : MvxMainThreadDispatchingObject, IErrorReporter, IErrorSource
    {
        public void ReportError(string error)
        {
            // With no subscribers nothing is dispatched. Inside the callback the handler is read
            // again, because subscribers may leave before it runs.
            if (ErrorReported == null)
                return;

            InvokeOnMainThread(() => 
            { 
                EventHandler<ErrorEventArgs> handler = ErrorReported; 
                if (handler != null) 
                    handler(this, new ErrorEventArgs(error)); 
            });
        }

        public event EventHandler<ErrorEventArgs> ErrorReported;
    }
}
