/// <summary>
/// The colour scheme of a project: sent by the server in HomePageInfo.AppStyling and kept per
/// space in space.styles.json. A new instance has every colour without a code.
/// </summary>
public class StylingApp
{
    public AppColor PrimaryColor { get; set; }
    public AppColor SecondaryColor { get; set; }
    public AppColor BarColor { get; set; }
    public AppColor BarTextColor { get; set; }

    public StylingApp()
    {
        PrimaryColor = new AppColor();
        SecondaryColor = new AppColor();
        BarColor = new AppColor();
        BarTextColor = new AppColor();
    }

    public class AppColor
    {
        // A colour such as "#FF9900".
        public string ColorCode { get; set; }
    }
}
