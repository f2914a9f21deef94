/*
 * Base class for room pickers. It holds the room data, the room identifier and a callback for the
 * chosen value, and it reads fixed-width fields out of a room code string using the offsets of the
 * picker items.
 */
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class RoomPickerViewModelBase : FrameViewModelBase
    {
        protected RoomInfo RoomInfo;
        protected string RoomIdentifier;
        protected Action<string> SetValue;

        private BindableCollection<RoomListItemViewModel> _Rooms;
        public BindableCollection<RoomListItemViewModel> Rooms
        {
            get
            {
                return _Rooms;
            }
            set
            {
                _Rooms = value;
                NotifyOfPropertyChange(() => Rooms);
            }
        }

        public RoomPickerViewModelBase(AppContext context, IFragmentNavigationService navigation, RoomInfo roomInfo, string roomIdentifier, Action<string> setValue)
            : base(context, navigation)
        {
            RoomInfo = roomInfo;
            RoomIdentifier = roomIdentifier;
            SetValue = setValue;
        }

        /// <summary>
        /// Requires a non-null info with at least one room and at least one picker item.
        /// </summary>
        public static bool IsValidRoomInfo(RoomInfo roomInfo)
        {
            return roomInfo != null && roomInfo.Rooms.Length > 0 && roomInfo.PickerItems.Length > 0;
        }

        /// <summary>
        /// Example: source {"A","B"} with value "[...]" yields {"[...]","A","B"}.
        /// </summary>
        private IEnumerable<string> PrependElement(IEnumerable<string> source, string value)
        {
            return new[] { value }.Concat(source);
        }

        protected bool Matches(int pickerIndex, string value, string haystack)
        {
            // An empty value or "[...]" acts as a wildcard and matches any haystack, including
            // null.
            if (value == "" || value == "[...]")
                return true;
            var current = GetValue(haystack, pickerIndex);
            return current != null && current == value;
        }

        public string GetValue(string haystack, int pickerIndex)
        {
            var pic = RoomInfo.PickerItems[pickerIndex];
            var start = pic.Start;
            var len = pic.Stop;
            // Start is the offset and Stop is the length. With Start 2, Stop 3 and "AB123XY", the
            // check 7 >= 5 holds, so the result is "123". A null or too short haystack gives null,
            // which Matches treats as no match.
            return haystack != null && haystack.Length >= start + len ? haystack.Substring(start, len) : null;
        }
    }
}
