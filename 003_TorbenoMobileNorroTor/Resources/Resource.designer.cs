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
            public const int checkbox = 2131230721;
            public const int fragmentHost = 2131230730;
            public const int horizontalScrollView1 = 2131230726;
            public const int input_code = 2131230724;
            public const int menu_sync = 2131230731;
            public const int progressBar1 = 2131230727;
            public const int scrollView1 = 2131230728;
            public const int text = 2131230729;
            public const int text_1 = 2131230722;
            public const int text_2 = 2131230723;
            public const int text_3 = 2131230725;
            public const int webView1 = 2131230720;
        }
        public partial class Layout
        {
            public const int checkbox = 2130903040;
            public const int Code_Dialog = 2130903041;
            public const int HelpView = 2130903042;
            public const int HomeView = 2130903043;
            public const int ModuleItem = 2130903044;
            public const int PageMain = 2130903045;
            public const int Splash = 2130903046;
            public const int SyncLayout = 2130903047;
            public const int SyncSpaceListItem = 2130903048;
            public const int ZaltenexWebContainer = 2130903049;
            public const int ZaltenexWebView = 2130903050;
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
