using Android.App;
using Android.Content;
using Android.OS;

namespace Torbeno.Mobile.NorroTor
{
    /// <summary>
    /// Receives the browser's return to the app after a browser sign-in or sign-out
    /// (norrotor-auth://callback) and hands the address to the waiting WebAuthentication.
    /// </summary>
    [Activity(NoHistory = true, Exported = true)]
    [IntentFilter(new[] { Intent.ActionView },
        DataScheme = "norrotor-auth",
        DataHost = "callback",
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable })]
    public class WebAuthenticationCallbackActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            WebAuthentication.OnRedirect(Intent.Data.ToString());
            Finish();
        }
    }
}
