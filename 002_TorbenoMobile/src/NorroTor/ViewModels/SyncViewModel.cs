/*
 * Drives the sync screen. It offers three sync modes, runs a chain of sync jobs for the current
 * project room or for a chosen set of rooms, and uploads diagnostic files, while mirroring
 * progress, messages and network state into bindable properties. A run starts at Sync(), which
 * picks the job types and hands over to SyncAsync or MultiSyncAsync; both store a fresh
 * CancellationTokenSource in the shared cts field before RunSyncJobs reads its token, and both
 * reset it to null afterwards, so Cancel finds no source between runs. The Syncing flag makes the
 * entry points return early while a run is active. No run starts until the privacy agreement is
 * accepted; until then a dialog is shown whose OK handler saves the consent and starts the action
 * again.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Cirrious.MvvmCross.ViewModels;
using Cirrious.CrossCore;
using NLog;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.SyncJobs;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using System.Threading;
using System.Reactive.Subjects;
using System.Collections.Concurrent;
using System.Windows.Input;


using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Reactive.Linq;
using Android.Preferences;

using Android.Content;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    /// <summary>
    /// View model the sync screen binds to; every settable property raises a change notification in
    /// its setter so the view refreshes, and computed properties are notified by the setters they
    /// depend on.
    /// </summary>
    public class SyncViewModel : FrameScreen
    {
        /// <summary>
        /// Application context used for translations through Tr, which is passed English, German
        /// and French text in that order, as well as network access, persisted state and the
        /// current project room.
        /// </summary>
        AppContext Context;

        /// <summary>
        /// Backing field of Syncing; while it is true the menu handlers and both sync paths return
        /// early without starting anything.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// Set by CancelInternal when it cancels a live token; MultiSyncAsync clears it at the
        /// start and checks it before each room, so one cancel also stops all rooms not yet
        /// started.
        /// </summary>
        private bool multisyncingabort;
        /// <summary>
        /// True only when the selected mode key is "quick"; Sync() uses it to pick the reduced job
        /// list, and Sync(job, svm) passes it to each job's ExecuteAsync.
        /// </summary>
        private bool quick;

        public event Action<object, EventArgs> SyncExecuted;

        /// <summary>
        /// Copies the delegate into a local first, so a handler removed between the null check and
        /// the call cannot cause a call on null.
        /// </summary>
        protected void OnSyncExecuted(object sender, EventArgs e)
        {
            var handler = SyncExecuted;
            if (handler != null) handler(sender, e);
        }


        public string ModuleName
        {
            get { return "Sync"; }
        }
        public bool Syncing
        {
            get { return syncing; }
            // Also notifies SyncHintTextVisibility, because that property is computed from Syncing
            // and has no setter that could raise its own notification.
            set
            {
                syncing = value;
                NotifyOfPropertyChange(() => Syncing);
                NotifyOfPropertyChange(() => SyncHintTextVisibility);
            }
        }
        public bool MultiSyncingAbort
        {
            get { return multisyncingabort; }
            set
            {
                multisyncingabort = value;
                NotifyOfPropertyChange(() => MultiSyncingAbort);
            }
        }
        public bool Quick
        {
            get { return quick; }
            // Rewrites ActivityText to describe the chosen mode. The false branch reads
            // SelectedSyncMode, so the backing field must already hold a mode; the
            // SelectedSyncMode setter ensures this by storing the field before it sets Quick.
            set
            {
                quick = value;
                if (value == true)
                {
                    ActivityText = "Änderungen werden hochgeladen und die Daten werden aktualisiert. Das Herunterladen von Vorschaubildern und anderen Dateien wird jedoch vermieden. Eine vollständige Synchronisierung kann jederzeit nachgeholt werden.";
                }
                else
                {
                    // For example, key "filetree" yields the file-tree-only text, while key "all"
                    // yields the translated full-sync text.
                    if (SelectedSyncMode.Key == "filetree")
                        ActivityText = "Es wird nur Dateibaum synchronisiert.";
                    else
                        ActivityText = Context.Tr(
                            "",
                            "Es wird eine vollständige Synchronisierung durchgeführt.",
                            "Une synchronisation complète sera effectuée.");
                }
                NotifyOfPropertyChange(() => Quick);
            }
        }

        /// <summary>
        /// Starts collapsed; SyncAsync shows it for the duration of a run and hides it in its
        /// finally block, and MultiSyncAsync hides it once the room loop ends.
        /// </summary>
        private Visibility _ProgressBarVisibility = Visibility.Collapsed;
        public Visibility ProgressBarVisibility
        {
            get { return _ProgressBarVisibility; }
            set
            {
                _ProgressBarVisibility = value;
                NotifyOfPropertyChange(() => ProgressBarVisibility);
            }
        }

        /// <summary>
        /// Visible while the room selection list is open. Sync() reads this visibility to choose
        /// multi-room sync over single-room sync, so it also acts as the mode switch between the
        /// two.
        /// </summary>
        private Visibility _SpacesToSyncVisibility = Visibility.Collapsed;
        public Visibility SpacesToSyncVisibility
        {
            get { return _SpacesToSyncVisibility; }
            set
            {
                _SpacesToSyncVisibility = value;
                NotifyOfPropertyChange(() => SpacesToSyncVisibility);
            }
        }

        /// <summary>
        /// Filled by ListSpacesToSync; Sync() syncs only the entries whose Checked flag is true.
        /// </summary>
        private BindableCollection<SpaceListItemViewModel> _SpacesToSync;
        public BindableCollection<SpaceListItemViewModel> SpacesToSync
        {
            get { return this._SpacesToSync; }
            set
            {
                _SpacesToSync = value;
                NotifyOfPropertyChange(() => SpacesToSync);
            }
        }

        private string _ConnectivityColor;
        public string ConnectivityColor
        {
            get { return _ConnectivityColor; }
            set
            {
                _ConnectivityColor = value;
                NotifyOfPropertyChange(() => ConnectivityColor);
            }
        }

        /// <summary>
        /// Same status colour as ConnectivityColor but as a System.Drawing.Color for the Android
        /// view; SetConnectivityInfo always writes both together so they agree.
        /// </summary>
        private System.Drawing.Color _ConnectivityColorAndroid;
        public System.Drawing.Color ConnectivityColorAndroid
        {
            get { return _ConnectivityColorAndroid; }
            set
            {
                _ConnectivityColorAndroid = value;
                NotifyOfPropertyChange(() => ConnectivityColorAndroid);
            }
        }

        private string _ConnectivityInfo;
        public string ConnectivityInfo
        {
            get { return _ConnectivityInfo; }
            set
            {
                _ConnectivityInfo = value;
                NotifyOfPropertyChange(() => ConnectivityInfo);
            }
        }

        private string _ConnectivityInfoText;
        public string ConnectivityInfoText
        {
            get { return _ConnectivityInfoText; }
            set
            {
                _ConnectivityInfoText = value;
                NotifyOfPropertyChange(() => ConnectivityInfoText);
            }
        }

        private string _ConsoleText;
        private string _ErrorText;
        private string _ActivityText;
        private string _SyncHintText;
        private string _Title;
        private Visibility _ErrorTextVisibility;
        private ProgressState _Progress;
        private Pair<string> _SelectedSyncMode;
        /// <summary>
        /// Source of the running job chain's token. It is assigned just before RunSyncJobs or the
        /// diagnostic job and reset to null in a finally, so it is non-null only during a run,
        /// which CancelInternal relies on.
        /// </summary>
        private CancellationTokenSource cts;
        private DateTime? LastNotConnectedMessageTimeStamp;


        /// <summary>
        /// Builds the three sync modes, keyed "all", "quick" and "filetree", and the two menu items
        /// for diagnostics and multi-room sync.
        /// </summary>
        public SyncViewModel(AppContext context)
        {
            Context = context;

            SyncModes = new List<Pair<string>> { 
                new Pair<string>(Context.Tr(" Sync all   ", " Sync alles   ", " Tout synchroniser "), "all"), 
                new Pair<string>(Context.Tr(" Quick sync ", " Sync schnell       ", " Synchronisez rapidement "), "quick"),
                new Pair<string>(Context.Tr(" Sync only files ", " Sync nur Dateibaum ", " Synchronisation uniquement arborescence de fichiers "), "filetree") };
            // Selecting the first mode sets Quick to false through the setter, which fills
            // ActivityText with the full-sync text before the screen appears.
            SelectedSyncMode = SyncModes.First();

            ApplicationBarMenuItem sendLogsMenuItem = new ApplicationBarMenuItem(Context.Tr("Send diagnostc data...", "Diagnostikdateien verschicken...", "Envoyer des fichiers de diagnostic..."));
            sendLogsMenuItem.Click += sendLogsButton_Click;


            ApplicationBarMenuItem multiSyncMenuItem = new ApplicationBarMenuItem(Context.Tr("Sync many project rooms",  "Mehrere Projekträume synchronisieren...", "Synchroniser plusieurs projets..."));
            multiSyncMenuItem.Click += multiSyncBtn_Click;

            ItemsInternal = new BindableCollection<ApplicationBarMenuItem>
                               {
                                   sendLogsMenuItem, multiSyncMenuItem
                               };
        }

        /// <summary>
        /// Toggles the room selection list rather than starting a sync: the first click opens and
        /// rebuilds the list, the next one closes it. It also realigns Quick with the selected mode
        /// and clears the console, and does nothing while a run is active.
        /// </summary>
        private async void multiSyncBtn_Click(object sender, EventArgs e)
        {
            if (this.Syncing)
                return;

            ConsoleText = "";
            Quick = (SelectedSyncMode.Key == "quick");
            if (SpacesToSyncVisibility == Visibility.Visible)
            {
                SpacesToSyncVisibility = Visibility.Collapsed;
            }
            else
            {
                SpacesToSyncVisibility = Visibility.Visible;
                ConsoleText = "Wählen Sie Projekträume zum Synchronisieren aus:";
                ListSpacesToSync();
            }
        }

        /// <summary>
        /// Builds one list entry per server settings entry and ticks those whose Id appears in
        /// SpacesLastSelection, which Sync() saves before each multi-room run. For example, saved
        /// ids 4 and 7 with rooms 4, 5 and 7 present bring up rooms 4 and 7 already checked.
        /// </summary>
        private void ListSpacesToSync()
        {
            var spaceAdmin = new SpaceAdministration(Context);
            var currSPaceSettings = Context.State.GetActualServerSettings();
            var spaces = Context.State.GetActualServerSettings()
                .Select(c => new SpaceListItemViewModel(Context, null, this.Navigation, spaceAdmin, c, null)).ToList();
            if (Context.State.SpacesLastSelection.Count > 0)
            {
                foreach (var space in spaces)
                {
                    if (Context.State.SpacesLastSelection.Contains(space.Settings.Id))
                        space.Checked = true;
                }
            }
            this.SpacesToSync = new BindableCollection<SpaceListItemViewModel>(spaces);
        }

        /// <summary>
        /// Sends diagnostic files only after privacy consent has been given. Without consent it
        /// shows the consent dialog, and accepting it calls this method again. It sets Syncing
        /// while it runs, and its own cancel and error handling resets Syncing in finally.
        /// </summary>
        private async void sendLogsButton_Click(object sender, EventArgs e)
        {
            if (this.Syncing)
                return;
            if (Context.State.DSGVO_Accepted)
            {
                Syncing = true;
                try
                {
                    // The dialog service is resolved here because both the wait spinner and the
                    // progress of the upload go through it.
                    var dserv = Cirrious.CrossCore.Mvx.Resolve<IDialogService>();
                    var result = await System.Windows.MessageBox.ShowAsync(Context.Tr("", "Es werden Diagnostikdateien generiert und anschliessend auf den Server übertragen.", "Les fichiers de diagnostic sont générés puis transférés sur le serveur"),
                        Context.Tr("Send diagnostc data", "Diagnostikdateien verschicken", "Envoyer des fichiers de diagnostic"),
                        "OK", Context.Tr("Cancel", "Abbrechen", "Annuler"), true);
                    if (result == System.Windows.MessageBoxResult.OK)
                    {
                        // The spinner stays up until file generation finishes and is closed before
                        // the upload starts, which then reports through the progress bar.
                        Android.App.ProgressDialog pd = dserv.ShowWaitSpinner("Dateien werden generiert", "");
                        await GenerateDiagnosticFilesAsync();
                        dserv.CloseWaitSpinner(pd);
                        using (var cts = new CancellationTokenSource())
                        {
                            // Storing the local source in the field lets Cancel stop the upload;
                            // the inner finally resets the field before the using block disposes
                            // the source.
                            this.cts = cts;
                            try
                            {
                                var token = cts.Token;

                                var diagJob = new DiagnosticFilesSyncJob(token, Context.HttpFactory, Context.Network, Context.Serializer, Context.CurrentSpace, Context.Catalog, Context.USI, Context.State, Context.FileSystemFactory)
                                {
                                    Title = Context.Catalog.GetString("Diagnostik"),
                                };

                                // Throws at once if a cancel arrived before the job started, so
                                // the outer handler reports it as cancelled.
                                token.ThrowIfCancellationRequested();
                                try
                                {
                                    await Sync(diagJob, this);
                                }
                                catch (OperationCanceledException)
                                {
                                    // Cancellation is rethrown untouched so it reaches the outer
                                    // handler that reports an aborted upload rather than an error.
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    // An AggregateException is unwrapped to its first inner
                                    // exception for the console line; any other type, or an
                                    // aggregate with no inner exceptions, falls back to the
                                    // original exception.
                                    Exception inex;
                                    if (ex.GetType() == typeof(AggregateException))
                                        inex = ((AggregateException)ex).InnerExceptions.FirstOrDefault();
                                    else
                                        inex = null;
                                    inex = inex ?? ex;
                                    ConsoleWrite(diagJob.Title + " - " + inex.GetType().Name + ": " + inex.Message);
                                    // write to log
                                    LogManager.GetLogger("general").Error(ex, "[SYNCDIAG_EX] Send of diagnostic files failed.");
                                    LogManager.GetLogger("general").Error(inex, "[SYNCDIAG_EX2] Send of diagnostic files failed.");
                                    // Rethrown after logging so the outer handler sets the failure
                                    // text and shows a message box.
                                    throw;
                                }
                            }
                            finally
                            {
                                this.cts = null;
                            }
                        }

                    }
                } catch (OperationCanceledException)
                {
                    ActivityText = "Übertragen von Diagnostikdateien abgebrochen";
                    Progress.Value = 0;
                }
                catch (Exception ex)
                {
                    ActivityText = "Übertragen von Diagnostikdateien mit Fehlern beendet";
                    // check connectivity information
                    var Connectivity = await getConnectivityInfo();
                    if (!Connectivity.Connected)
                    {
                        System.Windows.MessageBox.Show("Fehler beim Übertragen von Diagnostikdateien. Es besteht derzeit keine Internet-Verbindung.");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Fehler beim Übertragen von Diagnostikdateien.");
                    }
                }
                finally
                {
                    Syncing = false;
                    ProgressBarVisibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Passing false makes the consent dialog's OK handler retry the diagnostic upload
                // instead of a sync.
                await DoShowDSGVODialog(false);
            }
        }

        /// <summary>
        /// Runs file-list generation on a thread-pool thread so the spinner stays responsive;
        /// because Task.Run unwraps a task-returning delegate, awaiting the result waits for the
        /// inner task to complete.
        /// </summary>
        private Task GenerateDiagnosticFilesAsync()
        {
            return Task.Run(() => GenerateDiagnosticFiles());
        }

        private async Task GenerateDiagnosticFiles()
        {
            Context.FileSystemFactory().MakeAppDirList();
        }

        private List<Pair<string>> _SyncModes;
        public List<Pair<string>> SyncModes
        {
            get { return this._SyncModes;  }
            set {
                _SyncModes = value;
                NotifyOfPropertyChange(() => SyncModes);
            }
        }

        public string SyncBtnText
        {
            get { return Context.Tr("Synchronize", "Synchronisieren", "Synchroniser"); }
        }
        public string SyncCancelBtnText
        {
            get { return Context.Tr("Cancel", "Abbrechen", "Annuler"); }
        }
        public string SyncModusLblText
        {
            get { return Context.Tr("Mode:", "Modus:", "Mode:"); }
        }

        public Type Type { get; protected set; }
        protected Func<SyncJobBase> getJob { get; set; }

        public Visibility ErrorTextVisibility
        {
            get { return _ErrorTextVisibility; }
            set
            {
                _ErrorTextVisibility = value;
                NotifyOfPropertyChange(() => ErrorTextVisibility);
            }
        }

        public string ActivityText
        {
            get { return _ActivityText; }
            set
            {
                _ActivityText = value;
                NotifyOfPropertyChange(() => ActivityText);
            }
        }

        public string SyncHintText
        {
            get {
                return Context.Tr(
                    "Sync is in progress. Please do not create or edit entries while the sync is running. Viewing entries and downloading plans is possible without restriction.",
                    "Die Synchronisierung wird ausgeführt. Bitte vermeiden Sie währenddessen Einträge zu erstellen oder zu bearbeiten. Ansehen von Einträgen und herunterladen von Plänen ist uneingeschränkt möglich.",
                    "");
            }
        }
        private Visibility _SyncHintTextVisibility = Visibility.Collapsed;
        /// <summary>
        /// Visible exactly while Syncing is true; the Syncing setter raises the change notification
        /// for it.
        /// </summary>
        public Visibility SyncHintTextVisibility
        {
            get
            {
                if (Syncing)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public string ErrorText
        {
            get { return _ErrorText; }
            set
            {
                _ErrorText = value;
                NotifyOfPropertyChange(() => ErrorText);
            }
        }

        public string ConsoleText
        {
            get { return _ConsoleText; }
            set
            {
                _ConsoleText = value;
                NotifyOfPropertyChange(() => ConsoleText);
            }
        }

        public string Title
        {
            get { return _Title; }
            set
            {
                _Title = value;
                NotifyOfPropertyChange(() => Title);
            }
        }

        public ProgressState Progress
        {
            get { return _Progress; }
            set
            {
                _Progress = value;
                NotifyOfPropertyChange(() => Progress);
            }
        }

        /// <summary>
        /// Choosing a mode recomputes Quick, so "quick" switches it on and any other key switches
        /// it off, which in turn updates ActivityText.
        /// </summary>
        public Pair<string> SelectedSyncMode
        {
            get { return this._SelectedSyncMode; }
            set
            {
                _SelectedSyncMode = value;
                Quick = (_SelectedSyncMode.Key == "quick");
                NotifyOfPropertyChange(() => SelectedSyncMode);
            }
        }


        /// <summary>
        /// Creates all six jobs in a fixed order, all sharing one token and context. RunSyncJobs
        /// filters this list but keeps its order, so the order here is the order in which jobs
        /// execute.
        /// </summary>
        private List<SyncJobBase> CreateSyncJobs(CancellationToken token, AppContext context)
        {
            List<SyncJobBase> syncJobs = new List<SyncJobBase>
            {
                new StashSpaceStateSyncJob(token, context.HttpFactory, context.Network, context.Serializer, context.CurrentSpace, context.Catalog, context.USI, context.State, context.FileSystemFactory, context)
                {
                    Title = context.Catalog.GetString("Sicherung")
                },
                new SpaceInfoSyncJob(token, context.HttpFactory, context.Network, context.Serializer, context.CurrentSpace, context.Catalog, context.USI, context.State, context)
                {
                   Title = context.Catalog.GetString("Allgemein")
                },
                 new SnagListSyncJob(token, context.HttpFactory, context.Network, context.Serializer, context.CurrentSpace, context.Catalog, context.USI, context)
                 { Title = context.Catalog.GetString("Mangelliste")},
                 new DiaryListSyncJob(token, context.HttpFactory, context.Network, context.Serializer, context.CurrentSpace, context.Catalog, context.USI, context.State)
                 { Title = context.Catalog.GetString("Bautagebuch") },
                 new PictureShelfSyncJob(token, context.HttpFactory, context.Network, context.Serializer, context.CurrentSpace, context.Catalog, context.USI, context.State)
                 { Title = context.Tr("Photos", "Fotos", "Photos") },
                 new FileTreeSyncJob(token, context.HttpFactory, context.Network, context.Serializer, context.CurrentSpace, context.Catalog, context.State, context.USI, context)
                 { Title = context.Tr("Files","Dateien","Fichiers") },
            };

            return syncJobs;
        }

        /// <summary>
        /// Detaches the handler before any await so a repeated initialization cannot attach it
        /// twice, shows an orange querying state, applies the first query result and only then
        /// subscribes, so change events arrive after the initial status is set.
        /// </summary>
        protected override async void OnInitialize()
        {
            base.OnInitialize();

            Context.Network.ConnectivityChanged -= Network_ConnectivityChanged;
            ConnectivityColor = Colors.Orange.ToString();
            ConnectivityInfo = Context.Catalog.GetString("Frage ab ...");
            var info = await getConnectivityInfo();
            await SetConnectivityInfo(info);

            Context.Network.ConnectivityChanged += Network_ConnectivityChanged;
        }

        /// <summary>
        /// Detaches the connectivity handler that OnInitialize attaches; until this is called,
        /// every connectivity change updates this view model.
        /// </summary>
        public void UnSubscribeConnectivityChanged()
        {
            Context.Network.ConnectivityChanged -= Network_ConnectivityChanged;
        }

        /// <summary>
        /// Retries while the interface name equals the error text, up to three extra calls, so at
        /// most four queries are made; if all of them fail, the last error result is returned
        /// unchanged.
        /// </summary>
        private async Task<ConnectivityInfo> getConnectivityInfo()
        {
            var info = await Context.Network.GetConnectivityInfoAsync();
            int ciCnt = 0;
            // on Android the first try almost always fails, but we don't want it to be displayed
            while (info.InterfaceName == "Fehler bei Ermittlung des Netzwerkstatus" && ciCnt < 3)
            {
                info = await Context.Network.GetConnectivityInfoAsync();
                ciCnt++;
            }
            return info;
        }

        /// <summary>
        /// Event handlers must return void, so the update is awaited inside an async void method.
        /// </summary>
        private async void Network_ConnectivityChanged(object arg1, ConnectivityChangedEventArgs arg2)
        {
            await SetConnectivityInfo(arg2.Info);
        }

        /// <summary>
        /// Maps the info to the interface label, a translated connected or disconnected text, and
        /// green or red in both colour forms.
        /// </summary>
        private async Task SetConnectivityInfo(ConnectivityInfo info)
        {
            ConnectivityInfo = info.InterfaceName;
            ConnectivityInfoText = info.Connected ? Context.Tr("Connected", "Verbunden", "Connecté") : Context.Tr("Disconnected", "Getrennt", "Déconnecté");
            ConnectivityColor = info.Connected ? Colors.Green.ToString() : Colors.Red.ToString();
            ConnectivityColorAndroid = info.Connected ? System.Drawing.Color.Green : System.Drawing.Color.Red;
            // The 100 ms delay resumes without the captured context because of
            // ConfigureAwait(false); no code follows it in this method.
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
        }

        protected override async void OnActivate()
        {
            base.OnActivate();
        }
        /// <summary>
        /// Runs CancelInternal on the thread pool; being async void, its callers cannot await it.
        /// </summary>
        public async void Cancel()
        {
            await Task.Run(() => CancelInternal());
        }
        /// <summary>
        /// Clears the pending new-snag point, turns on the two system-info flags and saves the
        /// state before choosing which jobs to run.
        /// </summary>
        public async void Sync()
        {
            Context.Bus.PointForNewSnag = null;
            Context.State.SendSystemInfoToZaltenex = true;
            Context.State.AnsweredSendSystemInfoToZaltenex = true;
            await Context.State.Save();
            // sync

            List<Type> sjts;
            // Quick is true only for the "quick" key. RunSyncJobs adds the two jobs it always
            // runs, so a quick run executes StashSpaceState, SpaceInfo, SnagList, DiaryList,
            // PictureShelf and FileTree in that order, following CreateSyncJobs rather than this
            // list.
            if (Quick)
            {
                sjts = new List<Type>();
                // step 1: sync files - not "all files", but just their URIs
                sjts.Add(typeof(FileTreeSyncJob));
                // step 2..4: sync snaglist, photoshelf, diarylist - just new/changed entries and mark deleted, no downloading of photos (but later re-downloading of deleted photos)
                sjts.Add(typeof(SnagListSyncJob));
                sjts.Add(typeof(PictureShelfSyncJob));
                sjts.Add(typeof(DiaryListSyncJob));
            }
            else
            {
                // Reached only when Quick is false, so the key is "all" or "filetree"; a null list
                // tells RunSyncJobs to run every job.
                if (SelectedSyncMode.Key == "filetree")
                {
                    sjts = new List<Type>();
                    // step 1: sync files - not "all files", but just their URIs
                    sjts.Add(typeof(FileTreeSyncJob));
                }
                else
                    sjts = null;
            }

            // The open selection list means multi-room mode; once the menu toggle closes the list,
            // the same button syncs only the current room.
            if (SpacesToSyncVisibility == Visibility.Visible)
            {
                // Only checked rooms are synced, and their ids are saved first so ListSpacesToSync
                // can tick them again next time. An empty selection still reaches MultiSyncAsync,
                // which reports that no room was chosen.
                var selectedSpaces = SpacesToSync.Where(c => c.Checked == true);
                var settingsArr = selectedSpaces.Select(s => s.Settings).ToList();
                var selectedSpacesIds = settingsArr.Select(s => s.Id).ToList();
                Context.State.SpacesLastSelection = selectedSpacesIds;
                await Context.State.Save();

                ConsoleText = "";
                SpacesToSyncVisibility = Visibility.Collapsed;
                ProgressBarVisibility = Visibility.Visible;
                await MultiSyncAsync(this, Context, settingsArr, sjts);
            }
            else
            {
                await SyncAsync(sjts);
            }

        }
        /// <summary>
        /// Reads the field once into a local, so the null check and the Cancel call act on the same
        /// source even if the run resets the field in between.
        /// </summary>
        private void CancelInternal()
        {
            var cts = this.cts;
            if (cts != null && cts.IsCancellationRequested == false)
            {
                cts.Cancel();
                // The abort flag is raised only when a live, uncancelled token was cancelled;
                // MultiSyncAsync reads it to skip the remaining rooms.
                MultiSyncingAbort = true;
            }
        }

        /// <summary>
        /// Static, so it takes the view model explicitly and drives its properties from outside.
        /// Consent is checked first, then the Syncing guard, then the room count; each room is
        /// synced in turn with its own token source.
        /// </summary>
        public static async Task MultiSyncAsync(SyncViewModel svm, AppContext globalContext, List<ServerSettings> settingsMP, List<Type> sjts)
        {
            if (globalContext.State.DSGVO_Accepted)
            {
                if (!svm.Syncing)
                {
                    // Clears an abort left over from an earlier cancelled run, which would
                    // otherwise stop this run before its first room.
                    svm.MultiSyncingAbort = false; // clear cancel of old multisync
                    if (settingsMP.Count > 0)
                    {
                        var startSpace = globalContext.CurrentSpace;
                        // A freshly retrieved AppState and a new AppContext give this run a
                        // private context, so switching CurrentSpace per room happens on it rather
                        // than on the global context.
                        var appState = await AppState.Retrieve(() => new FileSystemAndroid(false), true);

                        var context = new AppContext(appState, globalContext.HttpFactory, globalContext.Network, globalContext.Serializer, globalContext.FileSystemFactory, globalContext.USI, globalContext.SDStorage) ;

                        var doOnSyncExecuted = false;
                        var NL = System.Environment.NewLine;
                        var MultiSyncReport = "";
                        svm.Syncing = true;
                        int cnt = 1;
                        foreach (var sett in settingsMP)
                        {
                            // Checked before each room: after a cancel, the current room ends
                            // through the cancellation handler and this check stops the loop.
                            if (svm.MultiSyncingAbort == true)
                                break;
                            var space = new Space(context.State, sett, new FileSystemAndroid(context.State.SaveOnSDCard), new JsonSerializerWP7());

                            try
                            {
                                context.CurrentSpace = space;
                                // The counter gives progress text such as room 2 of 5 followed by
                                // the project name.
                                svm.ConsoleWrite(NL + context.Tr("", "Synchronisiere Projektraum " + cnt + " aus " + settingsMP.Count + ": " + space.ProjectName, ""));
                                using (var cts = new CancellationTokenSource())
                                {
                                    // Each room gets its own source, so a cancel affects only the
                                    // room in progress; the abort flag then stops the loop.
                                    svm.cts = cts;
                                    try
                                    {
                                        await svm.RunSyncJobs(sjts, context);
                                    }

                                    finally
                                    {
                                        svm.cts = null;
                                    }
                                }

                                // The same rule as in SyncAsync: every mode except "filetree"
                                // removes the local images folder after a successful room.
                                if (svm.SelectedSyncMode.Key != "filetree")
                                {
                                    await space.DeleteFolderAsync(@"images\local");
                                }
                                svm.ActivityText = context.Tr("Synchronisation successfully completed", "Synchronisierung erfolgreich abgeschlossen", "Synchronisation terminée avec succès");
                                MultiSyncReport += "Erfolgreich: " + space.ProjectName + NL;
                                svm.ConsoleWrite("Synchronisierung von ''" + space.ProjectName + "'' erfolgreich abgeschlossen");
                            }
                            catch (OperationCanceledException)
                            {
                                // A cancelled room is added to the report neither as a success nor
                                // as a failure.
                                svm.ActivityText = "Synchronisierung abgebrochen";
                                svm.ConsoleWrite("Synchronisierung wurde bei ''" + space.ProjectName + "'' abgebrochen.");
                                svm.Progress.Value = 0;
                            }
                            catch (Exception ex)
                            {
                                // Errors are caught per room, so one failing room does not stop
                                // the others; the connectivity check decides which hint is
                                // appended.
                                svm.ActivityText = "Synchronisierung mit Fehlern beendet";
                                MultiSyncReport += "Mit Fehlern: " + space.ProjectName + NL;
                                svm.ConsoleWrite("Synchronisierung mit Fehlern beendet");
                                // check connectivity information
                                var Connectivity = await svm.getConnectivityInfo();
                                if (!Connectivity.Connected)
                                {
                                    svm.ActivityText += "Fehler beim Synchronisieren von ''" + space.ProjectName + "''. Es besteht derzeit keine Internet-Verbindung.";
                                    svm.ConsoleWrite("Fehler beim Synchronisieren von ''" + space.ProjectName + "''. Es besteht derzeit keine Internet-Verbindung.");
                                }
                                else
                                {
                                    svm.ActivityText += "Fehler beim Synchronisieren von ''" + space.ProjectName + "''. Bitte überprüfen Sie Ihre Zugangsdaten sowie etwaige Fehlermeldungen.";
                                    svm.ConsoleWrite("Fehler beim Synchronisieren von ''" + space.ProjectName + "''. Bitte überprüfen Sie Ihre Zugangsdaten sowie etwaige Fehlermeldungen.");
                                }
                            }
                            finally
                            {
                                // Runs in every outcome and records whether the room selected in
                                // the global state was among those synced, whether it succeeded or
                                // not.
                                if (globalContext.State.GetCurrentSettings().Id == sett.Id)
                                {
                                    doOnSyncExecuted = true;
                                }
                            }
                            svm.Title = "";
                            cnt++;
                        }
                        // Restores the global room captured before the loop, so the app ends on
                        // the room it started with.
                        globalContext.CurrentSpace = startSpace;
                        svm.ProgressBarVisibility = Visibility.Collapsed;
                        // The summary is printed only for more than one room; with a single room
                        // the lines above already give the result.
                        if (settingsMP.Count > 1 && !string.IsNullOrWhiteSpace(MultiSyncReport))
                        {
                            svm.ConsoleWrite(NL + "Ergebnisse der Synchronisierung: " + NL + MultiSyncReport);
                        }

                        // Syncing is reset before SyncExecuted is raised, so listeners see the run
                        // as finished.
                        svm.Syncing = false;

                        if (doOnSyncExecuted)
                        {
                            svm.OnSyncExecuted(svm, EventArgs.Empty);
                        }
                        svm.ConsoleWrite("\n");
                    }
                    else
                    {
                        svm.ActivityText = "Kein Projektraum zur Synchronisierung ausgewählt!";
                    }
                }
            }
            else
            {
                await svm.DoShowDSGVODialog(true);
            }
        }

        /// <summary>
        /// Syncs the current room with the given job types, or with all jobs when the list is null.
        /// After consent and the Syncing guard, every outcome resets the progress state and raises
        /// SyncExecuted.
        /// </summary>
        private async Task SyncAsync(IList<Type> syncJobTypes)
        {
            if (Context.State.DSGVO_Accepted)
            {
                if (!Syncing)
                {
                    // sync
                    var space = Context.CurrentSpace;
                    ConsoleText = "";
                    ProgressBarVisibility = Visibility.Visible;
                    Syncing = true;
                    // Yielding lets the view draw the cleared console and the visible progress bar
                    // before the job chain starts.
                    await Task.Yield();
                    try
                    {
                        ConsoleWrite(System.Environment.NewLine + Context.Tr("", "Synchronisiere: ", "Synchroniser: ") + space.ProjectName);
                        using (var cts = new CancellationTokenSource())
                        {
                            this.cts = cts;
                            try
                            {
                                await RunSyncJobs(syncJobTypes, Context);
                            }
                            finally
                            {
                                this.cts = null;
                            }
                        }
                        // The images folder is deleted only after all jobs succeed, because a
                        // failure or cancel jumps to a catch block first.
                        if (SelectedSyncMode.Key != "filetree")
                        {
                            // browsing the filetree should create only the nessecary dirs/files locally, synching with all other modules should remove existing accessments on local data
                            await space.DeleteFolderAsync(@"images\local");
                        }
                        ActivityText = Context.Tr("Synchronisation successfully completed", "Synchronisierung erfolgreich abgeschlossen", "Synchronisation terminée avec succès");
                    }
                    catch(OperationCanceledException)
                    {
                        ActivityText = "Synchronisierung abgebrochen";
                        Progress.Value = 0;
                    }
                    catch (Exception ex)
                    {
                        ActivityText = "Synchronisierung mit Fehlern beendet";
                        // check connectivity information
                        var Connectivity = await getConnectivityInfo();
                        if (!Connectivity.Connected)
                        {
                            // Errors are shown here and not rethrown, so the Syncing guard is
                            // always cleared by the finally block that follows.
                            System.Windows.MessageBox.Show("Fehler beim Synchronisieren. Es besteht derzeit keine Internet-Verbindung.");
                        } else { 
                            System.Windows.MessageBox.Show("Fehler beim Synchronisieren. Bitte überprüfen Sie Ihre Zugangsdaten sowie etwaige Fehlermeldungen.");
                        }
                    }
                    finally
                    {
                        // SyncExecuted is raised in every outcome, including failure and cancel,
                        // after Syncing is reset.
                        Syncing = false;
                        ProgressBarVisibility = Visibility.Collapsed;
                        // notify listeners of completion
                        OnSyncExecuted(this, EventArgs.Empty);
                    }
                    Title = "";
                }
            }
            else
            {
                await DoShowDSGVODialog(true);
            }
        }

        /// <summary>
        /// Loads the agreement text behind a spinner and shows the consent dialog; the Sync flag
        /// chooses whether OK resumes a sync or the diagnostic upload.
        /// </summary>
        public async Task DoShowDSGVODialog(bool Sync)
        {
            var dserv = Cirrious.CrossCore.Mvx.Resolve<IDialogService>();
            var pd = dserv.ShowWaitSpinner("Wird geladen...", "Datenschutzvereinbarung");
            var dsgvohtml = await dserv.GetDSGVOHTML(Context);
            if (Sync)
            {
                dserv.ShowDSGVODialog(dsgvohtml, HandlerDSGVODialogClickOK, HandlerDSGVODialogClickCancel, false);
            }
            else
            {
                dserv.ShowDSGVODialog(dsgvohtml, HandlerDSGVODialogDiagPackClickOK, HandlerDSGVODialogClickCancel, false);
            }
            // The dialog call is not awaited, so the spinner closes once the dialog is shown and
            // the rest is left to the click handlers.
            dserv.CloseWaitSpinner(pd);
        }

        /// <summary>
        /// Consent is saved before the dialog closes and Sync() runs again, so the restarted run
        /// passes the DSGVO_Accepted check and rebuilds its job list from the current mode.
        /// </summary>
        private async void HandlerDSGVODialogClickOK(object sender, DialogClickEventArgs e)
        {
            Context.State.DSGVO_Accepted = true;
            await Context.State.Save();
            // close the dialog
            ((Dialog)sender).Dismiss();
            // sync again
            this.Sync();

        }
        /// <summary>
        /// Same as the sync OK handler, but restarts the diagnostic upload, which now passes its
        /// consent check.
        /// </summary>
        private async void HandlerDSGVODialogDiagPackClickOK(object sender, DialogClickEventArgs e)
        {
            Context.State.DSGVO_Accepted = true;
            await Context.State.Save();
            // close the dialog
            ((Dialog)sender).Dismiss();
            sendLogsButton_Click(this, new EventArgs());
        }

        /// <summary>
        /// Consent stays unset, so the next sync or upload shows the dialog again; the explanation
        /// is also left in ActivityText.
        /// </summary>
        private async void HandlerDSGVODialogClickCancel(object sender, DialogClickEventArgs e)
        {
            var FZText = "Sie haben nicht bestätigt, die Datenschutzvereinbarung gelesen zu haben. Um zu synchronisieren, müssen Sie bestätigen, die Vereinbarung gelesen zu haben. Bei Synchronisierung wird der vorhergehende Dialog ggf. nochmal angezeigt.";
            ((Dialog)sender).Dismiss();
            await System.Windows.MessageBox.ShowAsync(FZText, "Fehlende Bestätigung", "OK", "", true);
            ActivityText = FZText;
        }

        /// <summary>
        /// Runs the filtered jobs in order with the token of the shared source. Cancellation passes
        /// straight through; other errors are unwrapped, logged and rethrown, except a two-factor
        /// challenge that the user answers successfully, which restarts the chain.
        /// </summary>
        private async Task RunSyncJobs(IList<Type> syncJobTypes, AppContext context)
        {
            var success2FA = false;

            // Precondition: the caller must have stored a source in cts first, as SyncAsync and
            // MultiSyncAsync do.
            var token = cts.Token;
            List<SyncJobBase> jobs = CreateSyncJobs(token, context);

            // With a null list all six jobs run. Otherwise StashSpaceState and SpaceInfo always
            // run, plus the listed types; "filetree" mode runs StashSpaceState, SpaceInfo and
            // FileTree.
            foreach (var job in jobs.Where(j => syncJobTypes == null || j.GetType() == typeof(StashSpaceStateSyncJob) || j.GetType() == typeof(SpaceInfoSyncJob) || syncJobTypes.Contains(j.GetType())))
            {
                // Checked before each job, so a cancel between jobs stops the chain before the
                // next one starts.
                token.ThrowIfCancellationRequested();
                try
                {
                    await Sync(job, this);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Exception inex;
                    // Type checks are exact comparisons, so subclasses of these exceptions take
                    // the last branch and fall back to the original exception.
                    if (ex.GetType() == typeof(AggregateException))
                    {
                        var AEx = (AggregateException)ex;
                        inex = AEx.InnerExceptions.FirstOrDefault();
                    }
                    else if (ex.GetType() == typeof(WebException))
                    {
                        var WebEx = (WebException)ex;
                        // A WebException has a single InnerException; its cause is taken from
                        // there.
                        inex = WebEx.InnerException; // NOT the InnerExceptions
                    }
                    else if (ex.GetType() == typeof(NetworkingException) && ((NetworkingException)ex).NetworkingErrorType == NetworkingErrorType.Unauthorized2FA) 
                    {
                        var NEx = (NetworkingException)ex;
                        var data = NEx.Data;
                        inex = NEx.InnerException;
                        if (((data != null) && 
                            (data.Contains("Hint") && ((string)(data["Hint"])).Contains("TwoFactorParameterInfo", StringComparison.OrdinalIgnoreCase)) &&
                            (data.Contains("Json"))))
                        {
                            var InformationJSON = (string)data["Json"];
                            var jser = new JsonSerializerWP7();
                            var wrappedTFI = jser.DeserializeObject<WrappedResponse<TwoFactorParameterInfo>>(InformationJSON);
                            var result = await job.Show2FA(wrappedTFI.data);
                            if (result != null && result.Success)
                                success2FA = true;
                            else
                                inex = new Exception(result.ErrorMessage);
                        }
                    }
                    else
                        inex = null;
                    // When no inner exception was found, the original exception is used, so inex
                    // is never null below.
                    inex = inex ?? ex;
                    // After a successful two-factor check the whole chain restarts with freshly
                    // created jobs and the same token, so jobs that already finished run again;
                    // the return ends the current loop.
                    if (success2FA)
                    {
                        await RunSyncJobs(syncJobTypes, context);
                        return;
                    }

                    // Both the outer and the unwrapped exception go to the console and the log,
                    // because the wrapper type alone often hides the cause.
                    ConsoleWrite(job.Title + " - " + ex.GetType().Name + ":\n\n" + ex.Message);
                    ConsoleWrite(job.Title + " - " + inex.GetType().Name + ":\n\n" + inex.Message);
                    // write to log
                    LogManager.GetLogger("general").Error(ex, "[SYNC_EX] Sync failed.");
                    LogManager.GetLogger("general").Error(inex, "[SYNC_EX2] Sync failed.");
                    ConsoleWrite(job.Title + " - " + Context.Catalog.GetString("Die Synchronisierung muss wiederholt werden."));
                    // Rethrowing leaves the final failure message to the caller's handler.
                    throw; // we want the outer sync to handle it (show a final error message extra)
                }
            }
        }
        /// <summary>
        /// Runs one job and wires its observables to the view model: user messages go to
        /// ActivityText, progress to the bar and console messages to ConsoleText.
        /// </summary>
        public async Task Sync(SyncJobBase job, SyncViewModel svm)
        {
            svm.Title = job.Title;
            // A new progress state per job restarts the bar at 0 for each job, and setting it
            // raises the Progress notification.
            svm.Progress = new ProgressState()
            {
                Maximum = 100, // all job measure in "percent"
                Minimum = 0,
                Value = 0
            };

            var syncCalls = job.GetObservables();
            syncCalls.UserMessages.Subscribe(s => svm.ActivityText = s);

            // Jobs report a fraction between 0 and 1 that is scaled to percent and truncated: 0.37
            // becomes 37, and 0.999 becomes 99.
            syncCalls.Progress.Subscribe(d => svm.Progress.Value = (int)(d * svm.Progress.Maximum));

            syncCalls.ConsoleMessages.Subscribe(s => svm.ConsoleWrite(s));

            // A disabled module is not executed; only a notice is shown and the chain goes on to
            // the next job.
            if (await job.IsEnabledAsync())
            {
                await job.ExecuteAsync(Quick);
            }
            else
            {
                svm.ActivityText = svm.Context.Catalog.GetString("Modul nicht aktiv. Keine Aktion notwendig.");
            }
        }


        /// <summary>
        /// Adds a line break before each message and returns the whole console text, so the first
        /// message after clearing starts on a new line.
        /// </summary>
        private string ConsoleWrite(string s)
        {
            return ConsoleText = ConsoleText + "\n" + s;
        }

        /// <summary>
        /// Each read creates a new command bound to Sync().
        /// </summary>
        public ICommand SyncAllCommand
        {
            get
            {
                return new MvxCommand(this.Sync);
            }
        }



        /// <summary>
        /// Each read creates a new command bound to Cancel.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new MvxCommand(Cancel);
            }
        }
    }
}
