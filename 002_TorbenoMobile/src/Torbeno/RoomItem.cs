/*
 * One room of RoomInfo.Rooms, kept as four plain text values.
 */
namespace Torbeno
{
    public class RoomItem
    {
        public string Num1 { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string FullName2 { get; set; }
    }
}
