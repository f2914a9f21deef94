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
            public const int FileTreeListView1 = 2131099656;
            public const int FileTreeMainView = 2131099659;
            public const int GroupListView = 2131099657;
            public const int WebView = 2131099658;
            public const int be_listView = 2131099650;
            public const int btnImageSave = 2131099653;
            public const int btnScan = 2131099668;
            public const int btn_one = 2131099661;
            public const int cancelButton = 2131099666;
            public const int content_frame_Diary = 2131099649;
            public const int editText1 = 2131099660;
            public const int flashButton = 2131099665;
            public const int fragmentHost = 2131099651;
            public const int hatchingScaleView = 2131099654;
            public const int hintBottomQRText = 2131099664;
            public const int hintQRText = 2131099663;
            public const int listViewGroups = 2131099662;
            public const int sl_listView = 2131099669;
            public const int slv_listView = 2131099648;
            public const int txtTest = 2131099652;
            public const int webView1 = 2131099667;
            public const int wvIfc = 2131099655;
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
            public const int EditCheckBoxListItem = 2130837511;
            public const int EditDateItem = 2130837512;
            public const int EditDuplicateItem = 2130837513;
            public const int EditGeoCoordinateItem = 2130837514;
            public const int EditImagesItem = 2130837515;
            public const int EditMemberItem = 2130837516;
            public const int EditRoomItem = 2130837517;
            public const int EditSectionItem = 2130837518;
            public const int EditSelectionItem = 2130837519;
            public const int EditTextItem = 2130837520;
            public const int fileTreeContainer = 2130837521;
            public const int FileTreeImageView = 2130837522;
            public const int FileTreeListPage = 2130837523;
            public const int FileTreeListPageItem = 2130837524;
            public const int FilterListItem = 2130837525;
            public const int FilterListView = 2130837526;
            public const int ImageEditItem = 2130837527;
            public const int ListPageItem = 2130837528;
            public const int MemberListGroup = 2130837529;
            public const int MemberListView = 2130837530;
            public const int MemberPickerLayout = 2130837531;
            public const int MemberPublicDetailView = 2130837532;
            public const int Members = 2130837533;
            public const int MemberSelectionListItem = 2130837534;
            public const int picturesBrowser = 2130837535;
            public const int PictureShelfAddMiscTagView = 2130837536;
            public const int PictureShelfGroupItem = 2130837537;
            public const int PictureShelfGroupView = 2130837538;
            public const int PictureShelfHomeView = 2130837539;
            public const int PictureShelfImageView = 2130837540;
            public const int PictureShelfSlideContainerView = 2130837541;
            public const int QRCodeScanLayout = 2130837542;
            public const int QRCodeScanOverlayView = 2130837543;
            public const int QRCodeScanServerCheck = 2130837544;
            public const int QRCodeScanView = 2130837545;
            public const int RoomListItem = 2130837546;
            public const int RoomPickerView = 2130837547;
            public const int SelectableItem = 2130837548;
            public const int SelectionItem = 2130837549;
            public const int SettingsAddAccountView = 2130837550;
            public const int settingsContainer = 2130837551;
            public const int SettingsGeneralView = 2130837552;
            public const int SettingsHomeView = 2130837553;
            public const int SettingsOfficeAccountView = 2130837554;
            public const int SettingsSpaceEditView = 2130837555;
            public const int SettingsSpaceListItem = 2130837556;
            public const int SettingsSpaceListView = 2130837557;
            public const int SnagEditView = 2130837558;
            public const int SnagImageView = 2130837559;
            public const int SnagListItem = 2130837560;
            public const int SnagListMain = 2130837561;
            public const int SnagListView = 2130837562;
            public const int SnagPresetGroupItem = 2130837563;
            public const int SnagPresetItem = 2130837564;
            public const int SnagPresets = 2130837565;
            public const int SpaceListItem = 2130837566;
            public const int SpaceListItemOffice = 2130837567;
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
