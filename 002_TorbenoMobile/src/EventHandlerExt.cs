using System;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Статические методы для обработчика событий (<see cref="EventHandler{TEventArgs}"/>)
    /// </summary>
    public static class EventHandlerExt
    {
        /// <summary>
        /// Вызов всех подписчиков у события с обработкой исключений на каждого подписанного
        /// </summary>
        public static void InvokeAll<TEventArgs>(this EventHandler<TEventArgs> handler, object source, TEventArgs args, Action<Exception> error)
            where TEventArgs : EventArgs
        {
            // A null handler means no subscribers, and the call does nothing.
            if (handler != null)
            {
                // Each subscriber is called separately, so one throwing handler does not stop the
                // rest from being called.
                foreach(EventHandler<TEventArgs> item in handler.GetInvocationList())
                {
                    try
                    {
                        item(source, args);
                    }
                    catch (Exception ex)
                    {
                        // When no error callback is given, a subscriber's exception is swallowed
                        // silently.
                        if (error != null) error(ex);
                    }
                }
            }
        }
    }
}
