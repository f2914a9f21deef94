/*
 * Event argument carrying one typed result, set at construction or by a subclass.
 */
namespace Torbeno.Mobile
{
    using System;

    public class RequestCompletedEventArgs<T> : EventArgs
    {
        public T Result { get; protected set; }

        public RequestCompletedEventArgs(T result)
        {
            Result = result;
        }
    }
}
