/*
 * Holds data shared by every shelf page: the room info and member list given at construction, the
 * two picker factories, and a growing set of misc tag values. All tag access goes through one
 * lock, so reads and bulk adds never overlap.
 */
using System.Collections.Generic;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class PictureShelfState
    {
        private readonly ICollection<UserItem> members;
        public ICollection<UserItem> Members
        {
            get
            {
                return this.members;
            }
        }
        private readonly RoomInfo roomInfo;
        public RoomInfo RoomInfo
        {
            get
            {
                return this.roomInfo;
            }
        }

        private readonly object tagLock = new object();
        /// <summary>
        /// Being a sorted set, it keeps each tag once, and MiscTagValues yields them in comparer
        /// order.
        /// </summary>
        private readonly SortedSet<string> miscTagValues = new SortedSet<string>();
        public IEnumerable<string> MiscTagValues
        {
            get
            {
                lock (this.tagLock)
                {
                    // A copy is returned so callers can enumerate it while other code adds tags.
                    return new List<string>(this.miscTagValues);
                }
            }
        }

        public readonly Tree3.RoomEditViewModel.GetPickerViewModelDelegate GetPickerViewModel;
        public readonly Tree3.TreeMemberEditViewModel.GetPickerViewModelDelegate GetMemberPickerViewModel;
        
        public PictureShelfState(
            RoomInfo roomInfo, ICollection<UserItem> members,
            Tree3.RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel,
            Tree3.TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel)
        {
            this.roomInfo = roomInfo;
            this.members = members;
            GetPickerViewModel = getPickerViewModel;
            GetMemberPickerViewModel = getMemberPickerViewModel;
        }

        public void AddMiscTag(string tag)
        {
            lock (this.tagLock)
            {
                this.AddMiscTagInternal(tag);
            }
        }

        /// <summary>
        /// Callers must hold tagLock; null, empty and whitespace-only tags are skipped.
        /// </summary>
        private void AddMiscTagInternal(string tag)
        {
            if (!string.IsNullOrWhiteSpace(tag))
            {
                this.miscTagValues.Add(tag);
            }
        }

        /// <summary>
        /// The lock is held across the whole enumeration, so readers see a batch either fully added
        /// or not at all.
        /// </summary>
        public void AddMiscTags(IEnumerable<string> tags)
        {
            lock (this.tagLock)
            {
                foreach (var tag in tags)
                {
                    this.AddMiscTagInternal(tag);
                }
            }
        }
    }
}
