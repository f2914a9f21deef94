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
        public partial class Drawable
        {
            public const int AddSnag = 2130837504;
            public const int AddSnag_Disabled = 2130837505;
            public const int Appbar_delete = 2130837506;
            public const int Appbar_delete_disabled = 2130837507;
            public const int Appbar_folder = 2130837508;
            public const int Appbar_folder_disabled = 2130837509;
            public const int Appbar_map = 2130837510;
            public const int Appbar_map_dis = 2130837511;
            public const int Appbar_map_disabled = 2130837512;
            public const int Appbar_presets = 2130837513;
            public const int Appbar_target = 2130837514;
            public const int Appbar_target_disabled = 2130837515;
            public const int back = 2130837516;
            public const int back_disabled = 2130837517;
            public const int cancel = 2130837518;
            public const int cancel_disabled = 2130837519;
            public const int check = 2130837520;
            public const int check_disabled = 2130837521;
            public const int download = 2130837522;
            public const int download_disabled = 2130837523;
            public const int feature_camera = 2130837524;
            public const int feature_camera_disabled = 2130837525;
            public const int feature_email = 2130837526;
            public const int feature_email_disabled = 2130837527;
            public const int helpIfc = 2130837528;
            public const int ic_action_download_list = 2130837529;
            public const int ic_action_draw = 2130837530;
            public const int ic_action_qrscan = 2130837531;
            public const int next = 2130837532;
            public const int next_disabled = 2130837533;
        }
        public partial class Id
        {
            public const int FileTreeListView1 = 2131230734;
            public const int FileTreeMainView = 2131230737;
            public const int GroupListView = 2131230735;
            public const int WebView = 2131230736;
            public const int be_listView = 2131230728;
            public const int btnImageSave = 2131230731;
            public const int btnScan = 2131230746;
            public const int btn_one = 2131230740;
            public const int cancelButton = 2131230745;
            public const int checkbox = 2131230721;
            public const int content_frame_Diary = 2131230727;
            public const int editText1 = 2131230739;
            public const int flashButton = 2131230744;
            public const int fragmentHost = 2131230729;
            public const int hatchingScaleView = 2131230732;
            public const int hintBottomQRText = 2131230743;
            public const int hintQRText = 2131230742;
            public const int horizontalScrollView1 = 2131230738;
            public const int input_code = 2131230724;
            public const int listViewGroups = 2131230741;
            public const int menu_sync = 2131230751;
            public const int progressBar1 = 2131230748;
            public const int scrollView1 = 2131230749;
            public const int sl_listView = 2131230747;
            public const int slv_listView = 2131230726;
            public const int text = 2131230750;
            public const int text_1 = 2131230722;
            public const int text_2 = 2131230723;
            public const int text_3 = 2131230725;
            public const int txtTest = 2131230730;
            public const int webView1 = 2131230720;
            public const int wvIfc = 2131230733;
        }
        public partial class Layout
        {
            public const int checkbox = 2130903040;
            public const int Code_Dialog = 2130903041;
            public const int DateGroupItem = 2130903042;
            public const int DiaryCopyListItem = 2130903043;
            public const int DiaryCopyListItemCreateDay = 2130903044;
            public const int DiaryCopyListView = 2130903045;
            public const int DiaryEditView = 2130903046;
            public const int DiaryListContainerView = 2130903047;
            public const int DiaryListItem = 2130903048;
            public const int DiaryListView = 2130903049;
            public const int EditCheckBoxListItem = 2130903050;
            public const int EditDateItem = 2130903051;
            public const int EditDuplicateItem = 2130903052;
            public const int EditGeoCoordinateItem = 2130903053;
            public const int EditImagesItem = 2130903054;
            public const int EditMemberItem = 2130903055;
            public const int EditRoomItem = 2130903056;
            public const int EditSectionItem = 2130903057;
            public const int EditSelectionItem = 2130903058;
            public const int EditTextItem = 2130903059;
            public const int fileTreeContainer = 2130903060;
            public const int FileTreeImageView = 2130903061;
            public const int FileTreeListPage = 2130903062;
            public const int FileTreeListPageItem = 2130903063;
            public const int FilterListItem = 2130903064;
            public const int FilterListView = 2130903065;
            public const int HelpView = 2130903066;
            public const int HomeView = 2130903067;
            public const int ImageEditItem = 2130903068;
            public const int ListPageItem = 2130903069;
            public const int MemberListGroup = 2130903070;
            public const int MemberListView = 2130903071;
            public const int MemberPickerLayout = 2130903072;
            public const int MemberPublicDetailView = 2130903073;
            public const int Members = 2130903074;
            public const int MemberSelectionListItem = 2130903075;
            public const int ModuleItem = 2130903076;
            public const int PageMain = 2130903077;
            public const int picturesBrowser = 2130903078;
            public const int PictureShelfAddMiscTagView = 2130903079;
            public const int PictureShelfGroupItem = 2130903080;
            public const int PictureShelfGroupView = 2130903081;
            public const int PictureShelfHomeView = 2130903082;
            public const int PictureShelfImageView = 2130903083;
            public const int PictureShelfSlideContainerView = 2130903084;
            public const int QRCodeScanLayout = 2130903085;
            public const int QRCodeScanOverlayView = 2130903086;
            public const int QRCodeScanServerCheck = 2130903087;
            public const int QRCodeScanView = 2130903088;
            public const int RoomListItem = 2130903089;
            public const int RoomPickerView = 2130903090;
            public const int SelectableItem = 2130903091;
            public const int SelectionItem = 2130903092;
            public const int SettingsAddAccountView = 2130903093;
            public const int settingsContainer = 2130903094;
            public const int SettingsGeneralView = 2130903095;
            public const int SettingsHomeView = 2130903096;
            public const int SettingsOfficeAccountView = 2130903097;
            public const int SettingsSpaceEditView = 2130903098;
            public const int SettingsSpaceListItem = 2130903099;
            public const int SettingsSpaceListView = 2130903100;
            public const int SnagEditView = 2130903101;
            public const int SnagImageView = 2130903102;
            public const int SnagListItem = 2130903103;
            public const int SnagListItemFeedBack = 2130903104;
            public const int SnagListItemNoPic = 2130903105;
            public const int SnagListMain = 2130903106;
            public const int SnagListView = 2130903107;
            public const int SnagPresetGroupItem = 2130903108;
            public const int SnagPresetItem = 2130903109;
            public const int SnagPresets = 2130903110;
            public const int SpaceListItem = 2130903111;
            public const int SpaceListItemOffice = 2130903112;
            public const int Splash = 2130903113;
            public const int SyncLayout = 2130903114;
            public const int SyncSpaceListItem = 2130903115;
            public const int ZaltenexWebContainer = 2130903116;
            public const int ZaltenexWebView = 2130903117;
        }
        public partial class Menu
        {
            public const int menu_app = 2131165184;
        }
        public partial class String
        {
            public const int menu = 2131034112;
        }
        public partial class Style
        {
            public const int AppTheme = 2131099648;
            public const int CodeDialog = 2131099649;
        }
        public partial class Xml
        {
            public const int file_paths = 2130968576;
        }
    }
}
