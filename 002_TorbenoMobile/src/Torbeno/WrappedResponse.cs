namespace Torbeno
{
    /// <summary>
    /// The server's JSON envelope { "status", "msg", "data" }. status is "ok" on success; the app
    /// itself fills one with status "error" and msg when a request fails.
    /// </summary>
    public class WrappedResponse<T>
    {
        public string status { get; set; }
        public string msg { get; set; }
        public T data { get; set; }

        // A response without status (as the app builds it on success) is no error.
        public bool IsErrorResponse()
        {
            return !string.IsNullOrEmpty(status) && status != "ok";
        }
    }
}
