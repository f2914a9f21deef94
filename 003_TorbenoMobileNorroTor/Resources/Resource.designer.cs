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
            public const int FileTreeListView1 = 2131099653;
            public const int FileTreeMainView = 2131099656;
            public const int GroupListView = 2131099654;
            public const int WebView = 2131099655;
            public const int btnImageSave = 2131099650;
            public const int btnScan = 2131099665;
            public const int btn_one = 2131099658;
            public const int cancelButton = 2131099663;
            public const int editText1 = 2131099657;
            public const int flashButton = 2131099662;
            public const int fragmentHost = 2131099648;
            public const int hatchingScaleView = 2131099651;
            public const int hintBottomQRText = 2131099661;
            public const int hintQRText = 2131099660;
            public const int listViewGroups = 2131099659;
            public const int txtTest = 2131099649;
            public const int webView1 = 2131099664;
            public const int wvIfc = 2131099652;
        }
        public partial class Layout
        {
            public const int fileTreeContainer = 2130837504;
            public const int FileTreeImageView = 2130837505;
            public const int FileTreeListPage = 2130837506;
            public const int FileTreeListPageItem = 2130837507;
            public const int ListPageItem = 2130837508;
            public const int MemberListGroup = 2130837509;
            public const int MemberListView = 2130837510;
            public const int MemberPickerLayout = 2130837511;
            public const int MemberPublicDetailView = 2130837512;
            public const int Members = 2130837513;
            public const int MemberSelectionListItem = 2130837514;
            public const int picturesBrowser = 2130837515;
            public const int PictureShelfAddMiscTagView = 2130837516;
            public const int PictureShelfGroupItem = 2130837517;
            public const int PictureShelfGroupView = 2130837518;
            public const int PictureShelfHomeView = 2130837519;
            public const int PictureShelfImageView = 2130837520;
            public const int PictureShelfSlideContainerView = 2130837521;
            public const int QRCodeScanLayout = 2130837522;
            public const int QRCodeScanOverlayView = 2130837523;
            public const int QRCodeScanServerCheck = 2130837524;
            public const int QRCodeScanView = 2130837525;
            public const int SelectableItem = 2130837526;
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
