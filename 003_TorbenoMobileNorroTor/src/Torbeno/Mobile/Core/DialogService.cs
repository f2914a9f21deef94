/*
 * Android dialog service: most methods resolve the current top activity through Mvx.Resolve and
 * build alert, progress, list, HTML or code-entry dialogs on it, so callers need an activity in
 * front. Confirmation and two-factor dialogs report the user's choice through a
 * TaskCompletionSource that a button handler completes, while the list dialogs hand the caller's
 * click handlers straight to Android. The duplicate-settings dialog shares the _context and
 * selectedItemPos fields with its handlers, which copy the checked flags back into the app state
 * on OK. Other methods share a file by e-mail, load privacy and help HTML from the network or
 * bundled assets, and check or request location providers and permissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Style;
using Android.Graphics;
using Android.Views;
using Android.Webkit;
using Android.Widget;

using Java.IO;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using Android.Text.Method;
using System.Net.Http;
using System.IO;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;
using AndroidX.Core.Content;
using AndroidX.Core.App;
using Android.Content.PM;
using Torbeno;
using Torbeno.Mobile.Data;
using System.Globalization;
using NLog;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.NorroTor.Views;

namespace Torbeno.Mobile.Core
{
    /// <summary>
    /// Only the duplicate-settings dialog keeps state in fields; every other method keeps its state
    /// in locals and closures.
    /// </summary>
    public class DialogService : IDialogService
    {        
        /// <summary>
        /// Set by ShowSnagDuplicateSettings; DuplicateOptionsList and the OK handler both read it,
        /// so it must be assigned before either runs.
        /// </summary>
        private AppContext _context;
        /// <summary>
        /// Returns a task that completes with true when the OK button is pressed and false when the
        /// cancel button is pressed. The dialog is not cancelable, so the task stays pending until
        /// one of the buttons is pressed.
        /// </summary>
        public Task<bool?> ShowAsync(string message, string title, string OKButtonContent, string CancelButtonContent, bool removefocus = true)
        {
            var tcs = new TaskCompletionSource<bool?>();
            
            IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(mvxTopActivity.Activity);

            builder.SetTitle(title)
                .SetMessage(message)
                .SetCancelable(false)
                .SetPositiveButton(OKButtonContent, (s, args) => {
                    tcs.SetResult(true);
                });
            // A blank or whitespace-only cancel text, e.g. " ", leaves out the negative button, so
            // the task can then only end with true.
            if(CancelButtonContent.Trim() != "")
            {
                builder.SetNegativeButton(CancelButtonContent, (s, args) => {
                    tcs.SetResult(false);
                });
            }

            
            builder.Create().Show();
            // Focus is cleared only after Show; pass removefocus as false to leave the focused
            // view as it was.
            if (removefocus)
            {
                this.removeFocus(mvxTopActivity);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Does nothing when there is no top activity or no view has focus.
        /// </summary>
        private void removeFocus(IMvxAndroidCurrentTopActivity mvxTopActivity)
        {
            if (mvxTopActivity.Activity != null && mvxTopActivity.Activity.CurrentFocus != null)
            {
                mvxTopActivity.Activity.CurrentFocus.ClearFocus();
            }
        }

        /// <summary>
        /// Variant without buttons and without a result: it is cancelable, so back or an outside
        /// touch closes it, and focus is always cleared.
        /// </summary>
        public void Show(string message, string title)
        {
            IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(mvxTopActivity.Activity);

            builder.SetTitle(title)
                .SetMessage(message)
                .SetCancelable(true);


            builder.Create().Show();
            this.removeFocus(mvxTopActivity);
        }

        /// <summary>
        /// The returned dialog is not cancelable, so the caller keeps it and must close it with
        /// CloseWaitSpinner.
        /// </summary>
        public ProgressDialog ShowWaitSpinner(string message, string title)
        {
            var Context = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            var pd = new ProgressDialog(Context.Activity);
            pd.SetTitle(title);
            pd.SetMessage(message);
            pd.SetCancelable(false);
            pd.Show();
            return pd;
        }

        /// <summary>
        /// Dismisses and then disposes the dialog, so the instance must not be used again
        /// afterwards.
        /// </summary>
        public void CloseWaitSpinner(ProgressDialog pd)
        {
            pd.Dismiss();
            pd.Dispose();
        }

        /// <summary>
        /// Opens the system chooser to send the file at filename with bodyText as its text; the
        /// MIME type is fixed to JPEG whatever the file holds.
        /// </summary>
        public void OpenEMail(string filename, string bodyText)
        {
            Activity Context = Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity;
            Intent emailIntent = new Intent(Android.Content.Intent.ActionSend);
            emailIntent.SetType("image/jpeg");

            Java.IO.File jl = new Java.IO.File(filename);
            // The second argument false makes the file readable for all users, not only the owner.
            jl.SetReadable(true, false);
            emailIntent.PutExtra(Android.Content.Intent.ExtraText, bodyText);
            // GetUriFromFile2 also sets the URI grant flags on this intent on Lollipop and later.
            emailIntent.PutExtra(Android.Content.Intent.ExtraStream,
                GetUriFromFile2(emailIntent, Context, jl));
            Context.StartActivity(Intent.CreateChooser(emailIntent, "Versenden"));
        }

        /// <summary>
        /// Below Lollipop it returns a plain file URI. From Lollipop on it asks the AndroidX
        /// FileProvider whose authority is the package name plus ".provider", so a provider with
        /// that authority must be declared and must cover the file's folder, or GetUriForFile
        /// throws.
        /// </summary>
        public static Android.Net.Uri GetUriFromFile2(Intent intent, Context activity, Java.IO.File file)
        {
            Android.Net.Uri result;
            if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.Lollipop)
            {
                result = Android.Net.Uri.FromFile(file);
            }
            else
            {
                // SetFlags replaces any flags already on the intent with the read and write
                // grants; a null intent skips this step.
                if (intent != null) intent.SetFlags(Android.Content.ActivityFlags.GrantReadUriPermission | Android.Content.ActivityFlags.GrantWriteUriPermission);
                result = AndroidX.Core.Content.FileProvider.GetUriForFile(
                        activity,
                        activity.ApplicationContext.PackageName + ".provider",
                        file);
            }
            return result;
        }

        /// <summary>
        /// Opens the duplicate-settings dialog with one check box per option, preset from the saved
        /// state, and returns the builder of the dialog already shown.
        /// </summary>
        public AlertDialog.Builder ShowSnagDuplicateSettings(AppContext context)
        {
            // Must come first, because DuplicateOptionsList below reads _context.
            _context = context;
            // Rebuilt from the saved state on each opening, so changes from an earlier cancelled
            // dialog are dropped. The nine entries must keep the order of DuplicateOptionsList and
            // of the indexes in HandlerDialogMultiChoiceClickOK.
            selectedItemPos = new List<bool>();
            this.selectedItemPos.Add(_context.State.Duplicate_Company);
            this.selectedItemPos.Add(_context.State.Duplicate_Room);
            this.selectedItemPos.Add(_context.State.Duplicate_Deadline);
            this.selectedItemPos.Add(_context.State.Duplicate_ShortDescription);
            this.selectedItemPos.Add(_context.State.Duplicate_Description);
            this.selectedItemPos.Add(_context.State.Duplicate_InternalDescription);
            this.selectedItemPos.Add(_context.State.Duplicate_Fotos);
            this.selectedItemPos.Add(_context.State.Duplicate_StartWithFoto);
            this.selectedItemPos.Add(_context.State.Duplicate_Confirmation);
            // ToArray hands over a copy used only for the initial check marks; later clicks update
            // selectedItemPos through HandlerDialogMultiChoiceClick.
            return ShowFilterDialog( this.DuplicateOptionsList, selectedItemPos.ToArray(), 
                context.Tr("\"Duplicate\" settings...", "\"Duplizieren\" Einstellungen...", "\"Dupliquer\" Paramètres..."), "OK", 
                context.Tr("Cancel", "Abbrechen", "Annuler"),  
                new EventHandler<DialogMultiChoiceClickEventArgs>(HandlerDialogMultiChoiceClick), 
                new EventHandler<DialogClickEventArgs>(HandlerDialogMultiChoiceClickOK), 
                new EventHandler<DialogClickEventArgs>(HandlerDialogMultiChoiceClickCancel));
        }

        /// <summary>
        /// Built anew from _context on each read, with one label per entry of selectedItemPos, in
        /// the same order.
        /// </summary>
        private string[] DuplicateOptionsList
        {
            get 
            {
                return new string[] {
                    _context.Tr("Copy enterprise", "Kopiere Firma", "Copier l'entreprise"),
                    _context.Tr("Copy room", "Kopiere Raum", "Copier l'espace"),
                    _context.Tr("Copy deadline", "Kopiere Frist bis", "Copier délai jusqu'à"),
                    _context.Tr("Copy short description", "Kopiere Kurzbeschreibung", "Copier description rapide"),
                    _context.Tr("Copy description", "Kopiere Beschreibung", "Copier description"),
                    _context.Tr("Copy internal notice", "Kopiere interne Beschreibung", "Copier description interne"),
                    _context.Tr("Copy pictures", "Kopiere Bilder", "Copier images"),
                    _context.Tr("Start entry with camera", "Eintrag mit Foto beginnen", "Commencez l'entrée avec une photo"),
                    _context.Tr("Confirmation query", "Bestätigungsabfrage", "Demande de confirmation"),
                };
            }
        }

        

        /// <summary>
        /// Copies the flags back by index, e.g. index 6 goes to Duplicate_Fotos and index 8 to
        /// Duplicate_Confirmation, then awaits the state save; the dialog closes without waiting
        /// for the save.
        /// </summary>
        private async void HandlerDialogMultiChoiceClickOK(object sender, DialogClickEventArgs e)
        {
            this._context.State.Duplicate_Company = selectedItemPos[0];
            this._context.State.Duplicate_Room = selectedItemPos[1];
            this._context.State.Duplicate_Deadline = selectedItemPos[2];
            this._context.State.Duplicate_ShortDescription = selectedItemPos[3];
            this._context.State.Duplicate_Description = selectedItemPos[4];
            this._context.State.Duplicate_InternalDescription = selectedItemPos[5];
            this._context.State.Duplicate_Fotos = selectedItemPos[6];
            this._context.State.Duplicate_StartWithFoto = selectedItemPos[7];
            this._context.State.Duplicate_Confirmation = selectedItemPos[8];

            await this._context.State.Save();
        }



        /// <summary>
        /// Current check state of the duplicate dialog, indexed like DuplicateOptionsList.
        /// </summary>
        private List<bool> selectedItemPos = new List<bool>();

        /// <summary>
        /// Android passes the row index in e.Which and the new state in e.IsChecked, so the list
        /// must already hold an entry for every row.
        /// </summary>
        private void HandlerDialogMultiChoiceClick(object sender, DialogMultiChoiceClickEventArgs e)
        {
            this.selectedItemPos[e.Which] = e.IsChecked;
        }

        

        /// <summary>
        /// Cancel leaves the saved state as it was; the changed flags in selectedItemPos are
        /// replaced at the next opening.
        /// </summary>
        private void HandlerDialogMultiChoiceClickCancel(object sender, DialogClickEventArgs e)
        {

        }


        /// <summary>
        /// Generic multi-choice dialog. items and checkedItems are matched by index, so they need
        /// the same length. The builder is returned after the dialog is shown, so calling Show on
        /// it again opens a second dialog.
        /// </summary>
        public AlertDialog.Builder ShowFilterDialog(string[] items, bool[] checkedItems, string title, string OKButtonContent, string CancelButtonContent, EventHandler<DialogMultiChoiceClickEventArgs> handler, EventHandler<DialogClickEventArgs> clickOK, EventHandler<DialogClickEventArgs> clickCancel)
        {
            IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            AlertDialog.Builder builder = new AlertDialog.Builder(mvxTopActivity.Activity);

            builder.SetTitle(title)
                .SetMultiChoiceItems(items, checkedItems, handler)
                .SetCancelable(true)
                .SetPositiveButton(OKButtonContent, clickOK)
                .SetNegativeButton(CancelButtonContent, clickCancel);

            builder.Create().Show();
            return builder;
        }

        /// <summary>
        /// Single-choice list without buttons: clickOK fires on each row tap with the row index in
        /// e.Which, and a tap does not close the dialog by itself. checkedItemIndex preselects a
        /// row, and -1 preselects none.
        /// </summary>
        public AlertDialog.Builder ShowSortDialog(string[] items, int checkedItemIndex, string title, string OKButtonContent, EventHandler<DialogClickEventArgs> clickOK)
        {
            IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            AlertDialog.Builder builder = new AlertDialog.Builder(mvxTopActivity.Activity);
                
            builder.SetTitle(title)
                .SetSingleChoiceItems(items, checkedItemIndex, clickOK);

            builder.Create().Show();
            return builder;
        }

        /// <summary>
        /// Tapping a row calls clickOK with its index in e.Which and closes the dialog; the
        /// negative button disposes the builder.
        /// </summary>
        public AlertDialog.Builder ShowListViewDialog(string[] items, string title, EventHandler<DialogClickEventArgs> clickOK)
        {
            IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            AlertDialog.Builder builder = new AlertDialog.Builder(mvxTopActivity.Activity);

            builder.SetTitle(title)
               .SetItems(items, clickOK)
                .SetCancelable(true)
                .SetNegativeButton("Abbrechen", (s, args) => {
                    builder.Dispose();
                });

            builder.Create().Show();
            return builder;
        }

        /// <summary>
        /// Each Pair becomes a row whose Title is drawn in monospace white text on the background
        /// colour parsed from Key. For example, the Key "#FF0000" gives a red row. A Key that
        /// Color.ParseColor cannot read throws before the dialog appears.
        /// </summary>
        public AlertDialog.Builder ShowListViewColorDialog(List<Pair<string>> items, string title, EventHandler<DialogClickEventArgs> clickOK)
        {
            IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            AlertDialog.Builder builder = new AlertDialog.Builder(mvxTopActivity.Activity);
            
            List<Java.Lang.ICharSequence> newItems = new List<Java.Lang.ICharSequence>();
            foreach (var p in items)
            {
                var ss = new SpannableString(p.Title);
                // All three spans cover the whole title, from 0 to its length; ExclusiveExclusive
                // keeps them from growing over text inserted at either end.
                ss.SetSpan(new Android.Text.Style.TypefaceSpan("monospace"), 0, p.Title.Length, SpanTypes.ExclusiveExclusive);
                ss.SetSpan(new Android.Text.Style.ForegroundColorSpan(Android.Graphics.Color.ParseColor("#FFFFFF")), 0, p.Title.Length, SpanTypes.ExclusiveExclusive);
                ss.SetSpan(new Android.Text.Style.BackgroundColorSpan(Android.Graphics.Color.ParseColor(p.Key)), 0, p.Title.Length, SpanTypes.ExclusiveExclusive);
                newItems.Add(ss);

            }
            builder.SetTitle(title)
                .SetItems(newItems.ToArray(), clickOK);

                

            builder.Create().Show();
            return builder;
        }



        /// <summary>
        /// Each of the three authentication calls creates a new WebAuthentication with the
        /// "general" logger and awaits it; no instance is kept between calls.
        /// </summary>
        public async Task<LoginResult> WebAuthenticateAsync(AuthenticationOption option)
        {
            var webAuth = new Torbeno.Mobile.NorroTor.WebAuthentication(LogManager.GetLogger("general"));
            return await webAuth.WebAuthenticateAsync(option);
        }

        public async Task<LogoutResult> WebLogoutAsync(AuthenticationOption option, string idTokenHint)
        {
            var webAuth = new Torbeno.Mobile.NorroTor.WebAuthentication(LogManager.GetLogger("general"));
            return await webAuth.LogoutAsync(option, idTokenHint);
        }

        public async Task<IdentityModel.OidcClient.Results.RefreshTokenResult> RefreshTokenAsync(AuthenticationOption option, string currentRefreshToken)
        {
            var webAuth = new Torbeno.Mobile.NorroTor.WebAuthentication(LogManager.GetLogger("general"));
            // Unlike the public signature, WebAuthentication.RefreshTokenAsync takes the refresh
            // token first and the option second.
            return await webAuth.RefreshTokenAsync(currentRefreshToken, option);
            
        }





        #region HTML Infos

        /// <summary>
        /// Shows HTML in a WebView inside a dialog with a single close button. The WebView context
        /// comes from the currently focused view of the top activity, or the activity itself when
        /// no view has focus.
        /// </summary>
        public AlertDialog.Builder ShowHTMLDialog(string html, string windowTitle)
        {
            IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            var context = mvxTopActivity.Activity.CurrentFocus?.Context ?? mvxTopActivity.Activity;

            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(mvxTopActivity.Activity);

            WebView wb = new WebView(context);
            wb.Settings.JavaScriptEnabled = true;
            // Both file-URL settings are set only from Jelly Bean on, the first release that has
            // them.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Jellybean)
            {
                wb.Settings.AllowFileAccessFromFileURLs = true;
                wb.Settings.AllowUniversalAccessFromFileURLs = true;
            }
            wb.Settings.SetLayoutAlgorithm(WebSettings.LayoutAlgorithm.Normal);
            // Zoom works by gesture with the on-screen zoom buttons hidden, and the page starts at
            // the far zoom density.
            wb.Settings.BuiltInZoomControls = true;
            wb.Settings.SetSupportZoom(true);
            wb.Settings.DefaultZoom = WebSettings.ZoomDensity.Far;
            wb.Settings.DisplayZoomControls = false;

            // Loads the HTML string itself with no base URL, declared as UTF-8.
            wb.LoadDataWithBaseURL(null, html, "text/html; charset=UTF-8", "UTF-8", null);

            // The close button dismisses the dialog through HandlerDSGVODialogClickItem.
            alert.SetTitle(windowTitle)
                .SetView(wb)
                .SetCancelable(true)
                .SetPositiveButton("Schliessen", HandlerDSGVODialogClickItem)
                .Show();

            return alert;
        }

        /// <summary>
        /// With asInfo true it shows the HTML read-only with a single close button and ignores
        /// clickOK and clickCancel. Otherwise the HTML appears in the checkbox layout, and the
        /// confirm button stays disabled until the box is checked.
        /// </summary>
        public AlertDialog.Builder ShowDSGVODialog(string html, EventHandler<Android.Content.DialogClickEventArgs> clickOK, EventHandler<Android.Content.DialogClickEventArgs> clickCancel, bool asInfo)
        {
            IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            var context = mvxTopActivity.Activity.Window.DecorView.Context;

            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(mvxTopActivity.Activity);

            if (asInfo)
            {
                WebView wb2 = new WebView(context);
                wb2.Settings.JavaScriptEnabled = true;
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Jellybean)
                {
                    wb2.Settings.AllowFileAccessFromFileURLs = true;
                    wb2.Settings.AllowUniversalAccessFromFileURLs = true;
                }
                wb2.Settings.BuiltInZoomControls = true;
                wb2.Settings.DisplayZoomControls = false;
                wb2.Settings.SetSupportZoom(true);
                wb2.Settings.LoadWithOverviewMode = true;
                wb2.Settings.UseWideViewPort = true;
                // CacheElseNetwork lets the WebView use cached resources even when they are stale.
                wb2.Settings.CacheMode = CacheModes.CacheElseNetwork;
                wb2.LoadDataWithBaseURL(null, html, "text/html; charset=UTF-8", "UTF-8", null);
                alert.SetTitle("Datenschutzvereinbarung")
                    .SetView(wb2)
                    .SetCancelable(true)
                    .SetPositiveButton("Schliessen", HandlerDSGVODialogClickItem)
                    .Show();

                return alert;
            }

            // The checkbox layout must contain a check box and a web view with these ids, because
            // both are used without a null check.
            View checkBoxView = View.Inflate(context, Resource.Layout.checkbox, null);
            CheckBox checkBox = (CheckBox)checkBoxView.FindViewById(Resource.Id.checkbox);
            WebView wb = (WebView)checkBoxView.FindViewById(Resource.Id.webView1);
            wb.Settings.JavaScriptEnabled = true;
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Jellybean)
            {
                wb.Settings.AllowFileAccessFromFileURLs = true;
                wb.Settings.AllowUniversalAccessFromFileURLs = true;
            }
            wb.Settings.BuiltInZoomControls = true;
            wb.Settings.DisplayZoomControls = false;
            wb.Settings.SetSupportZoom(true);
            wb.Settings.LoadWithOverviewMode = true;
            wb.Settings.UseWideViewPort = true;
            wb.Settings.CacheMode = CacheModes.CacheElseNetwork;
            wb.LoadDataWithBaseURL(null, html, "text/html; charset=UTF-8", "UTF-8", null);

            // Not cancelable, so the dialog closes only through confirm or cancel, which run the
            // caller's handlers.
            alert.SetView(checkBoxView)
                .SetTitle("Datenschutzvereinbarung")
                .SetCancelable(false)
                .SetPositiveButton("Bestätigen", clickOK)
                .SetNegativeButton("Abbrechen", clickCancel)
                .Create();

            // The dialog's buttons exist only once it is shown, so disabling the confirm button
            // and hooking the check box must come after this line.
            var dialog = alert.Show();            

            checkBox.CheckedChange += (_, e) => Cb_CheckedChange(dialog, e);
            // Confirm starts disabled; Cb_CheckedChange then follows the check box, turning it on
            // when checked and off when unchecked.
            dialog.GetButton((int)DialogButtonType.Positive).Enabled = false;

            return alert;
        }

        private void Cb_CheckedChange(AlertDialog sender, CompoundButton.CheckedChangeEventArgs e)
        {
            sender.GetButton((int)DialogButtonType.Positive).Enabled = e.IsChecked;
        }

        /// <summary>
        /// The sender of a button click is the dialog itself, so the cast gives the dialog to
        /// dismiss.
        /// </summary>
        private void HandlerDSGVODialogClickItem(object sender, DialogClickEventArgs e)
        {
            Android.App.Dialog dialogSender = (Android.App.Dialog)sender;
            dialogSender.Dismiss();
        }

        /// <summary>
        /// Downloads the privacy HTML for the UI language, writes a copy into the documents folder
        /// and returns it. If the download fails or is too short, it returns the bundled asset
        /// instead, and an empty string when that cannot be read either.
        /// </summary>
        public async Task<string> GetDSGVOHTML(Torbeno.Mobile.AppContext Context)
        {
            // Only de, en and fr have documents; any other language, e.g. "it", falls back to de,
            // as does a missing culture.
            string culture = System.Globalization.CultureInfo.CurrentUICulture?.TwoLetterISOLanguageName ?? "de";
            if (culture != "de" && culture != "en" && culture != "fr")
            {
                culture = "de";
            }

            // The query carries the full culture name and the UTC time to the minute, so the URL
            // differs from one minute to the next.
            string datenSchutzUri = "https://static.privacy-docs.example/documents/privacy/privacy-policy-generic-v1-" + culture + ".html?culture=" + CultureInfo.CurrentUICulture?.Name + "&_ts=" + DateTime.UtcNow.ToString("yyyy-MM-ddTHHmmZ");
            byte[] newHtml = null;
            // A failed download is only logged; newHtml then stays null and the asset fallback
            // below is used.
            try
            {
                newHtml = await Context.DataSource.GetRemoteFileAsync3(new Uri(datenSchutzUri));
            }
            catch (Exception e)
            {
                LogManager.GetLogger("general").Error(e, "[PRIV] Getting remote document failed.");
            }

            string privacyFolder = System.IO.Path.Combine(new DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments)).FullName, "privacy");
            string dsgvoFilePath = System.IO.Path.Combine(privacyFolder, "Datenschutz.htm");
            DirectoryInfo pd = new DirectoryInfo(privacyFolder);
            // A failure to create the folder is only logged, and the method goes on.
            if (!pd.Exists)
            {
                try
                {
                    pd.Create();
                }
                catch (Exception e)
                {
                    LogManager.GetLogger("general").Error(e, "[PRIV] Creating of privacy folder is failed.");
                }
            }
            string html = "";
            var fs = Context.FileSystemFactory.Invoke();
			// A response of 5000 bytes or fewer counts as failed. For example, a 300-byte reply is
			// ignored and the asset is read instead, while a 6000-byte reply is decoded as UTF-8
			// and written to the cache.
			if (newHtml != null && newHtml.Length > 5000)
            {
                html = System.Text.Encoding.UTF8.GetString(newHtml);
                try
                {
					// A null stream skips the write without an error, and a failed write is only
					// logged; the downloaded HTML is returned either way.
					using (Stream stream = await fs.GetFileStreamAsync(dsgvoFilePath, true))
					{
						if (stream != null)
						{
							using (StreamWriter sw = new StreamWriter(stream))
							{
								sw.Write(html);
							}
						}
					}
                }
                catch (Exception e)
                {
                    LogManager.GetLogger("general").Error(e, "[PRIV] Writing remote document to cache failed. URI: " + dsgvoFilePath);
                }
            }
            // The HTML is still empty when the download failed or was too short; the bundled text is
            // read instead, which needs a top activity.
            if (String.IsNullOrWhiteSpace(html))
            {
                try
                {
                    IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
                    // Without a top activity no asset is read, and the empty string is returned.
                    if (mvxTopActivity.Activity != null)
                    {
						using (Stream stream = mvxTopActivity.Activity.Assets.Open("Content/Datenschutz.htm"))
						{
							using (StreamReader sr = new StreamReader(stream))
							{
								html = sr.ReadToEnd();
							}
						}
					}
                }
                catch (Exception e)
                {
                    LogManager.GetLogger("general").Error(e, "[PRIV] Reading local document from assets failed. URI: Content/Datenschutz.htm");
                }
                
            }

            return html;
        }

        /// <summary>
        /// Shows a code-entry dialog and completes only when the code is verified or the user
        /// cancels. A rejected code or an error keeps the dialog open and shows a message in the
        /// third text instead.
        /// </summary>
        public async Task<Show2FADialogResult> Show2FADialog(string mode, string html, ZaltenexDataSource s, TwoFactorParameterInfo tfpi)
        {
            var tcs = new TaskCompletionSource<Show2FADialogResult>();

            IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
            var context = mvxTopActivity.Activity.Window.DecorView.Context;
            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(mvxTopActivity.Activity, Resource.Style.CodeDialog);
            View twoFA = View.Inflate(context, Resource.Layout.Code_Dialog, null);

            EditText inputCode = (EditText)twoFA.FindViewById(Resource.Id.input_code);
            TextView tv1 = (TextView)twoFA.FindViewById(Resource.Id.text_1);
            TextView tv2 = (TextView)twoFA.FindViewById(Resource.Id.text_2);
            TextView tv3 = (TextView)twoFA.FindViewById(Resource.Id.text_3);

            // tfpi supplies the e-mail address for the first text and an optional message for the
            // third, which is left empty when there is none.
            tv1.Text = "Ein Code wurde an " + tfpi.Email + " gesendet.";
            tv2.Text = "Bitte geben Sie den 6-Stelligen Zugangscode hier ein";
            tv3.Text = !string.IsNullOrEmpty(tfpi.Message) ? tfpi.Message : "";

            alert.SetView(twoFA);
            // The buttons are added with null handlers only so that they exist. Their Click
            // handlers are attached after Show instead, which keeps the dialog from closing on its
            // own when OK is pressed.
            alert.SetTitle("2FA-Authentifizierung")
                .SetCancelable(false)
                .SetPositiveButton("OK", (EventHandler<DialogClickEventArgs>)null)
                .SetNegativeButton("Abbrechen", (EventHandler<DialogClickEventArgs>)null)
                .Create();

            var dialog = alert.Show();
            // GetButton returns the buttons only after the dialog has been shown, so these lines
            // must follow Show.
            Button buttonPositive = dialog.GetButton((Int32)DialogButtonType.Positive);
            Button buttonNegative = dialog.GetButton((Int32)DialogButtonType.Negative);

            buttonPositive.Click += async (sender, args) =>
            {
                string code = inputCode.Text;
                // The entered code is written into tfpi before verification, and copied onto the
                // returned result as well.
                tfpi.Code = code;
                try
                {
                    // A null result means the code was rejected. In that case, and when an
                    // exception is caught, the task stays pending so the user can enter a new
                    // code.
                    TwoFactorParameterInfo result = await s.verifyTwoFactorCode(tfpi);


                    if (result != null)
                    {
                        result.Code = code;
                        tcs.SetResult(new Show2FADialogResult(true, "", result));
                        dialog.Dismiss();
                    }
                    else
                    {
                        tv3.Text = "Fehler bei der Überprüfung von Code für Zwei-Faktor-Authentifizierung.";
                    }
                }
                catch (Exception e)
                {
                    LogManager.GetLogger("2FA_Error").Error(e, "[Show2FADialog] Error: " + e.Message + " " + e.StackTrace);
                    tv3.Text = e.Message;
                }
            };
            buttonNegative.Click += (sender, args) =>
            {
                // Cancel completes with false, an abort message and no parameter info.
                tcs.SetResult(new Show2FADialogResult(false, "Abbruch der Zwei-Faktor-Authentifizierung", null));
                dialog.Dismiss();
            };

            // Awaits the button-driven task, so this method returns only after a successful OK or
            // a cancel.
            return await tcs.Task;
        }


        /// <summary>
        /// Reads the bundled help page from the assets and returns an empty string when there is no
        /// top activity or reading fails. It contains no await, so the returned task is already
        /// complete.
        /// </summary>
        public async Task<string> GetMarkHelpHtml(Torbeno.Mobile.AppContext Context)
        {
            string html = "";
            try
            {
                IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
                if (mvxTopActivity.Activity != null)
                {
					using (Stream stream = mvxTopActivity.Activity.Assets.Open("Content/MangelMarkHilfe.html"))
					{
						using (StreamReader sr = new StreamReader(stream))
						{
							html = sr.ReadToEnd();
						}
					}
				}
            }
            catch (Exception e)
            {
                LogManager.GetLogger("general").Error(e, "[PRIV] Reading local document from assets failed. URI: Content/MangelMarkHilfe.html");
            }
            return html;
        }

        /// <summary>
        /// Same pattern as GetMarkHelpHtml, for the Content/IfcHelp.html asset.
        /// </summary>
        public async Task<string> GetIfcHelpHtml(Torbeno.Mobile.AppContext Context)
        {
            string html = "";
            try
            {
                IMvxAndroidCurrentTopActivity mvxTopActivity = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
                if (mvxTopActivity.Activity != null)
                {
					using (Stream stream = mvxTopActivity.Activity.Assets.Open("Content/IfcHelp.html"))
					{
						using (StreamReader sr = new StreamReader(stream))
						{
							html =sr.ReadToEnd();
						}
					}
				}
            }
            catch (Exception e)
            {
                LogManager.GetLogger("general").Error(e, "[PRIV] Reading local document from assets failed. URI: Content/IfckHelp.html");
            }
            return html;
        }

        /// <summary>
        /// Returns false only for a device whose locale country is US, whose time zone ID does not
        /// start with "Europe/" and whose clock is before the fixed activation date. In every other
        /// case it returns true until DSGVO_Accepted is set in the state.
        /// </summary>
        public bool IsDSGVOShouldBeShown(Torbeno.Mobile.AppContext Context)
        {
            Java.Util.Locale currentLocale;
            currentLocale = Java.Util.Locale.Default;
            // A null locale, country or time zone ID counts as not US and not Europe, so such a
            // device always goes on to the acceptance check.
            bool countryIsUS = currentLocale?.Country?.Equals("US", StringComparison.OrdinalIgnoreCase) ?? false;
            bool timeZoneIsEurope = Java.Util.TimeZone.Default?.ID?.StartsWith("Europe/", StringComparison.OrdinalIgnoreCase) ?? false;
            // The date is marked as local time, so the comparison with DateTime.Now uses the
            // device's own clock and zone.
            DateTime dsgvoActivationDate = DateTime.SpecifyKind(new DateTime(2018, 5, 25), DateTimeKind.Local);

            if (DateTime.Now < dsgvoActivationDate && countryIsUS && !timeZoneIsEurope)
            {
                return false;
            }

            return !Context.State.DSGVO_Accepted;
        }

        #endregion


        /// <summary>
        /// Reports whether a location provider is on, whether location permission is held, and a
        /// message for the user. The message is empty when both checks pass, or when permission is
        /// missing but CaptureGpsData is off.
        /// </summary>
        public GPSServiceCheckResult isGPSServiceAvailable(Torbeno.Mobile.AppContext appContext)
        {
            string message = "";
            bool isGpsAvailable = false; // by default set to false
            bool isGpsPermitted = true; // by default set to true


            try
            {
                var Context = Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
                // Without a top activity both flags keep their defaults, so the result reports
                // location as unavailable with the switched-off message.
                if (Context.Activity != null)
                {
                    Android.Locations.LocationManager locMgr = (Android.Locations.LocationManager)Context.Activity.GetSystemService(Android.Content.Context.LocationService);

                    // Counts as available when either the GPS or the network provider is enabled:
                    // GPS off and network on gives true, and both off gives false.
                    isGpsAvailable = locMgr.IsProviderEnabled(Android.Locations.LocationManager.GpsProvider);
                    bool isNetworkAvailable = locMgr.IsProviderEnabled(Android.Locations.LocationManager.NetworkProvider);

                    if (isNetworkAvailable)
                    {
                        isGpsAvailable = true;
                    }
                    LogManager.GetLogger("general").Log(LogLevel.Info, "[GPS] GpsProvider, NetworkProvider available: " + isGpsAvailable.ToString() + ", " + isNetworkAvailable.ToString());
                }                
            }
            catch (Exception e)
            {
                message = "Fehler bei der Suche nach dem Ortungsdienst. Geo-Koordinaten können nicht gesetzt werden.";
                LogManager.GetLogger("general").Error(e, "[GPS] Get gps provider failed. Error: " + e.Message);
            }

            // Permission is checked only when a provider is on; otherwise isGpsPermitted stays
            // true and only the switched-off message is set.
            if (isGpsAvailable)
            {
                try
                {
                    // Runtime permissions exist only from Marshmallow on; on older systems
                    // isGpsPermitted stays true.
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
                    {
                        Activity mainContext = Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity;
                        // Coarse and fine location must both be granted; missing either one counts
                        // as not permitted.
                        if (ContextCompat.CheckSelfPermission(mainContext, Android.Manifest.Permission.AccessCoarseLocation) != Permission.Granted
                            || ContextCompat.CheckSelfPermission(mainContext, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
                        {
                            isGpsPermitted = false;
                            if(appContext.State.CaptureGpsData)
                                message = "Achtung: Ohne erteilte Standort-Berechtigung kann die App die Position nicht ermitteln. Bitte wechseln Sie zu den Einstellungen auf Ihrem Gerät, wählen Sie die App torbenoPROJECT aus und erteilen Sie diese Berechtigung.";
                        }
                    }
                }
                catch (Exception e)
                {
                    // An error here replaces the message but leaves isGpsPermitted as it was
                    // before the failing call.
                    message = "Fehler bei der Prüfung von Berechtigungen für den Ortungsdienst. Geo-Koordinaten können nicht gesetzt werden.";
                    LogManager.GetLogger("general").Error(e, "[GPS] " + message + " Error: " + e.Message);
                }
            }
            else
            {                
                message = "Achtung: Der Ortungsdienst ist auf diesem Gerät ausgeschaltet oder nicht vorhanden.";
            }
            
            return new GPSServiceCheckResult(isGpsAvailable, isGpsPermitted, message);
            
        }


        /// <summary>
        /// Request code handed to RequestPermissions, so the activity's result callback can match
        /// its answer to this request.
        /// </summary>
        private static readonly int REQUEST_ALL_PERMISSIONS = 123;


        /// <summary>
        /// Asks for coarse and fine location together when either is missing. It returns at once
        /// and neither waits for nor reports the user's answer.
        /// </summary>
        public void RequestGPSPermissionsIfMissing()
        {
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
            {
                Activity mainContext = Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity;
                if (ContextCompat.CheckSelfPermission(mainContext, Android.Manifest.Permission.AccessCoarseLocation) != Permission.Granted
                    || ContextCompat.CheckSelfPermission(mainContext, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
                {
                    ActivityCompat.RequestPermissions(mainContext, new String[] { Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessFineLocation }, REQUEST_ALL_PERMISSIONS);
                }
            }
        }



        /// <summary>
        /// Waits for the user's answer. It returns true when permission is already held or the
        /// system is older than Marshmallow, and otherwise true or false from the responses. It
        /// returns null when the number of responses differs from the two requested, e.g. for an
        /// empty array.
        /// </summary>
        public async Task<bool?> RequestGPSPermissionsIfMissingAsync()
        {
            // The whole check runs on a thread-pool thread through Task.Run.
            return await Task.Run<bool?>(async () =>
            {
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
                {
                    Activity mainContext = Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity;
                    // Walks up Parent from the top activity until it reaches a MainPageView or an
                    // activity without a parent. That activity must implement
                    // IActivityWithPermissionsCallback, or the cast below throws.
                    while (!(mainContext is MainPageView) && mainContext.Parent != null)
                    {
                        mainContext = mainContext.Parent;
                    }
                    if (ContextCompat.CheckSelfPermission(mainContext, Android.Manifest.Permission.AccessCoarseLocation) != Permission.Granted
                        || ContextCompat.CheckSelfPermission(mainContext, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
                    {
                        var permissionList = new String[] { Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessFineLocation };
                        var (requests, responses) = await ((IActivityWithPermissionsCallback)mainContext).StartRequestPermissions(permissionList);
                        // For example, {Granted, Denied} gives false, {Granted, Granted} gives
                        // true, and a null array gives null.
                        bool? responseGranted = (responses?.Length == permissionList.Length) ? responses.All(r => r == Permission.Granted) : (bool?)null;

                        return responseGranted;
                    }
                    else
                    {
                        return true;
                    }
                }
                return true;
            });
        }

    }
}
