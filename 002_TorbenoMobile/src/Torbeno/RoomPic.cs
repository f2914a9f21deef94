namespace Torbeno
{
    /// <summary>
    /// One segment of a room number for the picker wheels: it starts at character Start and is
    /// Stop characters long; Values are the choices of the wheel.
    /// </summary>
    public class RoomPic
    {
        public int Start { get; set; }
        public int Stop { get; set; }
        public string[] Values { get; set; }
    }
}
