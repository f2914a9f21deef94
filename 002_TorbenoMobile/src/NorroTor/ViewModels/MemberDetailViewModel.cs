/*
 * Wraps a member HTML fragment into a complete page for display. It adds inline styles and a
 * script that reports each clicked link's href through window.external.Notify. The constructor
 * passes the localized members title to the base and stores the wrapped page in Html.
 */
using System;
using System.Text;
using Cirrious.MvvmCross.ViewModels;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class MemberDetailViewModel : FrameViewModelBase
    {
        public string Html { get; set; }
        public string AddSomeStyle(string html)
        {

            var dark = context.PhoneBackgroundColor == "#FF000000";


            // The values chosen from the phone theme here are overwritten below, so the page
            // always uses White, "#181C20" and 12pt.
            var foreground = dark ? "Black" : "White";
            var background = dark ? "White" : "Black";
            background = "White";
            var fontsize = "1.2em";

            foreground = "#181C20";
            fontsize = "12pt";

            // The text and link colour comes from background and the page colour from foreground,
            // giving White text on "#181C20".
            String cssStyles =
            "<style type=\"text/css\">\r\nhtml, body, td {\r\nfont-size: " + fontsize + ";color: " + background + ";\r\nbackground-color: " + foreground + ";\r\n}\r\ntd {\r\n    padding-right: 1.2em;\r\n}\r\n\r\na:link {color:" + background + "; text-decoration: underline;}      /* unvisited link */\r\na:visited {color:" + background + "; text-decoration: underline;}  /* visited link */\r\na:hover {color:" + background + "; text-decoration: underline;}  /* mouse over link */\r\na:active {color:" + background + "; text-decoration: underline;} \r\n</style>\r\n";
            // Handlers are attached on window.onload, once all links exist.
            var jsScriptsStr = @"<script type='text/javascript' language='javascript'>
                                window.onload = function() {
                                    var links = document.getElementsByTagName('a');
                                    for(var i=0;i<links.length;i++) {
                                        links[i].onclick = function() {
                                            window.external.Notify(this.href);
                                        }
                                    }
                                }
                            </script>";

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("<!DOCTYPE html>");
            stringBuilder.AppendLine("<html>");
            stringBuilder.AppendLine("<head>");
            stringBuilder.AppendLine(cssStyles);
            stringBuilder.AppendLine("</head>");
            stringBuilder.AppendLine("<body>");
            stringBuilder.AppendLine(html);
			// The script follows the content inside the body.
			stringBuilder.AppendLine(jsScriptsStr);
			stringBuilder.AppendLine("</body>");
            stringBuilder.AppendLine("</html>");
            return stringBuilder.ToString();
        }
        public MemberDetailViewModel(AppContext context, IFragmentNavigationService navigation, string html) : base(context, navigation, context.Tr("Members", "Mitglieder", "Membres"))
        {
            this.Html = AddSomeStyle(html);
        }
    }
}
