/*
 * Drives the edit screen for one snag record. The constructor stores the owner's callbacks and
 * lists, works out whether the plan-marking features apply, and wires the application-bar buttons
 * through a closure that rebuilds the button list whenever a "Title" property change arrives.
 * Initialize then creates one field view model per visible field. Marking goes through the shared
 * Context.Bus.PointForNewSnag object: SetMark and ShowMark fill it and raise GoToFiles to switch
 * tabs, and DoSetMark, run during construction, takes a returned pin and attaches it to Snag.Mark
 * or starts a duplication. Applying recent or preset values resets the snag, reloads the
 * autocomplete lists and rebuilds every field view model.
 */
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Cirrious.CrossCore;
using NLog;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.ViewModels;
using Torbeno.Mobile.ViewModels.Tree3;
using System.Collections.Generic;
using System.Windows;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    /// <summary>
    /// Dispose detaches the Click handlers of the delete, duplicate, duplicate-settings and
    /// plan-section buttons, and ILeave.Leave runs the flashRow callback when the view model is
    /// left.
    /// </summary>
    public class SnagEditViewModel : FrameViewModelBase, ILeave, IDisposable
    {
        #region data members

        /// <summary>
        /// The record being edited; every field view model wraps one of its values, and the plan
        /// mark attached in this app lives in its Mark property.
        /// </summary>
        SnagRecord Snag;

        /// <summary>
        /// Marks read through getMarks("server"), used to decide whether this snag already has a
        /// mark on the server; it is loaded once per instance and then reused by DoSetMark.
        /// </summary>
        List<RenderingInfoExt> ServerMarks;

        /// <summary>
        /// Passed to TreeRoomEditViewModel so the room field can open its picker.
        /// </summary>
        private RoomEditViewModel.GetPickerViewModelDelegate GetRoomPickerViewModel;

        /// <summary>
        /// Passed to each TreeMemberEditViewModel (status, type, priority, people, cost group,
        /// trade) so it can open its picker.
        /// </summary>
        private TreeMemberEditViewModel.GetPickerViewModelDelegate GetMemberPickerViewModel;

        /// <summary>
        /// Backing field of Values; replaced as a whole on each Initialize.
        /// </summary>
        private BindableCollection<EditViewModelBase> _Values;

        /// <summary>
        /// Same list as ViewModels minus the ImagesEditViewModel container, so the single
        /// ImageEditViewModel slots stay in it; buttonMark_Click searches it for a free image slot.
        /// </summary>
        private List<EditViewModelBase> ValuesInternal;

        /// <summary>
        /// Complete list built by GetFieldViewModels, including the image container and its single
        /// images; openCamera looks for the container here.
        /// </summary>
        private List<EditViewModelBase> ViewModels = new List<EditViewModelBase>();

        /// <summary>
        /// Writes the values of the newest snag into the given record; buttonTake_Click calls it
        /// and then RefreshSnag.
        /// </summary>
        private Func<SnagRecord, Task> applyRecentValues;

        /// <summary>
        /// Writes the field values of a chosen preset into the record; PresetsChoosedAsync calls it
        /// and then RefreshSnag.
        /// </summary>
        private Func<SnagRecord, PresetItem, Task> applyPresetValues;

        private readonly Func<SnagRecord, Task> reset;

        /// <summary>
        /// Called by DeleteLocalRecord after the user confirms and after navigating back; it is
        /// checked for null first.
        /// </summary>
        private readonly Func<SnagRecord, Task> delete;

        /// <summary>
        /// Receives the snag and the current AppState; both duplicate paths check it for null
        /// before calling.
        /// </summary>
        private readonly Func<SnagRecord, AppState, Task> duplicate;

        /// <summary>
        /// Takes one of the keys "Name", "NameShort", "Remarks" or "Location" and returns the
        /// suggestion list for it; RefreshSnag reloads all four lists through it.
        /// </summary>
        private readonly Func<string, Task<List<string>>> getCollection;
        /// <summary>
        /// Called with "server" to read existing marks, either by GetMarksAsync or by DoSetMark.
        /// </summary>
        private readonly Func<string, Task<List<RenderingInfoExt>>> getMarks;

        /// <summary>
        /// These four lists feed TextAutocompleteEditViewModel only while State.AutocompleteActive
        /// is set; the constructor replaces the empty initial lists with the caller's lists, and
        /// RefreshSnag replaces them again before rebuilding.
        /// </summary>
        private List<string> NameCollection = new List<string>();

        private List<string> NameShortCollection = new List<string>();

        private List<string> RemarksCollection = new List<string>();

        private List<string> LocationCollection = new List<string>();

        /// <summary>
        /// Eigenschaft um Info über Raum verfügbar zu machen
        /// </summary>
        private RoomInfo RoomInfo;

        /// <summary>
        /// Started on the thread pool from ILeave.Leave and not awaited.
        /// </summary>
        private Func<Task> flashRow;

        /// <summary>
        /// Holds a list scroll position for the view; its setter raises no change notification.
        /// </summary>
        private int _lvScrollIndex;

        /// <summary>
        /// Field metadata of the snag tree; read for UserCanAddItems, Presets, Fields and
        /// ContainsField, and may be null, which the marking checks allow for.
        /// </summary>
        private Tree3Info tree3Info;

        /// <summary>
        /// Supplies the ModulMaengel flag used by the marking checks and the MemberId compared in
        /// IsAssignedToSelf.
        /// </summary>
        private HomePageInfo HPI;

        #endregion

        #region constructors

        /// <summary>
        /// Bound list of field view models without the single ImageEditViewModel entries, which are
        /// shown through their ImagesEditViewModel container; the setter notifies so a rebuilt list
        /// reaches the view.
        /// </summary>
        public BindableCollection<EditViewModelBase> Values
        {
            get
            {
                return _Values;
            }

            set
            {
                _Values = value;
                NotifyOfPropertyChange(() => Values);
            }
        }

        /// <summary>
        /// Read-only access to the record being edited.
        /// </summary>
        public SnagRecord SnagRec
        {
            get
            {
                return Snag;
            }
        }

        public int LVScrollIndex
        {
            get
            {
                return _lvScrollIndex;
            }

            set
            {
                _lvScrollIndex = value;
            }
        }

        /// <summary>
        /// Raised by SetMark, ShowMark and buttonMark_Click with the translated name of the files
        /// tab and of the defects tab, so a subscriber can switch to the plan view and knows where
        /// it came from.
        /// </summary>
        public static event OnGoToFiles GoToFiles;
        public delegate void OnGoToFiles(String FilesTabName, String sourceTabName);


        // Handhabt die Buttons im ApplicationBar
        private ApplicationBarIconButton buttonDelete = new ApplicationBarIconButton { IconUri = new Uri("Content/SDK icons/download.png", UriKind.Relative),ShowAsText = true };
        /// <summary>
        /// Each button is created once per instance; the constructor gives it text and a Click
        /// handler, and the setButtonsAndMenuItems closure decides which ones go into
        /// ButtonsInternal and which are enabled.
        /// </summary>
        private ApplicationBarIconButton buttonDuplicate = new ApplicationBarIconButton { IconUri = new Uri("Content/SDK icons/download.png", UriKind.Relative), ShowAsText = true };
        private ApplicationBarIconButton buttonDuplicateSettings = new ApplicationBarIconButton { IconUri = new Uri("Content/SDK icons/download.png", UriKind.Relative), ShowAsText = true };

        /// <summary>
        /// Plan-section button; its text and ShowAsText are set by the closure, depending on
        /// whether the newer marking feature is available.
        /// </summary>
        private ApplicationBarIconButton buttonMark = new ApplicationBarIconButton { IconUri = new Uri("Content/Icons/appbar.target.png", UriKind.Relative) };

        /// <summary>
        /// Its icon is swapped between three images by the closure to show whether a mark is local,
        /// only on the server, or absent.
        /// </summary>
        private ApplicationBarIconButton buttonShowMark = new ApplicationBarIconButton { IconUri = new Uri("Content/Icons/appbar.map.png", UriKind.Relative) };

        /// <summary>
        /// Only added when at least one preset contains items; shown as icon only.
        /// </summary>
        private ApplicationBarIconButton buttonShowPresets = new ApplicationBarIconButton { IconUri = new Uri("Content/Icons/appbar.presets.png", UriKind.Relative) };

        /// <summary>
        /// Enabled only while a mark exists locally and none is stored on the server for this snag.
        /// </summary>
        private ApplicationBarIconButton buttonDeleteMarking = new ApplicationBarIconButton { IconUri = new Uri("Content/SDK icons/download.png", UriKind.Relative),ShowAsText = true };
        private ApplicationBarIconButton buttonSetMarking = new ApplicationBarIconButton { IconUri = new Uri("Content/SDK icons/download.png", UriKind.Relative), ShowAsText = true  };
        private ApplicationBarIconButton buttonMarkingHelp = new ApplicationBarIconButton { IconUri = new Uri("Content/SDK icons/download.png", UriKind.Relative), ShowAsText = true };

        /// <summary>
        /// Order matters here: dependencies are stored first, then SnagTreeAvailable and
        /// NoMarkOnServer are computed, buttons wired, the PropertyChanged handler attached, fields
        /// built, DoSetMark run, and setTitle called last. Because setTitle comes after both the
        /// handler and DoSetMark, a Title change notification at that point builds the buttons from
        /// the mark state DoSetMark may have just set.
        /// </summary>
        public SnagEditViewModel(
            AppContext context, IFragmentNavigationService navigation,

            SnagRecord snag,
            RoomInfo roomInfo,

            RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel,

            TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel,

            Func<Task> flashRow,

            Func<SnagRecord, Task> delete,

            Func<SnagRecord, Task> reset,

            Func<SnagRecord, AppState, Task> duplicate,

            Func<SnagRecord, Task> applyRecentValues,

            Func<SnagRecord, PresetItem, Task> applyPresetValues,

            Tree3Info ti,
            HomePageInfo hpi,

            bool isEnabledSnagFeedback,
            bool isSnagUserRolle,

            UserItem[] allUsers,

            Func<string, Task<List<string>>> getCollection,
            List<string> nameCollection,
            List<string> nameShortCollection,
            List<string> remarksCollection,
            List<string> locationCollection,

            Func<string, Task<List<RenderingInfoExt>>> getMarks) : base(context, navigation)
        {
            // The callbacks are only stored here; they are invoked later from button handlers and
            // from DoSetMark's duplication path.
            this.reset = reset;
                this.delete = delete;
                this.duplicate = duplicate;

                Snag = snag;

                this.GetRoomPickerViewModel = getPickerViewModel;

                this.GetMemberPickerViewModel= getMemberPickerViewModel;

                this.RoomInfo = roomInfo;

                this.flashRow = flashRow;

            this.applyRecentValues = applyRecentValues;
            this.applyPresetValues = applyPresetValues;

                // May be null; SnagTreeAvailable, CanAddMark and the presets check all test for
                // that before use.
                this.tree3Info = ti;

            this.getMarks = getMarks;


            HPI = hpi;

                // The caller's lists replace the empty ones created by the field initializers, so
                // these are the lists the first Initialize passes to the autocomplete view models.
                NameCollection = nameCollection;
                NameShortCollection = nameShortCollection;
                RemarksCollection = remarksCollection;
                LocationCollection = locationCollection;


            /*
             * Hier kommt die Markierungssteuerung hinzu
             * */
            // Ist das Feld im Mangelmodul überhaupt verfügbar?
            bool SnagTreeAvailable = (hpi.ModulMaengel && tree3Info != null);
            // SnagTreeAvailable ends true only when the snag module is on, metadata exists and the
            // field Char049 is in it. Example: ModulMaengel true with metadata lacking Char049
            // gives false, so no marking buttons appear and the plan-section button is labelled
            // without "(old)".
            if (SnagTreeAvailable)
            {
                // liegt das Feld Char049 in den Mangelfeld-Metadaten vor?
                if(!tree3Info.ContainsField("Char049"))
                {
                    SnagTreeAvailable = false;
                }
            }

            // ServerMarks has no initializer, so on construction this branch runs and
            // GetMarksAsync blocks until the server marks are read.
            if (ServerMarks == null)
            {
                ServerMarks = GetMarksAsync();
            }

            // True for a local-only snag, where the short-circuit also skips reading TreeId.Value,
            // or when no server mark has this TreeId with FileId equal to SourceFileId. Example: a
            // mark with TreeId 42, FileId 7, SourceFileId 7 makes it false for snag 42. The
            // closure captures this value, so it is not recomputed on later rebuilds.
            bool NoMarkOnServer = (Snag.IsLocalOnly || ServerMarks.Where(m => m.TreeId == Snag.TreeId.Value && m.FileId == m.SourceFileId).FirstOrDefault() == null);

            this.getCollection = getCollection;

            // Filled by setButtonsAndMenuItems; it is cleared before every refill so repeated
            // Title changes do not duplicate buttons.
            ButtonsInternal = new BindableCollection<ApplicationBarIconButton>();


            // Erstelle Buttons
            buttonDelete.Text         = context.Tr("Delete...","Löschen...","Clair...");
            // Tr receives the English, German and French text of each caption.
            buttonDelete.Click += this.DeleteLocalRecord;

            buttonDuplicate.Text = context.Tr("Duplicate...", "Duplizieren...", "Dupliquer...");
            buttonDuplicate.Click += this.DuplicateRecord;

            buttonDuplicateSettings.Text = context.Tr("\"Duplicate\" settings...", "\"Duplizieren\" Einstellungen...", "\"Dupliquer\" Paramètres...");
            buttonDuplicateSettings.Click += this.DuplicateRecordSettings;

            buttonDeleteMarking.Text = context.Tr("Delete marking", "Markierung löschen", "Supprimer le marquage");
            buttonDeleteMarking.Click += this.ButtonDeleteMarking_Click;

            buttonSetMarking.Text = context.Tr("Set marking", "Markierung setzen", "Définir le marqueur");
            buttonSetMarking.Click += this.ButtonSetMarking_Click;

            buttonMarkingHelp.Text = context.Tr("Marking Help", "Hilfe zur Markierung", "Aide au marquage");
            buttonMarkingHelp.Click += this.ButtonMarkingHelp_Click;

            // buttonMark gets its text later in the closure because the label depends on
            // SnagTreeAvailable.
            buttonMark.Click += this.buttonMark_Click;

            buttonShowMark.Text = context.Tr("Show marker", "Markierung anzeigen", "Afficher le marqueur");
            buttonShowMark.Click += this.ButtonShowMark_Click;
            buttonShowMark.IsEnabled = true;

            buttonShowPresets.Text = context.Tr("Presets...", "Vorlagen...", "Modèles...");
            buttonShowPresets.Click += this.ButtonShowPresets_Click;
            buttonShowPresets.ShowAsText = false;
            buttonShowPresets.IsEnabled = true;


            /// Buttons erstellen Aktion
            Action setButtonsAndMenuItems = () =>
            {
                // Wir müssen erst prüfen ob wir Markierungen setzen könnten bevor wir das Menü zeigen
                bool hasMarkPermission = CanAddMark();


                // The closure appends buttons in a fixed order: delete, delete-marking, the
                // duplicate pair, plan section, show/set/help marking, presets. hasMarkPermission
                // is computed afresh on each run, while NoMarkOnServer and SnagTreeAvailable come
                // from the constructor.
                if (ti.UserCanAddItems)
                {
                    ButtonsInternal.Add(buttonDelete);
                }
                // Besonderheiten beim jetzt vorhandenen Markierungsknopf in diesem Bereich der Mängel
                // Wir könnten neu Markierungen setzen. Schauen wir ob die Markierung schon gespeichert ist.
                if (NoMarkOnServer && Snag.Mark != null)
                {
                    // Example: a mark set in this session on a snag not yet marked on the server
                    // enables deletion; once a server mark exists, or with no local mark, the
                    // button is disabled.
                    buttonDeleteMarking.IsEnabled = true;
                }
                else
                {
                    buttonDeleteMarking.IsEnabled = false;
                }
                // The delete-marking button is listed whenever marking is available, even while
                // disabled.
                if (SnagTreeAvailable)
                {
                    ButtonsInternal.Add(buttonDeleteMarking);
                }



                if (ti.UserCanAddItems)
                {
                    ButtonsInternal.Add(buttonDuplicate);
                    ButtonsInternal.Add(buttonDuplicateSettings);
                }

                // Needs Image1 to be editable, because the plan section is stored in an image
                // slot; the role check lets a snag-user role use it only before the snag is
                // synced.
                if (snag.Image1.FieldInfo.Access == Tree3Info.Field.AccEnum.Editable)
                {
                    if (!isSnagUserRolle || (isSnagUserRolle && !snag.Synced))
                    {
                        // With the newer marking available the old screenshot method is labelled
                        // "(old)" and shown with text; otherwise it appears as an icon only.
                        if (SnagTreeAvailable)
                        {
                            buttonMark.Text = context.Tr("Plan section (old)", "Planausschnitt (alt)", "Section Plan (dépassé)");
                            buttonMark.ShowAsText = true;
                        }
                        else
                        {
                            buttonMark.Text = context.Tr("Plan section ", "Planausschnitt", "Section Plan");
                            buttonMark.ShowAsText = false;
                        }

                        ButtonsInternal.Add(buttonMark);
                    }
                }

                if (SnagTreeAvailable)
                {
                    /// Farbige Symbole sind hier nur denkbar für die Abhängigkeiten Hat Markierung, Hat Bild, 

                    if (Snag.Mark != null)
                    {
                        // Three states: a mark in Snag.Mark shows the normal map icon; only a
                        // non-blank Char049 value (the mark held on the server) shows map_dis and
                        // blocks setting another; neither shows map_inact. Setting is allowed only
                        // with permission and when no server value exists.
                        buttonShowMark.IconUri = new Uri("Content/Icons/appbar.map.png", UriKind.Relative);
                        buttonSetMarking.IsEnabled = hasMarkPermission;
                    }
                    else
                    {
                        if (!String.IsNullOrWhiteSpace(Snag.Record.GetValueOrDefault<string>("Char049")))  // Dann ist eine Markierung vorhanden
                        {
                            buttonShowMark.IconUri = new Uri("Content/Icons/appbar.map_dis.png", UriKind.Relative);
                            buttonSetMarking.IsEnabled = false;
                        }
                        else
                        {
                            buttonShowMark.IconUri = new Uri("Content/Icons/appbar.map_inact.png", UriKind.Relative);
                            buttonSetMarking.IsEnabled = hasMarkPermission;
                        }
                    }
                    // Show, set and help are always added together, whatever their enabled state.
                    ButtonsInternal.Add(buttonShowMark);
                    ButtonsInternal.Add(buttonSetMarking);
                    ButtonsInternal.Add(buttonMarkingHelp);
                }


                // Entsprechend den Vorlagen die es für diesen Mangel gibt muss der Vorlagenknopf gezeigt werden
                if (tree3Info != null && tree3Info.Presets != null)
                {
                    // Example: presets whose item counts are 0, 0 and 3 give one non-empty preset,
                    // so the presets button is added; all zero leaves it out.
                    if (tree3Info.Presets.Where(p => p.Items.Count > 0).Count() > 0)
                    {
                        ButtonsInternal.Add(buttonShowPresets);
                    }
                }


                gcn.Refresh();

            };   // Ende des Aktionsblocks

            // Event abhorchen
            PropertyChanged += delegate (object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // Hier passiert wenn sich bei der Menge der Buttons etwas geändert hat. Hier der Title
                if (new String []{"Title"}.Contains(e.PropertyName))
                {
                    // Clearing first keeps the list from growing each time the handler runs.
                    ButtonsInternal.Clear();
                    setButtonsAndMenuItems();
                }
            };

            // Setzt die Buttons abhängig von abgefragten Parametern
            Initialize(context, snag, roomInfo, isEnabledSnagFeedback, isSnagUserRolle, allUsers);


            // Markierung auf Korrektheit prüfen.
                if (SnagTreeAvailable)
                {
                    // Only with marking available does a pin waiting on the bus get applied to
                    // this snag.
                    DoSetMark();
                }

            setTitle();
        }

        /// <summary>
        /// Opens the preset list; choosing a preset calls PresetsChoosedAsync, which applies the
        /// preset and rebuilds the fields.
        /// </summary>
        private void ButtonShowPresets_Click(object sender, EventArgs e)
        {
            SnagPresetsListViewModel svm = new SnagPresetsListViewModel(
                Context,
                tree3Info,
                PresetsChoosedAsync,
                gcn);
            gcn.Go(svm);
        }

        // Liefert eine Liste von RenderingInfoTs aus einer Datenbank - Hilfsfunktion für einiges
        public List<RenderingInfoExt> GetMarksAsync()
        {
            // Task.Run moves the await off the caller's synchronization context, and Result then
            // blocks until the marks arrive, so despite its name this returns synchronously; a
            // failure in getMarks surfaces wrapped in an AggregateException.
            return Task.Run(async () =>
            {
                return await getMarks("server");
            }).Result;
        }

        /// <summary>
        /// Dient zum Setzen des Titles
        /// </summary>
        private void setTitle()
        {
            // Besides setting the caption, assigning Title is what the constructor's
            // PropertyChanged handler reacts to, so the calls after mark changes are how the
            // button states get rebuilt.
            Title = Context.Tr("Defect", "Mangel", "Défaut");
        }


        private void ButtonShowMark_Click(object sender, EventArgs e)
        {
            ShowMark();
        }

        private void ButtonSetMarking_Click(object sender, EventArgs e)
        {
            SetMark();
        }

        /// <summary>
        /// The help text exists only in German; the English and French arguments to Tr are empty.
        /// </summary>
        private async void ButtonMarkingHelp_Click(object sender, EventArgs e)
        {
            await MessageBox.ShowAsync(Context.Tr("",
                    @"Mit dieser Version werden Mängel in der Regel dadurch erzeugt, dass man im Dateimodul eine Markierung im Plan setzt.

Alternativ kann die Markierung auch nachträglich einem bereits bestehenden Mangel zugeordnet werden. Benutzen Sie dazu die Menüoption ""Markierung setzen"".

Eine gesetzte Markierung kann in einem noch nicht synchronisierten Mangel durch die Menüoption ""Markierung löschen"" auch wieder gelöscht werden.

Die bisherige Methode, durch die einen Planausschnitt als ""Screenshot"" einem Mangelbild zugeordnet wird, kann über den Menüpunkt ""Planausschnitt(alt)"" weiterhin verwendet werden.",
                    ""), Context.Tr("", "Hilfe zur Markierung",""),
            "OK", "", true);
        }

        /// <summary>
        /// Only sets a new mark when none exists. The pin records which snag asked for it: a
        /// local-only snag sends its negated temporary id, a synced one its TreeId. After GoToFiles
        /// switches to the plan, DoSetMark later recognises a returned "SetNewMark" pin through
        /// Math.Abs of a negative SnagTempId. Example: TemporaryRecordId 5 is sent as -5 and
        /// matched back to 5.
        /// </summary>
        private async void SetMark()
        {
            if (Snag.Mark == null) // Dann setzen wir 
            {
                // Wir merken uns wo der Pin gesetzt worden ist
                int? TreeId = null;
                int? TreeIdTemp = null;
                if (Snag.IsLocalOnly)
                {
                    TreeIdTemp = Snag.TemporaryRecordId == null ? null : Snag.TemporaryRecordId * -1 ;
                }
                else
                {
                    TreeId = Snag.TreeId;
                }

                // Renderinginfo stays null because the position is chosen on the plan after
                // switching tabs.
                SnagPinpointResult Pin = new SnagPinpointResult { Renderinginfo = null, FileExtract = null, CapturedImageInfo = null, Action = "NewMark", SnagId = TreeId, SnagTempId = TreeIdTemp };
                Context.Bus.PointForNewSnag = Pin;

                GoToFiles(Context.Tr("Files", "Dateien", "Fichiers"), Context.Tr("Defects", "Mängel", "Défauts"));

            }
            else /* Hier wird keine Markierung gesetzt - in diesem Reiter existiert bereits eine Markierung */
            {
                await MessageBox.ShowAsync("Es ist bereits eine Markierung in diesem Mangel vorhanden."
                    , "Markierung setzen", "OK", "", true);
            }
        }

        /// <summary>
        /// Sends the existing mark with Action "ShowMark" so the files tab can display it; without
        /// a local mark it explains instead whether a server mark exists or how to create one.
        /// </summary>
        private async void ShowMark()
        {
            if (Snag.Mark != null)
            {
                int? TreeId = null;
                int? TreeIdTemp = null;
                if (Snag.IsLocalOnly)
                {
                    TreeIdTemp = Snag.TemporaryRecordId == null ? null : Snag.TemporaryRecordId * -1;
                }
                else
                {
                    TreeId = Snag.TreeId;
                }

                SnagPinpointResult Pin = new SnagPinpointResult { Renderinginfo = Snag.Mark, FileExtract = null, CapturedImageInfo = null, Action = "ShowMark", SnagId = TreeId, SnagTempId = TreeIdTemp };
                Context.Bus.PointForNewSnag = Pin;

                GoToFiles(Context.Tr("Files", "Dateien", "Fichiers"), Context.Tr("Defects", "Mängel", "Défauts"));
            }
            else
            {
                // Jetzt untersuchen wir ob es ein Feld Char049 gibt das überhaupt einen Wert hält
                if (!String.IsNullOrWhiteSpace(Snag.Record.GetValueOrDefault<string>("Char049")))  // Dann ist eine Markierung vorhanden
                {
                    await MessageBox.ShowAsync("Auf dem Server ist eine Markierung für diesen Mangel vorhanden. " +
                              "In der App können Sie diese nicht anzeigen lassen," +
                              " da der App entsprechende Plan-Datei nicht vorliegt.\n" +
                              "Entweder wurde das Projektraum nicht vollständig synchronisiert oder es fehlen Ihnen" +
                              " die Zugriffsrechte auf diese Datei.",
                              "Markierung zeigen", "OK", "", true);
                }
                else
                {
                    string Zusatz = "Über den Menupunkt \"Markierung setzen\" des Menus rechts können Sie eine neue erstellen.\n" +
                              "Alternativ können Sie neue Mängel direkt aus einem Plan erzeugen indem Sie dort auf das Plus-Symbol klicken.";
                    // Without permission the hint on how to create a mark is replaced by a note
                    // that the user may not set marks.
                    if (!CanAddMark())
                    {
                        Zusatz = "\nSie haben keine Berechtigung um Markierung zu setzen.";
                    }
                    await MessageBox.ShowAsync("Es ist keine Markierung in diesem Mangel vorhanden. " + Zusatz,
                              "Markierung zeigen", "OK", "", true);
                }
            }
        }

        /// <summary>
        /// True only when the snag module is on, metadata exists, the user can add items and the
        /// field Char049 is editable. Example: Char049 present but read-only gives false, which
        /// disables "Set marking" and makes DoSetMark refuse a returned pin.
        /// </summary>
        private bool CanAddMark()
        {
            bool hasPermission = false;
            if (HPI.ModulMaengel && tree3Info != null)
            {
                if (tree3Info.UserCanAddItems)
                {
                    // The field name is matched case-insensitively, so "char049" counts as well.
                    Tree3Info.Field f = tree3Info.Fields.Where(f => f.Intern.Equals("Char049",StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (f != null)
                    {
                        if (f.Access == Tree3Info.Field.AccEnum.Editable)
                        {
                            hasPermission = true;
                        }
                    }
                }
            }
            return hasPermission;
        }

        // Nutzt die PointForNewSnag-Struktur im Bus um zu klären was es mit einem noch temporären Mangel zu tun hat bis er synchronisiert ist.
        // Diese Funktion tut folgendes:
        // prüft ob bereits Duplizierungsauftrag gestellt wurde wenn Action=SetNewMark gesetzt wurde und dieser Mangel eine Markierung zugewiesen werden muss. 
        // prüft ob bereits Duplizierungsauftrag gestellt wurde wenn Action=SetJumpToMark gesetzt wurde.
        public async void DoSetMark()
        {
            // zuerst prüfen wir unsere Berechtigungen ob wir Markierungen setzen dürfen
            bool canAddMark = CanAddMark();

            // Lade Mängel und ihre Markierung - relativ teuer
            if (ServerMarks == null)
            {
                // Normally already loaded by the constructor; this await runs only if ServerMarks
                // is still null.
                ServerMarks = await getMarks("server");
            }
            if (ServerMarks != null)
            {
                // Same test as in the constructor: local-only snags never count as marked on the
                // server.
                bool NoMarkOnServer = (Snag.IsLocalOnly || ServerMarks.Where(m => m.TreeId == Snag.TreeId.Value && m.FileId == m.SourceFileId).FirstOrDefault() == null);
          
                // Wir sind in diesem Reiter in dem ein Mangel bearbeitet wird - Ist dies der Vorgang in welchem in der Datei ein Objekt markiert worden ist
                // und damit die Markierung zugewiesen werden soll?
                // prüfen ob wir die Action "SetNewMark" ausführen müssten. Wenn NoMarkOnServer nur dann weil es sonst ja einen Mangel bereits auf dem Server gibt.
                if ((Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Action == "SetNewMark") && NoMarkOnServer)
                {
                    // The pin belongs to this snag if its negative SnagTempId has the absolute
                    // value of TemporaryRecordId, if SnagId equals TreeId, or if the pin asks for
                    // duplication. A null or non-negative SnagTempId maps to -1 in the temp-id
                    // comparison. Example: SnagTempId -5 and TemporaryRecordId 5 match.
                    if ((Snag.TemporaryRecordId != null && Snag.TemporaryRecordId == (Context.Bus.PointForNewSnag.SnagTempId != null && Context.Bus.PointForNewSnag.SnagTempId < 0 ? Math.Abs(Context.Bus.PointForNewSnag.SnagTempId.Value) : -1)) ||
                        (Snag.TreeId != null && Snag.TreeId == Context.Bus.PointForNewSnag.SnagId) ||
                        (Context.Bus.PointForNewSnag.DoDuplicate))
                    {
                        // Hier müssen wir dann den neu zu ergänzenden Mark zuweisen
                        if (canAddMark)
                        {
                            // The returned mark's TreeId is rewritten with the same sign
                            // convention SetMark uses: a local snag with temporary id 5 gets -5, a
                            // synced snag its TreeId.
                            RenderingInfoExt NewMark = Context.Bus.PointForNewSnag.Renderinginfo;
                            // auf die TreeId bzw Temporary Record Id achten
                            if (Snag.IsLocalOnly)
                            {
                                NewMark.TreeId = (int)Snag.TemporaryRecordId * -1;
                            }
                            else
                            {
                                NewMark.TreeId = (int)Snag.TreeId;
                            }
                            // An existing mark is kept; the new one is only used when the snag has
                            // none.
                            if (Snag.Mark == null)
                            {
                                Snag.Mark = NewMark;
                            }

                            // Clearing the pin stops another edit view model from taking it again;
                            // without permission the pin stays on the bus.
                            Context.Bus.PointForNewSnag = null;
                        }
                        else 
                        {
                            await MessageBox.ShowAsync("Sie haben keine Berechtigung um Markierung zu setzen.", "Markierung", "OK", "", true);
                        }

                        // nachdem die Werte nun gesetzt worden sind setzen wir den Titel neu
                        setTitle();
                    }

                }
            }
            // Sind wir im Duplizierungsfall?
            if (Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Action == "SetJumpToMark")
            {
                // For a duplication the action is changed to "SetMarkAfterDuplicate" and a Click
                // on the duplicate button is raised, which runs DuplicateRecord. Since DoDuplicate
                // is set, DuplicateRecordFunc skips the confirmation dialog and the DoBack call,
                // showing at most the photo note.
                if (Context.Bus.PointForNewSnag.DoDuplicate)
                {
                    // Jetzt veranlassen wir die Duplizierung des Mangels nach click, der dann die übliche duplizierung
                    // des Mangels triggern wird
                    if (canAddMark)
                    {
                        Context.Bus.PointForNewSnag.Action = "SetMarkAfterDuplicate";
                        buttonDuplicate.raiseClick();
                    }
                    else 
                    {
                        await MessageBox.ShowAsync("Sie haben keine Berechtigung um Markierung zu setzen.", "Markierung", "OK", "", true);
                    }
                }
                else 
                {
                    // A jump without duplication needs nothing more here, so the pin is dropped.
                    Context.Bus.PointForNewSnag = null;
                }
            }
        }
        /// <summary>
        /// Removes only the local mark and any pending pin; setTitle then lets the buttons be
        /// rebuilt without it.
        /// </summary>
        private async void ButtonDeleteMarking_Click(object sender, EventArgs e)
        {
            Snag.Mark = null;
            Context.Bus.PointForNewSnag = null;
            setTitle();
            await MessageBox.ShowAsync("Die Markierung in diesem Mangel wurde gelöscht."
             , "Markierung gelöscht", "OK", "", true);
        }


        /// <summary>
        /// Uses the first empty image slot among the fields Int001, Int003, Int007 and Int008
        /// (case-insensitive), in ValuesInternal order. The captured plan section goes into that
        /// slot, and the file extract and image info are written to SnagLocalizationStore inside
        /// one database transaction.
        /// </summary>
        private async void buttonMark_Click(object sender, EventArgs e)
        {
            // sucht den ersten freien Bildplatzhalter
            ImageEditViewModel tmp = ValuesInternal.Where(vm => vm is ImageEditViewModel).Cast<ImageEditViewModel>().Where(im => new string[] { "Int001", "Int003", "Int007", "Int008" }.Contains(im.TreeValue.FieldInfo.Intern, StringComparer.InvariantCultureIgnoreCase)).Where(vm => vm.Value == null).FirstOrDefault();

            if (tmp == null)
            {
                await MessageBox.ShowAsync("Es ist kein weiterer Bildplatzhalter verfügbar.",
                    "Planausschnitt erstellen", "OK", "", true);
            }
            else
            {
                try
                {
                    GoToFiles(Context.Tr("Files", "Dateien", "Fichiers"), Context.Tr("Defects", "Mängel", "Défauts"));

                    // Waits until the files tab hands back a result; if the jump is cancelled, the
                    // TaskCanceledException handler below runs.
                    var result = await Context.Bus.JumpToAsync<SnagsContainerViewModel, FileTreeContainerViewModel>();


                    var cii = result.CapturedImageInfo;

                    // Set picture to image placeholder
                    tmp.Value = cii;

                    // store result
                    IDatabase db = await Context.DataSource.OpenDatabaseAsync();

                    db.BeginTransaction();

                    SnagLocalizationStore store = new SnagLocalizationStore(db, Context.Serializer);
                    // After this await the method may continue on a thread-pool thread because of
                    // ConfigureAwait(false); only the commit follows.
                    await store.InsertAsync(DateTimeOffset.Now, result.FileExtract, cii)
                               .ConfigureAwait(false);

                    await db.CommitAsync();



                }
                catch (TaskCanceledException)
                {
                    // Cancels the pending jump on the bus so the file tree side stops waiting for
                    // a result.
                    Context.Bus.Cancel<SnagsContainerViewModel, FileTreeContainerViewModel>();
                }
            }

        }

        /// <summary>
        /// Rebuilds every field view model from the snag; IsWaiting is set for the duration and
        /// reset in finally even if building throws.
        /// </summary>
        private void Initialize(
            AppContext context,

            SnagRecord snag,

            RoomInfo roomInfo,

            bool isEnabledSnagFeedback,

            bool isSnagUserRolle,

            UserItem[] allUsers)
        {
            IsWaiting = true;

            // Two filtered views of the same list: Values drops the single ImageEditViewModel
            // entries because their container shows them, while ValuesInternal drops the container
            // but keeps the single images for buttonMark_Click.
            try
            {
                // Werte in viewmodel ist das was den hauptvorrat darstellt...
                ViewModels = GetFieldViewModels(context, snag, roomInfo, isEnabledSnagFeedback, isSnagUserRolle, allUsers);

                // Hier wird ImageEditViewModel aus dem bindungsfähigen Wert herausgefiltert
                Values = new BindableCollection<EditViewModelBase>(ViewModels.Where(o => !(o is ImageEditViewModel)));
                
                // dies ist ein davon abgeleitete interne Information  
                ValuesInternal = new List<EditViewModelBase>(ViewModels.Where(o => !(o is ImagesEditViewModel)));
            }
            finally
            {
                IsWaiting = false;
            }
        }

        /// <summary>
        /// Taps the first image slot without an ImageUri in the first image container; when every
        /// slot is filled or there is no container, nothing happens.
        /// </summary>
        public void openCamera()
        {
            var element = ViewModels.Where(o => o is ImagesEditViewModel).FirstOrDefault();
            if (element != null)
            {
                var im = ((ImagesEditViewModel)element).Images.Where(i => i.ImageUri == null).FirstOrDefault();
                if (im != null)
                {
                    im.Tap();
                }
            }
        }

        /// <summary>
        /// Asks for confirmation, copies the newest snag's values into this one, then rebuilds the
        /// fields so they show the copied values.
        /// </summary>
        private async void buttonTake_Click(object sender, EventArgs e)
        {
            var res = await MessageBox.ShowAsync("Werte vom neuesten Mangel übernehmen?",
                                           "Bestätigung", "OK", "Abbrechen", true);

            if (res == MessageBoxResult.OK)
            {
                await applyRecentValues(Snag);
                RefreshSnag();
            }
        }

        /// <summary>
        /// The snag is reset first so the rebuilt view models read its stored values. Users, the
        /// four autocomplete lists and the feedback and role flags are queried again before
        /// Initialize, because GetFieldViewModels reads the list fields at build time.
        /// </summary>
        private async void RefreshSnag()
        {
            await Snag.ResetAsync();

            // Neu aus DB abfragen
            var usersInfo = await Context.DataSource.GetUsersInfo();
            var allUsers = usersInfo.Users;
            
            NameCollection = await getCollection("Name");
            NameShortCollection = await getCollection("NameShort");
            RemarksCollection = await getCollection("Remarks");
            LocationCollection = await getCollection("Location");
            Initialize(
                Context, Snag, RoomInfo,
                await Context.DataSource.IsSnagFeedbackEnabledAsync(),
                await Context.DataSource.IsSnagUserRolleAsync(),
                allUsers);
        }

        /// <summary>
        /// Builds the fields in display order. Each field is skipped when its Access is Denied, and
        /// some also need FieldExists. Most fields are editable only when Access is Editable and
        /// not (snag-user role and synced); note that (!a || (a &amp;&amp; !b)) equals !(a
        /// &amp;&amp; b).
        /// </summary>
        private List<EditViewModelBase> GetFieldViewModels(
            AppContext context,
            SnagRecord snag,

            RoomInfo roomInfo,

            bool isEnabledSnagFeedback,

            bool isSnagUserRolle,

            UserItem[] allUsers)
        {
            List<EditViewModelBase> viewModels = new List<EditViewModelBase>();

            if (snag.InternalId.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
            {
                // Passing true makes the internal id always read-only; other text fields pass
                // their read-only condition in the same position.
                viewModels.Add(new TextEditViewModel(snag.InternalId, true, "Neu"));
            }

            // Ab hier Feld STATUS
            if (snag.Status.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
            {
                // Inserting at 0 reverses the option order, but the OrderBy below sorts by Name
                // anyway, so the picker lists options alphabetically by title. Status gets no "Not
                // selected" entry, so a value must be picked from the options.
                List<UserItem> Firmen = new List<UserItem>();
                foreach (Pair p in snag.Status.FieldInfo.GetOptions())
                {
                    Firmen.Insert(0, new UserItem { Id = p.Id, Level = 0, Name = p.Title, Role = "", ShortName = p.Title, IsFirma = true });
                }

                Firmen = Firmen.OrderBy(u => u.Name).ToList();

                UserInfo StatusUI = new UserInfo { Users = Firmen.ToArray() };
                viewModels.Add(new TreeMemberEditViewModel(
                    context, snag.Status, gcn, StatusUI, GetMemberPickerViewModel, snag.Status.Label
                    )
                {
                    Value = snag.Status.Value,
                    IsEnabled = MemberPickerViewModelBase.IsValidUserInfo(StatusUI) &&
                                        snag.Status.FieldInfo.Access == Tree3Info.Field.AccEnum.Editable &&
                                        (!isSnagUserRolle || (isSnagUserRolle && !snag.Synced))
                });
            }

            // Ab hier SCHWERE
            if (snag.Type.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
            {
                // Built like the status list: options sorted by title, with no "Not selected"
                // entry.
                List<UserItem> Firmen = new List<UserItem>();
                foreach (Pair p in snag.Type.FieldInfo.GetOptions())
                {
                    Firmen.Insert(0, new UserItem { Id = p.Id, Level = 0, Name = p.Title, Role = "", ShortName = p.Title, IsFirma = true });
                }

                Firmen = Firmen.OrderBy(u => u.Name).ToList();

                UserInfo TypUI = new UserInfo { Users = Firmen.ToArray() };
                viewModels.Add(new TreeMemberEditViewModel(
                    context, snag.Type, gcn, TypUI, GetMemberPickerViewModel, snag.Type.Label
                    )
                {
                    Value = snag.Type.Value,
                    IsEnabled = MemberPickerViewModelBase.IsValidUserInfo(TypUI) &&
                                        snag.Type.FieldInfo.Access == Tree3Info.Field.AccEnum.Editable &&
                                        (!isSnagUserRolle || (isSnagUserRolle && !snag.Synced))
                });
            }

            /// Ab hier PRIORITÄT
            if (snag.FieldExists("Char020") &&
                       snag.Priority.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
            {
                // Priority is only shown when field Char020 exists in the record.
                List<UserItem> Firmen = new List<UserItem>();
                foreach (Pair p in snag.Priority.FieldInfo.GetOptions())
                {
                    Firmen.Insert(0, new UserItem { Id = p.Id, Level = 0, Name = p.Title, Role = "", ShortName = p.Title, IsFirma = true });
                }

                Firmen = Firmen.OrderBy(u => u.Name).ToList();

                // Inserted after sorting, so "Not selected" with Id 0 always stays first.
                Firmen.Insert(0, new UserItem { Id = 0, Level = 0, Name = context.Tr("Not selected","Keine Auswahl","Pas de choix"), Role = "", ShortName = context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), IsFirma = true });

                UserInfo PriorityUI = new UserInfo { Users = Firmen.ToArray() };
                // The caption here comes from FieldInfo.Head, not from the value's Label.
                viewModels.Add(new TreeMemberEditViewModel(
                    context, snag.Priority, gcn, PriorityUI, GetMemberPickerViewModel, snag.Priority.FieldInfo.Head
                    )
                {
                    Value = snag.Priority.Value,
                    IsEnabled = MemberPickerViewModelBase.IsValidUserInfo(PriorityUI) &&
                                     snag.Priority.FieldInfo.Access == Tree3Info.Field.AccEnum.Editable &&
                                        (!isSnagUserRolle || (isSnagUserRolle && !snag.Synced))
                });
            }

            // Ab hier Raum
            if (snag.RoomId.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
            {
                // Enabled depends on valid room info and the role rule, not on the field's Access
                // being Editable.
                viewModels.Add(new TreeRoomEditViewModel(
                                snag.RoomId,
                                gcn,
                                roomInfo, GetRoomPickerViewModel)
                {
                    Value = snag.RoomId.Value,
                    IsEnabled =
                        RoomPickerViewModelBase.IsValidRoomInfo(roomInfo) &&
                        (!isSnagUserRolle || (isSnagUserRolle && !snag.Synced))
                });
            }

            // Hinweis zum Ort
            if (snag.HintLocation.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
            {
                // With autocomplete active the location text offers suggestions from
                // LocationCollection; otherwise a plain text field is used with the same read-only
                // rule.
                if (State.AutocompleteActive)
                {
                    viewModels.Add(new TextAutocompleteEditViewModel(
                           snag.HintLocation,
                           snag.HintLocation.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable || (isSnagUserRolle && snag.Synced),
                           null,
                           LocationCollection));
                }
                else
                {
                    viewModels.Add(new TextEditViewModel(
                                snag.HintLocation,
                                snag.HintLocation.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable || (isSnagUserRolle && snag.Synced),
                                null));
                }
            }


            // Ab hier LIABLE_MEMBER
            if (snag.LiableMemberId.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
            {
                // Builds the person list: users from allUsers whose Id is among the field's
                // options, plus option entries with no matching user as company items. Example:
                // options {3, 9} and allUsers containing only 3 give user 3 and a company item for
                // 9 from its option title, then sorted by name with "Not selected" (Id 0) on top.
                var mIds = Tree3Extensions.GetOptions(snag.LiableMemberId.FieldInfo).Select(p => p.Id).ToHashSet();
                var users = allUsers.Where(u => mIds.Contains(u.Id)).ToList();

                var userIds = users.Select(u => u.Id).ToHashSet();
                var userIdsOutOfList = mIds.Where(m => !userIds.Contains(m)).ToHashSet();

                foreach (Pair p in Tree3Extensions.GetOptions(snag.LiableMemberId.FieldInfo).Where(l => userIdsOutOfList.Contains(l.Id)).ToList())
                {
                    users.Insert(0, new UserItem { Id = p.Id, Level = 0, Name = p.Title, Role = "", ShortName = p.Title, IsFirma = true });
                }

                users = users.OrderBy(u => u.Name).ToList();

                users.Insert(0, new UserItem { Id = 0, Level = 0, Name = context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), Role = "", ShortName = context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), IsFirma = true });

                UserInfo PersonUI = new UserInfo { Users = users.ToArray() };
                viewModels.Add(new TreeMemberEditViewModel(
                    context, snag.LiableMemberId, gcn, PersonUI, GetMemberPickerViewModel, snag.LiableMemberId.Label
                    )
                {
                    Value = snag.LiableMemberId.Value,
                    IsEnabled = MemberPickerViewModelBase.IsValidUserInfo(PersonUI) &&
                                        snag.LiableMemberId.FieldInfo.Access == Tree3Info.Field.AccEnum.Editable &&
                                        (!isSnagUserRolle || (isSnagUserRolle && !snag.Synced))
                });
            }

            /*  Ab hier ist Initial Deadline
            * 
            * Vorgabewert: heute in zwei Wochen
            * */
            {
                // The default deadline is the date part of UTC now plus 14 days; for example 23:30
                // UTC on one day gives midnight of the day two weeks later.
                DateTime today = DateTime.UtcNow;
                DateTime twoWeeksLater = today.AddDays(14);
                DateTime dat = twoWeeksLater.Date;

                // Read from the instance field Snag, which is the same record as the snag
                // parameter in every call made here.
                DateTime? mangelDead = Snag.CurrentDeadline.Value;
                if (snag.InitialDeadline.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    // Editable when there is no current deadline or it is not after the initial
                    // one; the snag-user-role clause here narrows the condition as elsewhere.
                    bool enabled = ((mangelDead == null || (mangelDead != null && mangelDead <= Snag.InitialDeadline.Value)) &&
                        !(isSnagUserRolle && snag.Synced));
                    // The reason is set exactly when the editable test above fails on the deadline
                    // part. Example: initial deadline on day 10 and current deadline on day 17
                    // disables the field with the note that an extension was already set. A null
                    // initial deadline with a non-null current one also counts, since the nullable
                    // comparison is false.
                    string reason = "";

                    if (!(mangelDead == null || (mangelDead != null && mangelDead <= Snag.InitialDeadline.Value)))
                    {
                        reason = "Es wurde bereits eine Nachfrist gesetzt";
                    }

                    // Keeps a stored initial deadline; otherwise proposes the two-week default
                    // unless the field is ReadOnly, in which case it stays null.
                    viewModels.Add(new DateEditViewModel(
                            snag.InitialDeadline, enabled, reason)
                    {
                        Value = snag.InitialDeadline.Value ?? (snag.InitialDeadline.FieldInfo.Access != Tree3Info.Field.AccEnum.ReadOnly ? (DateTime?)dat : null)
                    });
                }

                // Ab hier Ersteller (MEMBER_ID)
                if (snag.FieldExists("Int002") &&
                    snag.CreatorMemberId.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    // The creator is only shown when it has a value, and its enabled state depends
                    // on Access alone, without the role rule.
                    if (snag.CreatorMemberId.Value != null)
                    {
                        var mIds = Tree3Extensions.GetOptions(snag.CreatorMemberId.FieldInfo).Select(p => p.Id).ToHashSet();
                        var users = allUsers.Where(u => mIds.Contains(u.Id)).ToList();

                        var userIds = users.Select(u => u.Id).ToHashSet();
                        var userIdsOutOfList = mIds.Where(m => !userIds.Contains(m)).ToHashSet();

                        foreach (Pair p in Tree3Extensions.GetOptions(snag.CreatorMemberId.FieldInfo).Where(l => userIdsOutOfList.Contains(l.Id)).ToList())
                        {
                            users.Insert(0, new UserItem { Id = p.Id, Level = 0, Name = p.Title, Role = "", ShortName = p.Title, IsFirma = true });
                        }

                        users = users.OrderBy(u => u.Name).ToList();

                        users.Insert(0, new UserItem { Id = 0, Level = 0, Name = context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), Role = "", ShortName = context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), IsFirma = true });

                        UserInfo PersonUI = new UserInfo { Users = users.ToArray() };

                        viewModels.Add(new TreeMemberEditViewModel(
                            context, snag.CreatorMemberId, gcn, PersonUI, GetMemberPickerViewModel, snag.CreatorMemberId.Label
                            )
                        {
                            Value = snag.CreatorMemberId.Value,
                            IsEnabled = snag.CreatorMemberId.FieldInfo.Access == Tree3Info.Field.AccEnum.Editable
                        });
                    }
                }

                
                // Short name: autocomplete from NameShortCollection when active, plain text
                // otherwise, both with the usual read-only rule.
                if (snag.NameShort.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    if (State.AutocompleteActive)
                    {
                        viewModels.Add(new TextAutocompleteEditViewModel(
                            snag.NameShort,
                            snag.NameShort.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable || (isSnagUserRolle && snag.Synced),
                            null,
                            NameShortCollection));
                    }
                    else
                    {
                        viewModels.Add(new TextEditViewModel(
                            snag.NameShort,
                            snag.NameShort.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable || (isSnagUserRolle && snag.Synced),
                            null));
                    }
                }

                // Ab hier NAME
                if (snag.Name.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    // The name wraps over several lines in both variants.
                    if (State.AutocompleteActive)
                    {
                        viewModels.Add(new TextAutocompleteEditViewModel(
                               snag.Name,
                               snag.Name.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable || (isSnagUserRolle && snag.Synced),
                               null,
                               NameCollection)
                        {
                            Wrapping = TextWrapping.Wrap
                        });
                    }
                    else
                    {
                        viewModels.Add(new TextEditViewModel(
                                                    snag.Name,
                                                    snag.Name.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable || (isSnagUserRolle && snag.Synced),
                                                    null)
                        {
                            Wrapping = TextWrapping.Wrap
                        });
                    }
                }

                // Ab hier ARBEIT
                if (snag.Remarks.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    // Remarks use RemarksCollection for suggestions and wrap like the name.
                    if (State.AutocompleteActive)
                    {
                        viewModels.Add(new TextAutocompleteEditViewModel(
                                snag.Remarks,
                                snag.Remarks.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable || (isSnagUserRolle && snag.Synced),
                                null,
                                RemarksCollection)
                        {
                            Wrapping = TextWrapping.Wrap
                        });
                    }
                    else
                    {
                        viewModels.Add(new TextEditViewModel(
                                    snag.Remarks,
                                    snag.Remarks.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable || (isSnagUserRolle && snag.Synced),
                                    null)
                        {
                            Wrapping = TextWrapping.Wrap
                        });
                    }
                }

                // Ab hier KOSTEN_GRUPPE
                if (snag.FieldExists("Char021") &&
                   snag.CostsCats.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    // Cost group appears only when field Char021 exists; its list is sorted with
                    // "Not selected" on top.
                    List<UserItem> Firmen = new List<UserItem>();
                    foreach (Pair p in snag.CostsCats.FieldInfo.GetOptions())
                    {
                        Firmen.Insert(0, 
                            new UserItem { 
                                Id = p.Id, 
                                Level = 0, 
                                Name = p.Title,
                                Role = "", 
                                ShortName = p.Title, 
                                IsFirma = true,
                            });
                    }

                    Firmen = Firmen.OrderBy(u => u.Name).ToList();

                    Firmen.Insert(0, new UserItem { Id = 0, Level = 0, Name = context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), Role = "", ShortName = context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), IsFirma = true });

                    UserInfo CostsCatsUI = new UserInfo { Users = Firmen.ToArray() };

                    viewModels.Add(new TreeMemberEditViewModel(
                        context, snag.CostsCats, gcn, CostsCatsUI, GetMemberPickerViewModel, snag.CostsCats.FieldInfo.Head
                        )
                    {
                        Value = snag.CostsCats.Value,
                        IsEnabled = MemberPickerViewModelBase.IsValidUserInfo(CostsCatsUI) &&
                                     snag.CostsCats.FieldInfo.Access == Tree3Info.Field.AccEnum.Editable &&
                                        (!isSnagUserRolle || (isSnagUserRolle && !snag.Synced))
                    });
                }

                // Ab hier COSTS
                if (snag.FieldExists("Real001") &&
                  snag.Costs.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    // Costs are read-only unless Access is Editable; the role rule is not applied
                    // to this field.
                    viewModels.Add(new NumberEditViewModel(
                        snag.Costs, snag.Costs.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable, null));
                }

                // Ab hier TRADE
                if (snag.FieldExists("Char140") &&
                   snag.Gewerk.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    // Trade appears only when field Char140 exists, built like the cost group.
                    List<UserItem> Firmen = new List<UserItem>();
                    foreach (Pair p in snag.Gewerk.FieldInfo.GetOptions())
                    {
                        Firmen.Insert(0, new UserItem { Id = p.Id, Level = 0, Name = p.Title, Role = "", ShortName = p.Title, IsFirma = true });
                    }

                    Firmen = Firmen.OrderBy(u => u.Name).ToList();

                    Firmen.Insert(0, new UserItem { Id = 0, Level = 0, Name = context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), Role = "", ShortName = context.Tr("Not selected", "Keine Auswahl", "Pas de choix"), IsFirma = true });

                    UserInfo GewerkUI = new UserInfo { Users = Firmen.ToArray() };

                    viewModels.Add(new TreeMemberEditViewModel(
                        context, snag.Gewerk, gcn, GewerkUI, GetMemberPickerViewModel, snag.Gewerk.FieldInfo.Head
                        )
                    {
                        Value = snag.Gewerk.Value,
                        IsEnabled = MemberPickerViewModelBase.IsValidUserInfo(GewerkUI) &&
                                     snag.Gewerk.FieldInfo.Access == Tree3Info.Field.AccEnum.Editable &&
                                        (!isSnagUserRolle || (isSnagUserRolle && !snag.Synced))
                    });
                }

                // Fotos
                List<Tree3Value<ImageInfo>> views = new List<Tree3Value<ImageInfo>>();

                // Collects up to four image fields; denied ones are left out, so the container may
                // get fewer slots or none.
                if (snag.Image1.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    views.Add(snag.Image1);
                }

                if (snag.Image2.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    views.Add(snag.Image2);
                }

                if (snag.Image3.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    views.Add(snag.Image3);
                }

                if (snag.Image4.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                {
                    views.Add(snag.Image4);
                }
                ImagesEditViewModel imagesEditViewModel;
                BindableCollection<ImageEditViewModel> images;
                // The container is always added, even with no visible image fields, and its single
                // images are appended after it so they end up in ViewModels and ValuesInternal.
                imagesEditViewModel = new ImagesEditViewModel(
                    gcn, views, context, snag, isSnagUserRolle)
                {
                    // Eigene Text-Übersetzung für Bilder die es hier (im Mangel) noch nicht gibt
                    Label = context.Tr("Photos", "Bilder", "Photos")
                };

                viewModels.Add(imagesEditViewModel);

                images = imagesEditViewModel.Images;
                viewModels.AddRange(images);

                // The inline duplicate row gets the same duplicate and settings functions as the
                // application-bar buttons; tree3Info is read here without a null test.
                if (tree3Info.UserCanAddItems)
                {
                    viewModels.Add(new DuplicateSnagViewModel(context, null, DuplicateRecordFunc, DuplicateRecordSettingsFunc));
                }

                // Feedbacks - es gibt Vorgaben und es gibt entscheidungssetzungen
                if (isEnabledSnagFeedback && !snag.IsLocalOnly)
                {
                    // Titel nur wenn wir auch etwas angeben wollen/müssen
                    if (snag.FeedbackTitle.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                    {
                        // The feedback block is only built for snags that exist on the server with
                        // feedback enabled; the title becomes a section header.
                        viewModels.Add(new SectionViewModel(
                                snag.FeedbackTitle, false, ""));
                    }



                    // nur Dann Eingabe rund um Retourkutsche wenn man Zuständig ist
                    bool isReadOnly = snag.FeedbackTyp.FieldInfo.IsReadOnlyWhenNotAssignedToSelf && !IsAssignedToSelf(snag);
                    // isReadOnly is true when the field is marked read-only for others and the
                    // user is not the liable member. Example: LiableMemberId 12 and HPI.MemberId
                    // 12 keep the choice editable under the other conditions.
                    if (snag.FeedbackTyp.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                    {
                        viewModels.Add(new SingleSelectionEditViewModel(
                                    context,
                                    snag.FeedbackTyp,
                                    snag.FeedbackTyp.FieldInfo.GetOptions(),
                                    false,
                                    snag.FeedbackTyp.FieldInfo.Access == Tree3Info.Field.AccEnum.Editable &&
                                        (!isSnagUserRolle || (isSnagUserRolle && !snag.Synced)) && !isReadOnly
                                        )
                        {

                        });
                    }

                    // Feedback photos are shown only when both feedback image fields are visible;
                    // the container also learns whether the snag is assigned to the user.
                    if (snag.FeedbackImage1.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied
                     && snag.FeedbackImage2.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                    {
                        Tree3Value<ImageInfo>[] fvw = new Tree3Value<ImageInfo>[] {
                            snag.FeedbackImage1,
                            snag.FeedbackImage2
                        };

                        ImagesFeedbackEditViewModel imagesFeedbackEditViewModel;
                        BindableCollection<ImageEditViewModel> imagesFeedback;

                        imagesFeedbackEditViewModel = new ImagesFeedbackEditViewModel(
                            gcn, fvw, context, snag, isSnagUserRolle, IsAssignedToSelf(snag))
                        {
                            // Eigene Text-Übersetzung für Bilder die es hier (im Mangel) noch nicht gibt
                            Label = context.Tr("Feedback photos", "Rückmeldung Bilder", "Retour photos")
                        };

                        viewModels.Add(imagesFeedbackEditViewModel);

                        imagesFeedback = imagesFeedbackEditViewModel.Images;

                        viewModels.AddRange(imagesFeedback);

                    }


                    // Feedback comment uses the common read-only rule and wraps.
                    if (snag.FeedbackComment.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                    {
                        viewModels.Add(new TextEditViewModel(
                                snag.FeedbackComment,
                                            snag.FeedbackComment.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable || (isSnagUserRolle && snag.Synced),
                                            null)
                        {
                            Wrapping = TextWrapping.Wrap
                        });
                    }

                    // The HTML feedback content follows the same read-only rule as the comment.
                    if (snag.FeedbackHtmlContent.FieldInfo.Access != Tree3Info.Field.AccEnum.Denied)
                    {
                        viewModels.Add(new TextHtmlViewModel(
                               snag.FeedbackHtmlContent,
                                           snag.FeedbackHtmlContent.FieldInfo.Access != Tree3Info.Field.AccEnum.Editable || (isSnagUserRolle && snag.Synced),
                                           null)
                        {
                            Wrapping = TextWrapping.Wrap
                        });
                    }
                }

                // GPS-Koordinaten
                if (snag.FieldExists("Char024"))
                {
                    // GPS-Daten sind in der Wertebelegung und die View muss konfiguriert werden 
                    // und wir bekommen die Berechtigung konfiguriert in entsprechenden Daten
                    if(snag.Coordinate.FieldInfo.Access == Tree3Info.Field.AccEnum.Editable && 
                        Context.State.CaptureGpsData )
                    {
                        // Es ist einer CoreService des Utility Frameworks aufzufangen und in eine Message zu wandeln oder ein leer-String
                        var gpsInfo = Mvx.Resolve<IDialogService>().isGPSServiceAvailable(Context);
                        // The GPS field appears only when Char024 exists, the coordinate is
                        // editable and GPS capture is switched on; any message from the
                        // availability check is shown before the field is added.
                        if (!String.IsNullOrEmpty(gpsInfo.Message))
                            System.Windows.MessageBox.Show(gpsInfo.Message);

                        // instantiate view
                        viewModels.Add(new Torbeno.Mobile.ViewModels.Tree3.GeoCoordinateEditViewModel(snag,
                            Context.State.CaptureGpsData // States/CaptureGpsData informiert darüber wie die Appparameter stehen
                            ));
                    } else if(snag.Coordinate.Value == null)
                    {
                        // Zeige nichts an
                        new Torbeno.Mobile.ViewModels.Tree3.GeoCoordinateEditViewModel(snag, false);
                    }
                }

                // The list order here is the order in which the fields are displayed.
                return viewModels;
            }
        }

        /// <summary>
        /// True only when a liable member is set and equals HPI.MemberId; a null liable member
        /// gives false.
        /// </summary>
        public bool IsAssignedToSelf(SnagRecord snag)
        {
            var liableMember = snag.LiableMemberId;
            int mId = HPI.MemberId;
            if (liableMember.Value != null) { 
                return liableMember.Value == mId;
            }
            return false;
        }
        
        private async Task<bool> GetIsEnabledSnagFeedback()
        {
            return await Context.DataSource.IsSnagFeedbackEnabledAsync();
        }

        private async Task<bool> GetIsSnagUserRolle()
        {
            return await Context.DataSource.IsSnagUserRolleAsync();
        }


        /// <summary>
        /// Checked on OK button clicked.
        /// </summary>
        /// <returns></returns>
        private async Task<bool> RequiredCheckPassed()
        {
            // Hier verzichten wir auf Sicherungsvorgänge
            return true;
        }

        private async Task<bool> RequiredCheckOK()
        {
            return true;
        }

        

        /// <summary>
        /// Navigates back when RequiredCheckPassed reports true, which it does unconditionally.
        /// </summary>
        public async void CheckReqiredFieldsAndGoBack()
        {
            var ok = await this.RequiredCheckPassed();

            if (ok)
            {
                gcn.GoBack();
            }
        }

        /// <summary>
        /// Searches every public property of SnagRecord for a value equal to treeValue and returns
        /// that value; with no match it throws ArgumentException.
        /// </summary>
        private static object GetTreeValue(SnagRecord snag, object treeValue)
        {
            foreach (var prop in typeof(SnagRecord).GetProperties())
            {
                object value = prop.GetValue(snag);

                if (value != null && value.Equals(treeValue))
                {
                    return value;
                }
            }

            throw new ArgumentException();
        }

        #endregion

        #region commands

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                //Destroy buttons
                buttonDelete.Click -= this.DeleteLocalRecord;
                buttonDuplicate.Click -= this.DuplicateRecord;
                buttonDuplicateSettings.Click -= this.DuplicateRecordSettings;

                buttonMark.Click -= this.buttonMark_Click;


                // Called only on the disposing path.
                GC.SuppressFinalize(this);
            }
        }
        #endregion

        #region ILeave - gets called when switching between viewmodels
        /// <summary>
        /// The invisible argument is not read; flashRow is started on the thread pool and not
        /// awaited.
        /// </summary>
        void ILeave.Leave(bool invisible)
        {
            //Flash last touched row
            System.Threading.Tasks.Task.Run(flashRow);
        }
        #endregion

        #region helpers

        /// <summary>
        /// Only records never synced can be deleted. After confirmation the screen navigates back
        /// before the delete callback runs, so the editor is no longer shown when the record
        /// disappears; synced records only get a message.
        /// </summary>
        private async void DeleteLocalRecord(object sender,EventArgs e)
        {
            if (Snag.IsLocalOnly)
            {
                
                var response = await MessageBox.ShowAsync(Context.Tr(
                               "Please confirm the deletion with OK",
                               "Bitte bestätigen Sie das Löschen mit OK",
                               "Veuillez confirmer la suppression avec OK"),
                              Context.Tr("Delete dataset", "Datensatz löschen", "Supprimer l'ensemble de données"),
                              "OK", Context.Tr("Cancel", "Abbrechen", "Annuler"), true);

                if (response == MessageBoxResult.OK)
                {
                    if (delete != null)
                    {
                        gcn.GoBack();
                        await delete(Snag);
                    }
                }
            }
            else 
            { 
                MessageBox.Show("Synchronisierte Mängel können nicht gelöscht werden."); 
            }
        }

        /// <summary>
        /// Runs the shared duplicate logic when RequiredCheckOK reports true; otherwise it shows a
        /// message about the missing room.
        /// </summary>
        private async void DuplicateRecord(object sender,EventArgs e)
        {
            bool ok = await RequiredCheckOK();
            if (ok)
            {
                await DuplicateRecordFunc(sender, e);
            }
            else 
            {
                await MessageBox.ShowAsync("Einträge ohne zugewiesenen Raum können nicht dupliziert werden.", "Raumauswahl wurde nicht getroffen", "OK", "", true);
            }
        }

        /// <summary>
        /// Builds a photo warning for synced snags, cleared again when State.Duplicate_Fotos is
        /// off. With Duplicate_Confirmation on and no duplicating pin the user confirms a combined
        /// question; otherwise only a non-empty photo note is shown. Example: a synced snag with
        /// Duplicate_Fotos on, reached from DoSetMark, shows just the photo note.
        /// </summary>
        private async Task DuplicateRecordFunc(object sender, EventArgs e)
        {
            string photoNote = "";
            if (!Snag.IsLocalOnly)
                photoNote = "ACHTUNG! Bilder in bereits synchronisierten Mängeln können nicht dupliziert werden.";

            if (State != null && !State.Duplicate_Fotos)
                photoNote = "";

            // Teste ob wir im direkten Nachgang auf die Eingabemaske gesprungen sind und daher das Duplizieren hier anklicken sollen
            // In diesem Fall wollen wir nicht abgefragt werden da die Nutzer schon das Duplizieren in der Eingabemaske bestätigt haben
            if (Context.State.Duplicate_Confirmation &&
                (Context.Bus.PointForNewSnag == null || !Context.Bus.PointForNewSnag.DoDuplicate))
            {
                var response = await MessageBox.ShowAsync(Context.Tr("Should a new data record be created on this basis?",
                                            "Soll ein neuer Datensatz auf dieser Basis erzeugt werden?",
                                            "Un nouvel enregistrement de données devrait-il être créé sur cette base?")
                                            + (!String.IsNullOrWhiteSpace(photoNote) ? "\n" : "") + photoNote,
                                           Context.Tr("Duplicate record", "Datensatz duplizieren", "Dupliquer l'enregistrement"),
                                           "OK", Context.Tr("Cancel", "Abbrechen", "Annuler"), true);



                if (response == MessageBoxResult.OK)
                {
                    if (duplicate != null)
                    {
                        // Navigates back before duplicating, as on the other path.
                        gcn.DoBack();
                        await duplicate(Snag , Context.State);
                    }
                }
            }
            else
            {
                // Hier wird eine Sonderlocke für die neue Settingsmöglichkeit eingebaut.
                if (duplicate != null)
                {
	                // Starts as OK so that without a photo note the duplication goes ahead without
	                // any dialog.
	                MessageBoxResult response = MessageBoxResult.OK;

	                if (!String.IsNullOrWhiteSpace(photoNote)) {
		                response = await MessageBox.ShowAsync(photoNote,
			                                                  Context.Tr("Duplicate record", "Datensatz duplizieren", "Dupliquer l'enregistrement"),
			                                                  "OK", Context.Tr("Cancel", "Abbrechen", "Annuler"), true);
	                }

	                if (response == MessageBoxResult.OK)
	                {
		                // Teste ob wir im direkten Nachgang auf die Eingabemaske gesprungen sind und daher das Duplizieren hier anklicken sollen
		                // In diesem Fall wollen wir nicht zurück wechseln
		                if (Context.Bus.PointForNewSnag == null || !Context.Bus.PointForNewSnag.DoDuplicate) {
			                // Skipped when duplication was started from DoSetMark, so the screen
			                // stays where it is.
			                gcn.DoBack();
		                }
                        await duplicate(Snag, Context.State);
                    }
                }
            }
        }

        private async void DuplicateRecordSettings(object sender, EventArgs e)
        {
            await DuplicateRecordSettingsFunc(sender, e);
        }

        private async Task DuplicateRecordSettingsFunc(object sender, EventArgs e)
        {
            // Opens the settings dialog synchronously; the Task wrapper only matches the signature
            // DuplicateSnagViewModel expects.
            ShowDuplicateRecordSettingsDialog();
        }

        // View taggt dieses
        public void ShowDuplicateRecordSettingsDialog()
        {
            // The dialog service resolved from the Mvx container shows the duplicate settings for
            // the current context.
            Mvx.Resolve<IDialogService>().ShowSnagDuplicateSettings(Context);
        }

        // View taggt dieses
        public System.Windows.Input.ICommand DuplicateSettiongsCommand
        {
            get
            {
                // A new command wrapping ShowDuplicateRecordSettingsDialog is created on every
                // read of the property.
                return new Cirrious.MvvmCross.ViewModels.MvxCommand(this.ShowDuplicateRecordSettingsDialog);
            }
        }

        private async Task PresetsChoosedAsync(PresetItem presetItem)
        {
            //after applying the field values we want to refresh the snag view to show the changed values
            await applyPresetValues(Snag, presetItem);
            // RefreshSnag is async void and is not awaited, so this task completes before the
            // rebuild finishes.
            RefreshSnag();
        }

        #endregion
    }
}
