using System;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Аргументы события об ошибками при скачивании данных
    /// </summary>
    public class ErrorOccuredEventArgs : EventArgs
    {
        /// <summary>
        /// Исключение, произошедшее при скачивании данных
        /// </summary>
        public Exception Exception { get; protected set; }

        /// <summary>
        /// Создание экземпляра аргументов собтия об ошибке при скачивании данных
        /// </summary>
        public ErrorOccuredEventArgs(Exception exception)
        {
            // The exception is stored as given, including null, and is not wrapped or copied.
            this.Exception = exception;
        }
    }
}
