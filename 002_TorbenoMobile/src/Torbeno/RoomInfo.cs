namespace Torbeno
{
    /// <summary>
    /// The rooms of a project ("getRoomsInfo") and the picker segments of a room number. SelectType
    /// names how rooms are chosen ("picker").
    /// </summary>
    public class RoomInfo
    {
        public RoomItem[] Rooms { get; set; }
        public RoomPic[] PickerItems { get; set; }
        public string SelectType { get; set; }
    }
}
