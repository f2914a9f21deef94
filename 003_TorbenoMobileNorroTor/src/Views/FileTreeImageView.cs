/*
 * Shows a file from the tree in one of two ways, chosen by the view model. ShowFile copies the
 * file into the app's external "zaltenex" folder and hands it to another app through an
 * ACTION_VIEW intent. showImage copies viewer web assets into that same folder, serves them from a
 * local EmbedIO server and loads the viewer page into a WebView. When the page finishes loading,
 * HandleLoadPageFinished tells it to fetch the model from api/ifc, which IfcController answers
 * with the bytes at the static ImageFilePath, so that path must be set before the page loads. Both
 * paths delete the top-level files of the shared folder before writing to it, and the image view's
 * events flow back into view-model properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid;
using Cirrious.CrossCore.Droid.Platform;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.Droid.Fragging.Fragments;
using EmbedIO;
using EmbedIO.Files;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using NLog;
using PageFiles.Tree;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.NorroTor.ViewModels;
using static Android.Provider.MediaStore.Downloads;
using static AndroidX.Core.Content.FileProvider;

namespace Torbeno.Mobile.NorroTor.Views
{
    public class FileTreeImageView : MvxFragment
    {
        /// <summary>
        /// Root of the inflated layout; the event handlers look up the image view and the WebView
        /// through it.
        /// </summary>
        View detail;
        public WebView wv;
        /// <summary>
        /// Replaced by each showImage call.
        /// </summary>
        EmbedIO.WebServer server;
        /// <summary>
        /// Passed to every IfcController the server builds; while it is null, the controller's
        /// error path logs nothing.
        /// </summary>
        readonly Action<Exception, string> _log;



        /// <summary>
        /// Inflates the bound layout and wires view-model and image-view events to this fragment.
        /// It then acts on any launch file or model path the view model already holds, so values
        /// set before the view existed are still shown.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {



            base.OnCreateView(inflater, container, savedInstanceState);
            // Inflated without a parent view; the binding context connects the layout's bindings
            // to the view model.
            detail = this.BindingInflate(Resource.Layout.FileTreeImageView, null);
            if ((FileTreeImageViewModel)ViewModel != null)
            {

                ((FileTreeImageViewModel)ViewModel).NotifyLanunchFile += ShowFile;
                ((FileTreeImageViewModel)ViewModel).NotifyIfcFile += showImage;
            }
            // The test label and save button are hidden in this view.
            detail.FindViewById<TextView>(Resource.Id.txtTest).Visibility = ViewStates.Gone;
            detail.FindViewById<Button>(Resource.Id.btnImageSave).Visibility = ViewStates.Gone;
            // Each image-view event is forwarded by the handlers below to a view-model property or
            // method; the view model pushes marks and a kept ellipse point back the other way.
            SubsamplingScaleImageView slv = detail.FindViewById<SubsamplingScaleImageView>(Resource.Id.hatchingScaleView);
            slv.LongClick += HandleLongClick;
            slv.NotifyFileSaved += HandleNotifyFileSaved;
            slv.NotifyEllipseSetted += HandleNotifyEllipseSetted;
            slv.NotifyImageBuild += Slv_NotifyImageBuild;
            slv.NotifyMarkClicked += Slv_NotifyMarkClicked;
            slv.NotifyMarkForDuplicateSetted += Slv_NotifyMarkForDuplicateSetted;
            ((FileTreeImageViewModel)ViewModel).NotifyPreserverEllipse += HandleNotifyPreserverEllipse;
            ((FileTreeImageViewModel)ViewModel).NotifyShowMarks += HandleNotifyShowMarks;

            if ((FileTreeImageViewModel)ViewModel != null)
            {
                // A launch file with a blank AbsolutePath is skipped, since ShowFile reads from
                // that path.
                FileNode fn = ((FileTreeImageViewModel)ViewModel).LaunchFile;
                if (fn != null)
                {
                    if (!string.IsNullOrWhiteSpace(fn.AbsolutePath))
                    {
                        ShowFile(fn);
                    }
                }
                string uri = ((FileTreeImageViewModel)ViewModel).IfcFileUri;
                if (!string.IsNullOrWhiteSpace(uri))
                {

                    // Any exception from showImage ends here, so the fragment still returns its
                    // view.
                    try
                    {

                        // IfcController reads this path when the page requests api/ifc.
                        ImageFilePath = uri;
                        showImage(uri);

                    }
                    catch (System.Exception ex)
                    {
                        string str = ex.Message;
                    }

                }
            }
            return detail;
        }
        /// <summary>
        /// Static so the IfcController instances the server creates, which hold no reference to
        /// this fragment, can read the current model path; the last showImage call wins across all
        /// fragment instances.
        /// </summary>
        public static string ImageFilePath { get; set; }
       

        /// <summary>
        /// Stores a mark chosen for duplication on the view model.
        /// </summary>
        private void Slv_NotifyMarkForDuplicateSetted(RenderingInfo ri)
        {
            ((FileTreeImageViewModel)ViewModel).NewMarkForDuplicate = ri;
        }

        private void Slv_NotifyMarkClicked(RenderingInfoExt ri)
        {
            ((FileTreeImageViewModel)ViewModel).ClickedMark = ri;
        }

        /// <summary>
        /// Reports the built image's size to the view model.
        /// </summary>
        private void Slv_NotifyImageBuild(Windows.Foundation.Size sz)
        {
            ((FileTreeImageViewModel)ViewModel).ActualImageSize = sz;
        }

        /// <summary>
        /// Replaces the image view's mark list with the one the view model supplies.
        /// </summary>
        private void HandleNotifyShowMarks(List<RenderingInfoExt> marks)
        {
            detail.FindViewById<SubsamplingScaleImageView>(Resource.Id.hatchingScaleView).Marks = marks;
        }

        private void HandleNotifyPreserverEllipse(Windows.Foundation.Point ep)
        {
            // Convert.ToInt32 rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4; the
            // rounded point becomes the image view's long-press position.
            if (ep != null)
                detail.FindViewById<SubsamplingScaleImageView>(Resource.Id.hatchingScaleView).longPressPosition = new System.Drawing.Point(Convert.ToInt32(ep.X), Convert.ToInt32(ep.Y));
        }

        /// <summary>
        /// Keeps the point the image view reports as the ellipse position.
        /// </summary>
        private void HandleNotifyEllipseSetted(Windows.Foundation.Point ep)
        {
            ((FileTreeImageViewModel)ViewModel).EllipsePoint = ep;
        }

        /// <summary>
        /// Saving the marked image is left to the view model.
        /// </summary>
        private void HandleNotifyFileSaved(RenderingInfo ri)
        {
            ((FileTreeImageViewModel)ViewModel).SaveRedPointImage(ri);
        }

        private void HandleLongClick(object sender, View.LongClickEventArgs e)
        {

        }
        /// <summary>
        /// Reacts only to LaunchFile changes and takes the file from the sender, which must be a
        /// FileTreeImageViewModel or the cast throws.
        /// </summary>
        void HandlePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FileTreeImageViewModel.LaunchFile))
            {
                FileNode fn = ((FileTreeImageViewModel)sender).LaunchFile;
                ShowFile(fn);
            }
        }
        /// <summary>
        /// Copies the listed viewer assets into the app's external files folder under
        /// "zaltenex" and returns that folder as the web root. Returns an empty string when the
        /// permission is missing, and a possibly half-filled folder when the copy fails.
        /// </summary>
        private string CopyIfcDataFromAssetsToTorbenoFolder(List<string> fileNamesInAssets)
        {
            string path = "";
            bool permissionsIsGranted = true;
            // Runtime permission checks exist only from API 23 (M); on older versions the
            // permission counts as granted.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M && (int)AndroidX.Core.Content.ContextCompat.CheckSelfPermission(Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity, AppPermissions.MediaAccessPermission) != (int)Android.Content.PM.Permission.Granted)
            {
                permissionsIsGranted = false;
                MessageBox.Show("ACHTUNG! Ohne erteilte Speicher-Berechtigung kann die App nicht zuverlässig funktionieren.Bitte gehen Sie zu den Einstellungen auf Ihrem Smartphone, wählen Sie torbenoPROJECT-App aus und erteilen Sie diese Berechtigung.");
            }
            if (permissionsIsGranted == true)
            {
                try
                {

                    // GetExternalFilesDir("") is the app's own external folder; the asset files go
                    // into its "zaltenex" child.
                    path = System.IO.Path.Combine(Android.App.Application.Context.GetExternalFilesDir("").AbsolutePath, "zaltenex");
                    // make dir and remove existed files
                    if (Directory.Exists(path) == true)
                    {
                        // Only files directly in the folder are deleted; subfolders such as
                        // Plugins/NavigationCube keep their files, and the existence check below
                        // then skips copying those again.
                        DirectoryInfo di = new DirectoryInfo(path);
                        FileInfo[] files = di.GetFiles();
                        foreach (var fi in files)
                        {
                            fi.Delete();
                        }
                    }
                    else
                    {
                        Directory.CreateDirectory(path);
                    }

                    var cact = Cirrious.CrossCore.Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
                    foreach (string fileName in fileNamesInAssets)
                    {
                        // Existing files are not overwritten; after the clear above, this only
                        // applies to files in subfolders.
                        if (!System.IO.File.Exists(System.IO.Path.Combine(path, fileName)))
                        {
                            // For "Plugins/NavigationCube/cube_vshader.c" the parts are Plugins,
                            // NavigationCube and the file name, so the loop creates the two
                            // folders in order before the file is written.
                            var parts = fileName.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length > 1)
                            {
                                string newPath = path;
                                for (int i = 0; i < (parts.Length - 1); i++) // last one is a filename
                                {
                                    string dir = parts[i];
                                    newPath = System.IO.Path.Combine(newPath, dir);
                                    if (!System.IO.Directory.Exists(newPath))
                                    {
                                        System.IO.Directory.CreateDirectory(newPath);
                                    }
                                }
                            }

                            // Each asset is read from the same relative path under the asset
                            // folder Content/xBim/Data.
                            using (System.IO.Stream br = cact.Activity.Assets.Open(@"Content/xBim/Data" + "/" + fileName))
                            {
                                // FileMode.Create truncates any file of the same name.
                                using (System.IO.FileStream bw = new System.IO.FileStream(System.IO.Path.Combine(path, fileName), System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                                {
                                    CopyFile(br, bw);
                                }
                            }
                        }
                    }

                }
                catch (System.Exception ex)
                {
                    // The error is logged to the "general" logger and shown to the user; the
                    // caller still gets the folder path.
                    LogManager.GetLogger("general").Error(ex, "[FileTreeImageView_CopyFromAssetsToTorbenoFolder] Error:" + ex.Message);
                    MessageBox.Show("Es ist ein Fehler aufgetreten: " + ex.Message);
                }
            }
            return path;
        }

        /// <summary>
        /// Copies the node's file into the shared "zaltenex" folder and opens it with an
        /// ACTION_VIEW intent using a MIME type guessed from the extension.
        /// </summary>
        private void ShowFile(FileNode Node)
        {
            bool permissionsIsGranted = true;
            // Same API 23 permission rule as the asset copy; without the permission nothing is
            // copied or opened.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M && (int)AndroidX.Core.Content.ContextCompat.CheckSelfPermission(Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity, AppPermissions.MediaAccessPermission) != (int)Android.Content.PM.Permission.Granted)
            {
                permissionsIsGranted = false;
                MessageBox.Show("ACHTUNG! Ohne erteilte Speicher-Berechtigung kann die App nicht zuverlässig funktionieren.Bitte gehen Sie zu den Einstellungen auf Ihrem Smartphone, wählen Sie torbenoPROJECT-App aus und erteilen Sie diese Berechtigung.");
            }
            if (permissionsIsGranted == true)
            {
                try
                {
                    Intent intent = new Intent();
                    intent.SetAction(Intent.ActionView);

                    // create the file
                    Java.IO.File f = new Java.IO.File(Node.AbsolutePath);

                    // get the type of file
                    MimeTypeMap mime = Android.Webkit.MimeTypeMap.Singleton;
                    // The extension is everything after the first dot: "report.pdf" gives "pdf". A
                    // name with no dot makes IndexOf return -1, so Substring(0) returns the whole
                    // name.
                    string fileType = f.Name.Substring(f.Name.IndexOf(".") + 1);
                    string type = mime.GetMimeTypeFromExtension(fileType);
                    if (type == null)
                        type = "*/*";

                    // create file in external storage
                    string fromPath = Node.AbsolutePath;
                    // The whole file is read into memory before the folder is cleared, so a source
                    // inside "zaltenex" is still read before it is deleted.
                    byte[] myFile = System.IO.File.ReadAllBytes(fromPath);

                    // This is the same folder that showImage fills with viewer assets, so opening
                    // a file removes the top-level asset files, and the next showImage copies them
                    // again.
                    string path = System.IO.Path.Combine(Android.App.Application.Context.GetExternalFilesDir("").AbsolutePath, "zaltenex");
                    // make dir and remove existed files
                    if (Directory.Exists(path) == true)
                    {
                        DirectoryInfo di = new DirectoryInfo(path);
                        FileInfo[] files = di.GetFiles();
                        foreach (var fi in files)
                        {
                            fi.Delete();
                        }
                    }
                    else
                    {
                        Directory.CreateDirectory(path);
                    }



                    string filepath;
                    // The copy is named after the node's Name, not the source file, and filepath
                    // is captured in the same expression for the Uri step.
                    using (System.IO.FileStream fs = new System.IO.FileStream(filepath = System.IO.Path.Combine(path, Node.Name), FileMode.Create, FileAccess.Write, FileShare.None))
                        fs.Write(myFile, 0, myFile.Length);

                    using (var file = new Java.IO.File(filepath))
                    {
                        var cact = Cirrious.CrossCore.Mvx.Resolve<IMvxAndroidCurrentTopActivity>();
                        // The Uri built for the copy becomes the intent's data, together with the
                        // guessed MIME type.
                        var fp = DialogService.GetUriFromFile2(intent, cact.Activity, file);
                        intent.SetDataAndType(fp, type);
                        try
                        {
                            // ActivityNotFoundException is thrown when no installed app handles
                            // the intent; it gets its own dialog, while other errors fall to the
                            // outer catch.
                            StartActivity(intent);
                        }
                        catch (ActivityNotFoundException)
                        {
                            // The dialog uses this fragment's view context, so the view must exist
                            // at this point.
                            AlertDialog.Builder alert2 = new AlertDialog.Builder(this.View.Context);
                            alert2.SetTitle("No Application Found");
                            alert2.SetCancelable(true);
                            alert2.SetMessage("Es wurde keine passende Anwendung zum Anzeigen von dieser Datei gefunden.");
                            alert2.SetNegativeButton("Abbrechen",CancelClicked );
                            alert2.Create().Show();
                        }

                    }
                }
                catch (System.Exception ex)
                {
                    LogManager.GetLogger("general").Error(ex, "[FileTreeImageView_ShowFile] Error:" + ex.Message);
                    MessageBox.Show("Es ist ein Fehler aufgetreten: " + ex.Message);
                }

            }
        }

        
        /// <summary>
        /// Adds a row to MediaStore Downloads for the file, always tagged application/pdf, then
        /// copies the file's bytes into the new row's output stream. The display name drops the
        /// extension, so "plan.pdf" becomes "plan". If the copy fails, the error is only written to
        /// the console and the row's Uri is still returned.
        /// </summary>
        public Android.Net.Uri InsertIntoMediaStore(string filePath, string fileName)
        {
            string displayName = System.IO.Path.ChangeExtension(fileName, null);
            int fileSize = (int)new FileInfo(filePath).Length;

            ContentValues values = new ContentValues();
            var resolver = Mvx.Resolve<IMvxAndroidGlobals>().ApplicationContext.ContentResolver;


            values.Put("title", displayName);
            values.Put("mime_type", "application/pdf");
            values.Put("_size", fileSize);
            values.Put("_display_name", displayName);
            // ExternalContentUri comes from the static import of MediaStore.Downloads.
            Android.Net.Uri file = resolver.Insert(ExternalContentUri, values);

            try
            {
                // Get an output stream to the file pointed to by the content Uri
                using (Stream fop = resolver.OpenOutputStream(file))
                using (var original = new System.IO.FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    CopyFile(original, fop);
                }
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
            return file;
        }
        /// <summary>
        /// Copies in 1024-byte chunks until Read returns 0, writing only the r bytes read each
        /// time; neither stream is closed here, which is left to the callers' using blocks.
        /// </summary>
        public void CopyFile(System.IO.Stream instream, System.IO.Stream outstream)
        {
            byte[] b = new byte[1024];
            int r;
            while ((r = instream.Read(b, 0, b.Length)) > 0)
            {
                outstream.Write(b, 0, r);
            }
        }

        
        public static Android.Net.Uri WrapFileWithUri(Android.Content.Context context, Java.IO.File file)
        {
            if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.N)
                return Android.Net.Uri.FromFile(file);
            return GetUriForFile(context, context.ApplicationContext.PackageName + ".provider", file);
        }
        /// <summary>
        /// Does nothing; the dialog closes on its own when the button is pressed.
        /// </summary>
        void CancelClicked(object sender, DialogClickEventArgs args)
        {
            
        }
        /// <summary>
        /// Sets the model path, prepares the viewer assets, starts the loopback server on them and
        /// loads the viewer page; the model itself is requested later from HandleLoadPageFinished.
        /// </summary>
        public  void showImage(string path)
        {
            ImageFilePath = path;
            // Paths are relative to the asset data folder; entries containing "/" make the copy
            // create the matching subfolders.
            List<string> fileNamesInAssets = new List<string>();
            fileNamesInAssets.Add("ifcviewer.html");

            
            fileNamesInAssets.Add("xbim-viewer.js");
            fileNamesInAssets.Add("xbim.bundle.js");
            fileNamesInAssets.Add("jquery.js");
            fileNamesInAssets.Add("Plugins/NavigationCube/cube_fshader.c");
            fileNamesInAssets.Add("Plugins/NavigationCube/cube_texture.png");
            fileNamesInAssets.Add("Plugins/NavigationCube/cube_texture_cs.svg");
            fileNamesInAssets.Add("Plugins/NavigationCube/cube_texture_en.svg");
            fileNamesInAssets.Add("Plugins/NavigationCube/cube_texture_en2.png");
            fileNamesInAssets.Add("Plugins/NavigationCube/cube_texture_en2.svg");
            fileNamesInAssets.Add("Plugins/NavigationCube/cube_texture_en3.png");
            fileNamesInAssets.Add("Plugins/NavigationCube/cube_texture_en3.svg");
            fileNamesInAssets.Add("Plugins/NavigationCube/cube_texture_xbim.png");
            fileNamesInAssets.Add("Plugins/NavigationCube/cube_texture_xbim.svg");
            fileNamesInAssets.Add("Plugins/NavigationCube/cube_vshader.c");
            fileNamesInAssets.Add("Plugins/NavigationCube/xbim-navigation-cube-shaders.d.ts");
            fileNamesInAssets.Add("Plugins/NavigationCube/xbim-navigation-cube-shaders.js");
            fileNamesInAssets.Add("Plugins/NavigationCube/xbim-navigation-cube-shaders.ts");
            fileNamesInAssets.Add("Plugins/NavigationCube/xbim-navigation-cube-textures.d.ts");
            fileNamesInAssets.Add("Plugins/NavigationCube/xbim-navigation-cube-textures.js");
            fileNamesInAssets.Add("Plugins/NavigationCube/xbim-navigation-cube-textures.ts");
            fileNamesInAssets.Add("Plugins/NavigationCube/xbim-navigation-cube.d.ts");
            fileNamesInAssets.Add("Plugins/NavigationCube/xbim-navigation-cube.js");
            fileNamesInAssets.Add("Plugins/NavigationCube/xbim-navigation-cube.ts");
            // Empty when the media permission is missing.
            string htmlRootPath = CopyIfcDataFromAssetsToTorbenoFolder(fileNamesInAssets);
            
            // LocalIP.Url fixes the port on first use, so every server created later uses the same
            // prefix.
            server = CreateWebServer(LocalIP.Url, htmlRootPath);

            // Once configured, you can then ask the server to listen on a background thread.
            server.RunAsync().ConfigureAwait(false);

            // The WebView is looked up again and made visible on each call.
            wv = detail.FindViewById<WebView>(Resource.Id.wvIfc);
            wv.SetBackgroundColor(Color.ParseColor("#C0C0C0"));
            wv.Visibility = ViewStates.Visible;
            WebSettings webSettings = wv.Settings;
            // The viewer page needs JavaScript and, below, DOM storage.
            webSettings.JavaScriptEnabled = true;
            wv.Settings.SetLayoutAlgorithm(WebSettings.LayoutAlgorithm.Normal);
            webSettings.SetLayoutAlgorithm(WebSettings.LayoutAlgorithm.Normal);
            // A wide viewport with overview mode fits the page to the screen width.
            webSettings.UseWideViewPort = true;
            webSettings.LoadWithOverviewMode = true;
            wv.HorizontalScrollBarEnabled = false;
            wv.VerticalScrollBarEnabled = false;
            // The client raises LoadPageFinished, which drives the model load in
            // HandleLoadPageFinished.
            AndroidWebViewClient aw = new AndroidWebViewClient(wv);
            aw.LoadPageFinished += HandleLoadPageFinished;
            wv.SetWebViewClient(aw);
            wv.Settings.JavaScriptEnabled = true;
            wv.Settings.DomStorageEnabled = true;
            if ((FileTreeImageViewModel)ViewModel != null)
            {
                // The fragment itself is exposed to page scripts as the JavaScript object
                // "Android".
                wv.AddJavascriptInterface(this, "Android");
                // The page is loaded from the local server rather than from a file, so its
                // requests to api/ifc reach IfcController.
                wv.LoadUrl(LocalIP.Url + "ifcviewer.html");
                
                wv.RequestLayout();
            }

        }

        

        /// <summary>
        /// Runs after each finished page load. It adds the iPad class to the slider container and
        /// sets the page's min and max range from the model's bounding box when the view model
        /// returns file info. It then calls the page's startXbim with a callback that loads the
        /// model from api/ifc. Any exception is swallowed, so a failed step leaves the viewer
        /// without a model.
        /// </summary>
        private async void HandleLoadPageFinished(object sender, System.EventArgs e)
        {
            try
            {
                wv.LoadUrl("javascript:$('.slidecontainer').addClass('iPad');");
                Torbeno.TorbenoIfc fileInfo = await ((FileTreeImageViewModel)ViewModel).GetFileIfcInfo();
                // MinZ and MaxZ are rounded up, then widened by 5 below and 15 above: MinZ -2.3
                // and MaxZ 10.1 give min = -7 and max = 26.
                if (fileInfo!=null)

                    wv.LoadUrl($"javascript:min = {Math.Ceiling(fileInfo.ModelBox.MinZ) - 5}; max = {Math.Ceiling(fileInfo.ModelBox.MaxZ) + 15};");
                // EvaluateJavascript runs the call in the page; the null callback discards its
                // result.
                wv.EvaluateJavascript("startXbim(false, function (viewer) {viewer.loadAsync('" + LocalIP.Url + "api/ifc');});",null);
            }
            catch(System.Exception)
            {

            }
        }

        /// <summary>
        /// Listens on the loopback URL, so only processes on the device can connect. The WebAPI
        /// module is registered before the static files module, so "/api" is not served as a
        /// folder.
        /// </summary>
        EmbedIO.WebServer CreateWebServer(string url, string HtmlRootPath)
        {
            // EmbedIO's own listener mode is used instead of the system HttpListener. CORS allows
            // the server's own origin with the trailing slash removed. The static folder is marked
            // mutable with content caching off, so recopied assets are read fresh.
            return new EmbedIO.WebServer(o => o
         .WithUrlPrefix(url)
         .WithMode(HttpListenerMode.EmbedIO) )
                    .WithLocalSessionManager()
                    // add WebApi controllers
                    .WithWebApi("/api", m => m
                        .RegisterController(() => new IfcController(_log)))
                    .WithCors(url.TrimEnd('/'), "*", "*")
                    // Add static files after other modules to avoid conflicts
                    .WithStaticFolder(
                        "/",
                        HtmlRootPath, true,m => m
                                .WithContentCaching(false));
        }
        /// <summary>
        /// Ifc API-controller
        /// </summary>
        internal class IfcController : WebApiController
        {
             

        /// <summary>
        /// Error sink handed in by the fragment; it may be null.
        /// </summary>
        readonly Action<Exception, string> _log;

            public IfcController(Action<Exception, string> log)
            {
                _log = log;
            }
            /// <summary>
            /// Url api/ifc 
            /// Listen HTTP request and reply ifc file as binary response
            /// </summary>
            /// <returns></returns>
            [Route(HttpVerbs.Any, "/ifc")]
            public async Task GetBinary()
            {
                try
                {
                    // Stream ifc file as response to url/api/ifc
                    byte[] bytes = System.IO.File.ReadAllBytes(FileTreeImageView.ImageFilePath);
                    // A zero-length file is treated as missing and ends in the 500 response below.
                    if (bytes.Length == 0)
                        throw new FileNotFoundException("Empty file: " + FileTreeImageView.ImageFilePath);
                    
                        // The whole file is written as a single response body.
                        using (var stream = HttpContext.OpenResponseStream())
                     {
                        await stream.WriteAsync(bytes, 0, bytes.Length);
                     }
                    
                }
                catch (System.Exception e)
                {
                    // Errors are reported through the log delegate when one is present, and the
                    // request is answered with status 500.
                    _log?.Invoke(e, e.Message);
                    HttpContext.Response.StatusCode = 500; // internal server error
                }

            }
        }
        /// <summary>
        /// Passes straight to the base fragment, as do the two overrides below.
        /// </summary>
        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
        }

        public override void OnLowMemory()
        {
            base.OnLowMemory();
        }

        private Android.OS.StrictMode.ThreadPolicy pol = new Android.OS.StrictMode.ThreadPolicy.Builder().PermitAll().Build();
       

        /// <summary>
        /// Builds the loopback base URL shared by the local server and the WebView.
        /// </summary>
        public class LocalIP
        {
            static string _url = null;
            public static string Url
            {
                get
                {
                    // The first access picks a port and caches the URL, so later calls return the
                    // same address.
                    if (String.IsNullOrEmpty(_url))
                    {
                        _url = $"http://127.0.0.1:{GetLocalIpPort()}/";
                    }
                    return _url;
                }
            }
            public static string GetLocalIpPort()
            {
                // Port 0 asks the system for a free port on the loopback address; the listener is
                // stopped in finally, which releases the port so the web server can bind it.
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                try
                {
                    l.Start();
                    int port = ((IPEndPoint)l.LocalEndpoint).Port;
                    return port.ToString();
                }
                finally
                {
                    l.Stop();
                }
            }
        }
    }
}
