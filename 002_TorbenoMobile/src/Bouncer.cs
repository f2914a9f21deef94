namespace Torbeno.Mobile
{
    /// <summary>
    /// The app's one IBouncer: a flag that its holders set and read.
    /// </summary>
    public class Bouncer : IBouncer
    {
        public bool Bounce { get; set; }
    }
}
