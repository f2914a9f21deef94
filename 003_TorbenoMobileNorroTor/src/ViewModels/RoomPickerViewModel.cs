/*
 * Lets the user pick a room by narrowing a room list through three looper controls, or by scanning
 * a QR code. Each looper shows the values of one PickerItems entry with "[...]" prepended at index
 * 0, and ValueLoop1 to ValueLoop3 hold the chosen indexes. Every change filters RoomInfo.Rooms
 * through Matches on Num1 and rebuilds Rooms with a "Not selected" entry at the top. A scan opens
 * QRCodeScanViewModel with a callback that checks the scanned string against the rooms. An unknown
 * string sets a flag that OnActivate turns into a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Threading;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using System.Windows.Input;
using Android.Views;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class RoomPickerViewModel : RoomPickerViewModelBase
    {
        protected RoomEditViewModel ParentViewModel;

        private RoomInfo roomInfo;
        private Action<String> SetValue2;
        private IComposedNavigationService PrimaryNavigation;
        private Action<String> SetRValue;
        /// <summary>
        /// Set by the scan callback when the scanned string names no room; OnActivate reads it and
        /// clears it.
        /// </summary>
        private bool raumQRCodeScanError;
        /// <summary>
        /// Passed to QRCodeScanViewModel; it becomes "RoomScanML" only when the scan is started by
        /// the filter autostart flag.
        /// </summary>
        private string ScanMode = "RoomScan";

        /// <summary>
        /// Index into Looper1_DisplayedValues, where 0 is the prepended "[...]" entry; ValueLoop2
        /// and ValueLoop3 work the same way for their loopers.
        /// </summary>
        public int ValueLoop1
        {
            get { return _ValueLoop1; }
            set
            {
                _ValueLoop1 = value;
                NotifyOfPropertyChange(() => ValueLoop1);
            }
        }

        public int ValueLoop2
        {
            get { return _ValueLoop2; }
            set
            {
                _ValueLoop2 = value;
                NotifyOfPropertyChange(() => ValueLoop2);
            }
        }

        public int ValueLoop3
        {
            get { return _ValueLoop3; }
            set
            {
                _ValueLoop3 = value;
                NotifyOfPropertyChange(() => ValueLoop3);
            }
        }

        public RoomPickerViewModel(AppContext context, IFragmentNavigationService navigation, RoomInfo roomInfo, IComposedNavigationService primaryNavigation, string roomIdentifier, Action<String> setValue)
        : base(context, navigation, roomInfo, roomIdentifier, setValue)
        {
            // roomInfo must be stored before SetLoopValues runs, because SetLoopValues and
            // RoomNameExists read this field.
            if (!IsValidRoomInfo(roomInfo)) { throw new ArgumentException("Invalid room info/list", "roomInfo"); }
            this.roomInfo = roomInfo;
            this.PrimaryNavigation = primaryNavigation;

            SetValue2 = setValue;

            var menuItems = new BindableCollection<ApplicationBarMenuItem>();

            var menuItemReset = new ApplicationBarMenuItem("Filter zurücksetzen");
            menuItemReset.Click += menuItemReset_Click;
            menuItems.Add(menuItemReset);

            var menuItemQRScan = new ApplicationBarMenuItem("QR Code Scannen");
            menuItemQRScan.Click += menuItemQRScan_Click;
            menuItems.Add(menuItemQRScan);

            // The reset and QR scan entries make up the whole menu, replacing ItemsInternal.
            this.ItemsInternal = menuItems;

            SetLoopValues(roomIdentifier);

            Title = context.Tr("Select room", "Raum auswählen", "Sélectionnez la chambre");

            ScanMode = "RoomScan";
            // Either autostart flag starts a scan. Only the filter flag is reset here, so it fires
            // once, and it also switches the scan mode.
            if (context.State.AutostartRoomQRCodeScan  || context.State.AutostartRoomQRCodeScanForFilter)
            {
                if(context.State.AutostartRoomQRCodeScanForFilter)
                {
                    ScanMode = "RoomScanML";
                    context.State.AutostartRoomQRCodeScanForFilter = false;
                }
                
                // One-shot timer: a 50 ms delay with an infinite period fires the callback once,
                // which raises the scan click and disposes the timer. The variable is declared
                // first so the lambda can capture it.
                Timer timerScan = null;
                timerScan = new Timer((obj) => {
                    menuItemQRScan.raiseClick();
                    timerScan.Dispose();
                }, null, 50, Timeout.Infinite);
            }
        }
        private int _ValueLoop1;
        private int _ValueLoop2;
        private int _ValueLoop3;

        /// <summary>
        /// Needs at least three PickerItems entries. For each level, Max is the count including
        /// "[...]" minus one; for example, values {"A","B"} give displayed values {"[...]","A","B"}
        /// and Max 2. All three indexes are set before the room list is filtered once.
        /// </summary>
        private void SetLoopValues(string roomIdentifier)
        {

            string part1 = GetValue(roomIdentifier, 0);
            Looper1_Min = 0;
            int lpVMax = PrependElement(roomInfo.PickerItems[0].Values, "[...]").Count() - 1;
            if (lpVMax < 0)
                lpVMax = 0;

            Looper1_Max = lpVMax;
            Looper1_DisplayedValues = PrependElement(roomInfo.PickerItems[0].Values, "[...]").ToArray();
            int index1 = GetPartIndex(part1, Looper1_DisplayedValues);

            string part2 = GetValue(roomIdentifier, 1);
            Looper2_Min = 0;
            lpVMax = PrependElement(roomInfo.PickerItems[1].Values, "[...]").Count() - 1;
            if (lpVMax < 0)
                lpVMax = 0;

            Looper2_Max = lpVMax;
            Looper2_DisplayedValues = PrependElement(roomInfo.PickerItems[1].Values, "[...]").ToArray();
            int index2 = GetPartIndex(part2, Looper2_DisplayedValues);
            
            string part3 = GetValue(roomIdentifier, 2);
            Looper3_Min = 0;
            lpVMax = PrependElement(roomInfo.PickerItems[2].Values, "[...]").Count() - 1;
            if (lpVMax < 0)
                lpVMax = 0;

            Looper3_Max = lpVMax;
            Looper3_DisplayedValues = PrependElement(roomInfo.PickerItems[2].Values, "[...]").ToArray();
            int index3 = GetPartIndex(part3, Looper3_DisplayedValues);

            ValueLoop1 = index1;
            ValueLoop2 = index2;
            ValueLoop3 = index3;

            ValueLoop_SelectionChanged();
        }

        private bool RoomNameExists(String roomname)
        {
            // A scanned string counts as a room when it equals FullName2, FullName or Num1,
            // ignoring case. If more than one room matches, SingleOrDefault throws
            // InvalidOperationException.
            return roomInfo.Rooms.SingleOrDefault(m => roomname.Equals(m.FullName2, StringComparison.OrdinalIgnoreCase) ||
                                   roomname.Equals(m.FullName, StringComparison.OrdinalIgnoreCase) ||
                                   roomname.Equals(m.Num1, StringComparison.OrdinalIgnoreCase)) != null;
        }

        private void menuItemReset_Click(object sender, EventArgs e)
        {
            // Rebuilds all three loopers and the room list from a null identifier.
            SetLoopValues(null);
        }

        private void menuItemQRScan_Click(object sender, EventArgs e)
        {
            // On a match, the callback navigates back twice, the first time with true, and then
            // passes the scanned string to SetValue. On no match, it flags the error and navigates
            // back once, so the message appears when this picker is activated again.
            SetRValue = (s) =>
            {
                if (RoomNameExists(s))
                {
                    Navigation.GoBack(true);
                    Navigation.GoBack();
                    SetValue.Invoke(s);
                }
                else
                {
                    raumQRCodeScanError = true;
                    Navigation.GoBack();
                }
            };
            Navigation.Go(new QRCodeScanViewModel(Context, PrimaryNavigation, Navigation, null, ScanMode, SetRValue));
        }

        protected override async void OnActivate()
        {
            // The flag is cleared before the message is awaited, so the message is shown once per
            // failed scan.
            if (raumQRCodeScanError)
            {
                raumQRCodeScanError = false;
                await System.Windows.MessageBox.ShowAsync("Die gescannte Raumnummer kann nicht gefunden werden. Geben Sie die Raumnummer manuell ein.", "Raum Nummer nicht gefunden", "OK", "", true);
            }
        }

        /// <summary>
        /// Returns the position of the first entry equal to part by ordinal comparison. For
        /// example, "B" in {"[...]","A","B"} gives 2; a missing or null part gives 0, the "[...]"
        /// entry.
        /// </summary>
        private int GetPartIndex(string part, string[] displayedValues)
        {
            var index = 0;
            var partIndex = 0;
            foreach (var value in displayedValues)
            {
                if (value == part)
                {
                    partIndex = index;
                    break;
                }
                index++;
            }
            return partIndex;
        }

        private IEnumerable<String> PrependElement(IEnumerable<String> source, String value)
        {
            return new[] { value }.Concat(source);
        }

        private void ValueLoop_SelectionChanged()
        {
            // Each looper's selected display value is matched against the room's Num1 at its
            // level, and a room must match at all three levels.
            var rooms = RoomInfo.Rooms.Where(s =>
                        Matches(0, Looper1_DisplayedValues[ValueLoop1], s.Num1) &&
                        Matches(1, Looper2_DisplayedValues[ValueLoop2], s.Num1) &&
                        Matches(2, Looper3_DisplayedValues[ValueLoop3], s.Num1)).ToList();


            // The "Not selected" entry has an empty Num1 and is always inserted at index 0, so the
            // list is never empty even when no room matches.
            RoomItem rr = new RoomItem();
            rr.Name = context.Tr("Not selected", "Keine Auswahl", "Pas de choix");
            rr.Num1 = "";
            rooms.Insert(0, rr);

            Rooms = new BindableCollection<RoomListItemViewModel>(rooms.Select((r) => new RoomListItemViewModel(Navigation, r, SetValue)));
        }


        /// <summary>
        /// Shared by all three commands: it must hold the new index before a ValueChanged command
        /// runs, since each command copies it into its own ValueLoop.
        /// </summary>
        public int Looper_ActualValue { get { return _looper_actualVal; } set { _looper_actualVal = value; } }
        public int Looper1_Max { get;  set; }
        public int Looper1_Min { get;  set; }
        public string[] Looper1_DisplayedValues { get; set; }

        public int Looper2_Max { get;  set; }
        public int Looper2_Min { get;  set; }
        public string[] Looper2_DisplayedValues { get; set; }

        public int Looper3_Max { get;  set; }
        public int Looper3_Min { get;  set; }
        public string[] Looper3_DisplayedValues { get; set; }

        private int _looper_actualVal;


        private void Looper1_Changed()
        {
            ValueLoop1 = Looper_ActualValue;
            ValueLoop_SelectionChanged();
        }

        public ICommand ValueChanged1_Command
        {
            // Every read of this property creates a new MvxCommand; the same holds for the other
            // two commands.
            get
            {
                return new Cirrious.MvvmCross.ViewModels.MvxCommand(
                () => Looper1_Changed());
            }
        }

        private void Looper2_Changed()
        {
            ValueLoop2 = Looper_ActualValue;
            ValueLoop_SelectionChanged();
        }

        public ICommand ValueChanged2_Command
        {
            get
            {
                return new Cirrious.MvvmCross.ViewModels.MvxCommand(
                () => Looper2_Changed());
            }
        }

        private void Looper3_Changed()
        {
            ValueLoop3 = Looper_ActualValue;
            ValueLoop_SelectionChanged();
        }

        public ICommand ValueChanged3_Command
        {
            get
            {
                return new Cirrious.MvvmCross.ViewModels.MvxCommand(
                () => Looper3_Changed());
            }
        }
    }
}
