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
            public const int fragmentHost = 2131099648;
        }
        public partial class Layout
        {
            public const int SettingsAddAccountView = 2130837504;
            public const int settingsContainer = 2130837505;
            public const int SettingsGeneralView = 2130837506;
            public const int SettingsHomeView = 2130837507;
            public const int SettingsOfficeAccountView = 2130837508;
            public const int SettingsSpaceEditView = 2130837509;
            public const int SettingsSpaceListItem = 2130837510;
            public const int SettingsSpaceListView = 2130837511;
            public const int SpaceListItem = 2130837512;
            public const int SpaceListItemOffice = 2130837513;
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
