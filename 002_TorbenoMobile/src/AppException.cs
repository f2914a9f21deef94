/*
 * Exception type whose three constructors all chain into the base message-and-inner constructor.
 */
using System;
namespace Torbeno.Mobile
{
    public class AppException : Exception
    {
        /// <summary>
        /// The casts select the two-argument overload, passing null for both values.
        /// </summary>
        public AppException() : this((string)null, (Exception)null) { }
        public AppException(string message) : this(message, null) { }
        public AppException(string message, Exception inner) : base(message, inner) { }
    }
}
