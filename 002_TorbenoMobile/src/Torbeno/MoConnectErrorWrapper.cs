namespace Torbeno
{
    /// <summary>
    /// The error answer of MoConnect.aspx: Status "error" and a Message.
    /// </summary>
    public class MoConnectErrorWrapper
    {
        public string Status { get; set; }
        public string Message { get; set; }
    }
}
