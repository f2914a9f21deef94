/*
 * Gathers the app's Android-facing user interaction behind one contract: confirmation and message
 * dialogs, a wait spinner, list, filter, sort and HTML dialogs, loading of DSGVO, mark and Ifc
 * help HTML, OpenID Connect login, logout and token refresh through IdentityModel.OidcClient, and
 * GPS availability and permission checks. Methods that return an Android AlertDialog.Builder hand
 * the builder back to the caller, and the user's choice arrives only through the click handlers
 * passed in.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using Android.App;
using Android.Content;

using Torbeno.Mobile.Core;
using System.Net.Cache;
using PageFiles;
using System.Security.Policy;

using System.Threading.Tasks;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.Platform;
using Torbeno.Mobile.NorroTor.ViewModels;
using IdentityModel.OidcClient;

namespace Torbeno.Mobile.Core
{
    public interface IDialogService
    {
        /// <summary>
        /// The nullable bool result leaves room for a third outcome besides true and false;
        /// removefocus defaults to true.
        /// </summary>
        Task<bool?> ShowAsync(string message, string title, string OKButtonContent, string CancelButtonContent,bool removefocus =true);

        void Show(String message, String title);

        /// <summary>
        /// The returned ProgressDialog is the same type CloseWaitSpinner takes, so callers keep it
        /// to close this spinner.
        /// </summary>
        ProgressDialog ShowWaitSpinner(string message, String title);

        void CloseWaitSpinner(ProgressDialog pd);
        void OpenEMail(string fileneme,string bodyText);
        /// <summary>
        /// handler receives the multi-choice clicks, while clickOK and clickCancel receive the two
        /// button presses.
        /// </summary>
        Android.App.AlertDialog.Builder ShowFilterDialog(String[] items, bool[] checkedItems, String title, String OKButtonContent, String CancelButtonContent, EventHandler<Android.Content.DialogMultiChoiceClickEventArgs> handler, EventHandler<DialogClickEventArgs> clickOK, EventHandler<DialogClickEventArgs> clickCancel);
        Android.App.AlertDialog.Builder ShowSortDialog(String[] items, int checkedItemIndex, String title, String OKButtonContent, EventHandler<DialogClickEventArgs> clickOK);
        Android.App.AlertDialog.Builder ShowListViewDialog(String[] items, String title, EventHandler<DialogClickEventArgs> clickOK);
        Android.App.AlertDialog.Builder ShowListViewColorDialog(List<NorroTor.ViewModels.Tree3.Pair<string>> items, String title, EventHandler<DialogClickEventArgs> clickOK);
        Android.App.AlertDialog.Builder ShowDSGVODialog(string html, EventHandler<DialogClickEventArgs> clickOK, EventHandler<DialogClickEventArgs> clickCancel, bool asInfo);
        /// <summary>
        /// Unlike the builder methods, this one is awaited and yields a Show2FADialogResult, and it
        /// also needs the data source and TwoFactorParameterInfo.
        /// </summary>
        Task<Show2FADialogResult> Show2FADialog(string mode, string html, ZaltenexDataSource s, TwoFactorParameterInfo tfpi);
        Android.App.AlertDialog.Builder ShowHTMLDialog(string html,string windowTitle);
        Task<string> GetDSGVOHTML(AppContext Context);
        Task<string> GetMarkHelpHtml(AppContext Context);
        Task<string> GetIfcHelpHtml(AppContext Context);
        
        /// <summary>
        /// Login, logout and refresh all take an AuthenticationOption and return
        /// IdentityModel.OidcClient result types; logout also takes idTokenHint and refresh takes
        /// currentRefreshToken.
        /// </summary>
        Task<LoginResult> WebAuthenticateAsync(AuthenticationOption option);
        Task<LogoutResult> WebLogoutAsync(AuthenticationOption option, string idTokenHint);
        Task<IdentityModel.OidcClient.Results.RefreshTokenResult> RefreshTokenAsync(AuthenticationOption option, string currentRefreshToken);
        bool IsDSGVOShouldBeShown(AppContext Context);
        GPSServiceCheckResult isGPSServiceAvailable(AppContext appContext);
        /// <summary>
        /// The permission request comes as a void call and as an awaitable call whose nullable bool
        /// result can hold a third state.
        /// </summary>
        void RequestGPSPermissionsIfMissing();
        Task<bool?> RequestGPSPermissionsIfMissingAsync();
        Android.App.AlertDialog.Builder ShowSnagDuplicateSettings(AppContext context);

    }
}
