/*
 * Edits a room identifier string by opening a room picker supplied through a delegate.
 * TreeRoomEditViewModel and RoomEditViewModel each hand the picker a SetValue callback that stores
 * the chosen string in both RoomIdentifier and Value. The first is bound to a tree field value,
 * the second to a plain label and identifier. RoomListItemViewModel is one picker row: selecting
 * it calls the callback with the composed room text and navigates back to the editor.
 */
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.ViewModels.Tree3;
using System;
using System.Windows.Input;

namespace Torbeno.Mobile.NorroTor.ViewModels.Tree3
{
    public class TreeRoomEditViewModel : EditViewModelBase<String>
    {
        IFragmentNavigationService Navigation;
        private Torbeno.RoomInfo RoomInfo;
        private String RoomIdentifier;

        Action<String> SetValue;

        RoomEditViewModel.GetPickerViewModelDelegate GetViewModel;

        public bool IsEnabled { get; set; }

        public TreeRoomEditViewModel(Tree3Value<String> treeValue,
            IFragmentNavigationService navigation, Torbeno.RoomInfo roomInfo,
            RoomEditViewModel.GetPickerViewModelDelegate getViewModel
            )
            : base(treeValue)
        {
            Navigation = navigation;
            this.RoomInfo = roomInfo;
            RoomIdentifier = treeValue.Value;
            // The picker only sees this callback, so keeping RoomIdentifier in step with Value
            // makes the next Edit open the picker on the current choice.
            SetValue = (s) =>
            {
                RoomIdentifier = s;
                Value = s;
            };
            GetViewModel = getViewModel;
            // A field whose access is not Editable loses its picker delegate, so Edit never opens
            // a picker for it.
            if(treeValue.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable)
            {
                GetViewModel = null;
            }
        }

        /// <summary>
        /// Opens the picker only when a delegate is present and IsEnabled is true; IsEnabled starts
        /// as false and must be set by the owner.
        /// </summary>
        public void Edit(Object o)
        {
            if (GetViewModel != null)
                if(IsEnabled)
                {
                    RoomPickerViewModelBase vm = GetViewModel(Navigation, SetValue, this.RoomInfo, RoomIdentifier);
                    Navigation.Go(vm);
                }
        }

        /// <summary>
        /// Each read returns a new command bound to Edit, and Edit ignores the command parameter.
        /// </summary>
        public ICommand EditCommand
        {
            get { return new MvxCommand<object>(Edit); }
        }
    }


    public class RoomEditViewModel : BaseEditViewModelBase<String>
    {
        IFragmentNavigationService Navigation;
        private Torbeno.RoomInfo RoomInfo;
        private String RoomIdentifier;

        Action<String> SetValue;

        public delegate RoomPickerViewModelBase GetPickerViewModelDelegate(IFragmentNavigationService navigation,
            Action<String> setValue, Torbeno.RoomInfo roomInfo, String roomIdentifier);
        GetPickerViewModelDelegate GetViewModel;

        public bool IsEnabled { get; set; }

        public RoomEditViewModel(IFragmentNavigationService navigation, String label,
            Torbeno.RoomInfo roomInfo,String roomIdentifier,
            GetPickerViewModelDelegate getViewModel
            )
            : base(roomIdentifier, label)
        {
            Navigation = navigation;
            this.RoomInfo = roomInfo;
            RoomIdentifier = roomIdentifier;
            SetValue = (s) =>
                {
                    RoomIdentifier = s;
                    Value = s;
                };
            GetViewModel = getViewModel;
        }

        /// <summary>
        /// Same gating as TreeRoomEditViewModel.Edit, but only a null delegate or IsEnabled false
        /// blocks editing; field access is not checked here.
        /// </summary>
        public void Edit(Object o)
        {
            if(GetViewModel != null)
                if(IsEnabled)
                {
                    RoomPickerViewModelBase vm = GetViewModel(Navigation, SetValue, this.RoomInfo, RoomIdentifier);
                    Navigation.Go(vm);
                }
        }

        public ICommand EditCommand
        {
            get { return new MvxCommand<object>(Edit); }
        }
    }

    public class RoomListItemViewModel : PropertyChangedBase
    {
        IFragmentNavigationService Navigation;
        Torbeno.RoomItem Item;

        protected Action<String> SetValue;


        public String Num
        {
            get { return Item.Num1; }
        }

        public String Title
        {
            get { return Item.Name; }
        }

        public RoomListItemViewModel(IFragmentNavigationService navigation, Torbeno.RoomItem item,
            Action<String> setValue)
        {
            Item = item;
            Navigation = navigation;
            SetValue = setValue;
        }

        /// <summary>
        /// Writes an empty string for a row without a number; otherwise it joins number and name
        /// with a hyphen, so Num 1.02 and Title Kitchen give 1.02-Kitchen. Navigation then returns
        /// to the editor when it can.
        /// </summary>
        public void Select()
        {
            if (string.IsNullOrWhiteSpace(Num))
                SetValue("");
            else
                SetValue(Num + "-" + Title);

            if (Navigation.CanGoBack)
            {
                Navigation.GoBack();
            }
        }

        public ICommand SelectCommand
        {
            get { return new MvxCommand(Select); }
        }
    }
}
