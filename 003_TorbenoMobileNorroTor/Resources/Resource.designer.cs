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
        public partial class String
        {
            public const int menu = 2130903040;
        }
        public partial class Style
        {
            public const int AppTheme = 2130968576;
            public const int CodeDialog = 2130968577;
        }
        public partial class Xml
        {
            public const int file_paths = 2130837504;
        }
    }
}
