// Made by make-resource-designer.py from Resources/ through aapt; do not edit.
[assembly: global::Android.Runtime.ResourceDesignerAttribute("Torbeno.Mobile.Resource", IsApplication = true)]

namespace Torbeno.Mobile
{
    public partial class Resource
    {
        public partial class Attribute
        {
            public const int GroupTemplate = 2130771972;
            public const int MvxBind = 2130771968;
            public const int MvxDropDownItemTemplate = 2130771971;
            public const int MvxItemTemplate = 2130771970;
            public const int MvxLang = 2130771969;
        }
        public partial class Id
        {
            public const int be_listView = 2131099650;
            public const int content_frame_Diary = 2131099649;
            public const int fragmentHost = 2131099651;
            public const int sl_listView = 2131099652;
            public const int slv_listView = 2131099648;
        }
        public partial class Layout
        {
            public const int DateGroupItem = 2130837504;
            public const int DiaryCopyListItem = 2130837505;
            public const int DiaryCopyListView = 2130837506;
            public const int DiaryEditView = 2130837507;
            public const int DiaryListContainerView = 2130837508;
            public const int DiaryListItem = 2130837509;
            public const int DiaryListView = 2130837510;
            public const int EditFieldItem = 2130837511;
            public const int FilterListItem = 2130837512;
            public const int FilterListView = 2130837513;
            public const int ImageEditItem = 2130837514;
            public const int RoomListItem = 2130837515;
            public const int RoomPickerView = 2130837516;
            public const int SelectableItem = 2130837517;
            public const int SelectionItem = 2130837518;
            public const int SnagEditView = 2130837519;
            public const int SnagImageView = 2130837520;
            public const int SnagListItem = 2130837521;
            public const int SnagListMain = 2130837522;
            public const int SnagListView = 2130837523;
            public const int SnagPresetGroupItem = 2130837524;
            public const int SnagPresetItem = 2130837525;
            public const int SnagPresets = 2130837526;
        }
        public partial class String
        {
            public const int menu = 2130968576;
        }
        public partial class Style
        {
            public const int AppTheme = 2131034112;
            public const int CodeDialog = 2131034113;
        }
        public partial class Xml
        {
            public const int file_paths = 2130903040;
        }
    }
}
