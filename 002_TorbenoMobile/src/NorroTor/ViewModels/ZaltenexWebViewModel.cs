/*
 * Drives an Android WebView through the login page of the current space. The constructor points
 * NavigateUri at the login page, and LoadCompleted runs after each page load. It then either
 * injects a script that fills and submits the login form, switches once to the workspace login URL
 * when office credentials lead to the wiki page, or injects a script that reports the location
 * through window.external.Notify. Render fills $0, $1 and so on in those scripts, and
 * GetUrlParameters reads the query that tells the login cases apart.
 */
using Cirrious.MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using XWebView = Android.Webkit.WebView;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class ZaltenexWebViewModel : FrameScreen
    {
        AppContext context;
        bool inWorkspace;
        /// <summary>
        /// Setting NavigateUri raises a change notification so that bindings pick up the new
        /// address.
        /// </summary>
        private Uri _NavigateUri;

        public Uri NavigateUri
        { 
            get => _NavigateUri;
            set
            {
                _NavigateUri = value;
                NotifyOfPropertyChange(() => NavigateUri);
            }
        }

        /// <summary>
        /// Set to true in the constructor and to false before each injected script; nothing in this
        /// class sets it back to true.
        /// </summary>
        public bool AllowLoadCompleted {  get; set; }

        /// <summary>
        /// Lets the first login page be filled even though the starting URL carries
        /// noAutoLogin=true.
        /// </summary>
        public bool firstTime = true;

        public ZaltenexWebViewModel(AppContext context)
        {
            this.context = context;
            var loginUrl = GetLoginUrl(context.CurrentSpace, false);

            AllowLoadCompleted = true;

            NavigateUri = new Uri(loginUrl);
        }

        private static string GetLoginUrl(Space space, bool intoWorkspace)
        {
            // A HostBaseUrl "base" gives "base/login.aspx?noAutoLogin=true"; with intoWorkspace
            // and project P, "&workspace_name=P" is appended.
            var url = space.HostBaseUrl + "/login.aspx?noAutoLogin=true";

            if (intoWorkspace)
                return url + string.Format("&workspace_name={0}", space.ProjectName);
            else
                return url;
        }

        public XWebView Browser { get; set; }

        public void LoadCompleted(object sender, EventArgs e)
        {
            var browser = (XWebView)sender;
            // Parses the loaded address as an absolute Uri; the path checks below ignore case.
            var basePage = new Uri(browser.Url);

            var parameters = GetUrlParameters(basePage.Query);

            if (basePage.AbsolutePath.StartsWith("/login.aspx", StringComparison.InvariantCultureIgnoreCase)) // Anmeldeseite
            {
                // On the first load of "/login.aspx?noAutoLogin=true", firstTime makes it log in;
                // later loads with that query are left alone. "/login.aspx" without the parameter
                // triggers a login every time.
                if (!parameters.Any(pair => pair.Key == "noAutoLogin" && pair.Value == "true") || firstTime)
                {
                    firstTime = false;
                    Login(browser);
                }
            }
            else if (basePage.AbsolutePath.StartsWith("/PageWiki.aspx", StringComparison.InvariantCultureIgnoreCase) && context.CurrentSpace.HasOfficeCredentials && !inWorkspace)
            {
                // Setting inWorkspace first makes this redirect happen at most once per view
                // model.
                inWorkspace = true;
                NavigateUri = new Uri(GetLoginUrl(context.CurrentSpace, true));
            }
            else
                Attach(browser);
        }

        private void Attach(XWebView b)
        {
            var jsAttach =
            @"
javascript:(function () 
{
    function notifyApp(s)
    {
        window.external.Notify(s.toString());
    }

    notifyApp(document.location);
})();
";

            var space = context.CurrentSpace;

            var script = Render(jsAttach,
                space.ProjectName,
                space.UserName,
                space.Password);

            AllowLoadCompleted = false;

            b.LoadUrl(script);
        }

        private void Login(XWebView b)
        {
            var jsLogin =
            @"javascript:(function (){
    function login(project, user, password)
    {
        var inputProject = document.getElementById('TextBoxProject');
        var inputUser = document.getElementById('TextBoxUser');
        var inputPassword = document.getElementById('TextBoxPassword');
    
        function setValue(element, value)
        {
            element.value = value;
        }
    
        setValue(inputProject, project);
        setValue(inputUser, user);
        setValue(inputPassword, password);
    
        var buttonLogin = document.getElementById('ButtonLogin');
    
        buttonLogin.click();
    }

    login('$0', '$1', '$2');
})();
";

            var space = context.CurrentSpace;

            var script = Render(jsLogin,
                EscapeJs(space.HasOfficeCredentials ? "" : space.ProjectName),
                EscapeJs(space.UserName),
                EscapeJs(space.Password));

            AllowLoadCompleted = false;

            b.LoadUrl(script);
        }

        private static string EscapeJs(string value)
        {
            // Backslashes are doubled first; otherwise the backslashes added for quotes and line
            // breaks would be doubled again. For example, a'b\c becomes a\'b\\c. Null stays null,
            // which Render writes as the text null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        public event EventHandler<EventArgs> CheckAutoLogin;

        protected void OnCheckAutoLogin(EventArgs e)
        {
            // Copying the handler to a local means an unsubscribe between the check and the call
            // cannot lead to invoking null.
            var handler = CheckAutoLogin;

            if (handler != null) handler(this, e);
        }

        public void DoCheckAutoLogin()
        {
            OnCheckAutoLogin(new EventArgs());
        }

        private static string Normalize(string target)
        {
            return  Uri.UnescapeDataString(target).Trim().ToLower();
        }

        public static string Render(string format, params object[] values)
        {
            if (values != null)
            {
                var sb = new StringBuilder(format);

                for (int i = 0; i < values.Length; i++)
                {
                    object value = values[i];
                    // Placeholders are replaced in index order by plain text replacement. For
                    // example, Render("'$0','$1'", "a", null) gives "'a','null'".
                    sb.Replace("$" + i, value != null ? value.ToString() : "null");
                }

                return sb.ToString();
            }

            return format;
        }

        /// <summary>
        /// Pairs without exactly one '=' and pairs with an empty key are skipped. A repeated key
        /// keeps its first value. An empty query gives an empty dictionary, never null.
        /// </summary>
        private static Dictionary<string, string> GetUrlParameters(string query)
        {
            Dictionary<string, string> result = null;

            // Uri.Query is empty when there is no query and starts with '?' otherwise; the '?' is
            // stripped before splitting.
            if (query.Length > 0)
            {
                var localQuery = query[0] == '?' ?
                    query.Substring(1) : query;

                if (localQuery.Length > 0)
                {
                    // For "?a=1&b&a=2&=3", "b" has no '=' and "=3" has an empty key, so the result
                    // is {a: "1"}.
                    result = localQuery
                        .Split('&')
                        .Select(pair => pair.Split('='))
                        .Where(parts => parts.Length == 2)
                        .Select(parts => new
                        {
                            Key = Uri.UnescapeDataString(parts[0]),
                            Value = Uri.UnescapeDataString(parts[1])
                        })
                        .Where(o => o.Key.Length > 0)
                        .GroupBy(up => up.Key)
                        .ToDictionary(g => g.Key, g => g.First().Value);
                }
            }

            return result ?? new Dictionary<string, string> { };
        }
    }
}
