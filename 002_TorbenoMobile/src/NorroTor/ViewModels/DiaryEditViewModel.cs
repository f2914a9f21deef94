/*
 * Builds and runs the edit screen for one site diary record. The constructor stores the record,
 * the callbacks and the context objects, adds the delete and duplicate app bar buttons according
 * to the tree's rights, and then builds one field view model for each visible record field. A
 * field is visible when its own Access allows it and when the hidden-field list mapped to the
 * record's current type does not name it. The type selector's PropertyChanged rebuilds the whole
 * list, so a type change can show or hide fields. Delete and duplicate ask for confirmation,
 * navigate back and then hand the record to the caller's callbacks, and Dispose detaches the
 * handlers this class attached.
 */
using System.Linq;
using Torbeno.Mobile.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.ViewModels.Tree3;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
using NLog;
using SQLite;
using System.Windows;
namespace Torbeno.Mobile.NorroTor.ViewModels
{
    /// <summary>
    /// Frame view model for one diary record. ILeave.Leave below starts the row-flash callback, and
    /// IDisposable lets the event subscriptions made here be removed.
    /// </summary>
    public class DiaryEditViewModel : FrameViewModelBase, IDisposable, ILeave
    {
        /// <summary>
        /// The record being edited. Every field view model is built from its Tree3 values, and
        /// delete and duplicate pass this same instance to their callbacks.
        /// </summary>
        DiaryRecord DiaryRec;
        BindableCollection<EditViewModelBase> _Values;
        /// <summary>
        /// Holds the built field view models without the ImagesEditViewModel container but with
        /// each single image view model. This is the counterpart of what Values shows; see
        /// Initialize.
        /// </summary>
        List<EditViewModelBase> ValuesInternal;
        Func<DiaryRecord, Task> applyRecentValues;
        /// <summary>
        /// Callback that removes the record. DeleteLocalRecord calls it only for local-only
        /// records, after the user confirms.
        /// </summary>
        readonly Func<DiaryRecord, Task> delete;

        /// <summary>
        /// Callback that receives the record to copy once the user confirms in DuplicateRecord.
        /// </summary>
        readonly Func<DiaryRecord, Task> duplicate;
        /// <summary>
        /// Callback started on the thread pool when the screen is left.
        /// </summary>
        Func<Task> flashRow;
        /// <summary>
        /// The constructor sets the text and click handler of both buttons, and Dispose removes the
        /// handlers again.
        /// </summary>
        ApplicationBarIconButton buttonDelete = new ApplicationBarIconButton() { IconUri = new Uri("Content/SDK icons/download.png", UriKind.Relative), ShowAsText = true };
        ApplicationBarIconButton buttonDuplicate = new ApplicationBarIconButton() { IconUri = new Uri("Content/SDK icons/download.png", UriKind.Relative), ShowAsText = true };
        /// <summary>
        /// Backing store for LVScrollIndex.
        /// </summary>
        private int _lvScrollIndex;
        private Tree3Info tree3Info;
        /// <summary>
        /// Parent list. When it is set, ReloadParent refreshes it and an empty record date defaults
        /// to today.
        /// </summary>
        private DiaryListViewModel DLVM;
        /// <summary>
        /// Supplies the current member id, which the duplicate button check uses and which becomes
        /// the default creator.
        /// </summary>
        private HomePageInfo HPI;
        /// <summary>
        /// Type selector from the latest build. It is kept so that its PropertyChanged handler can
        /// be removed in Dispose.
        /// </summary>
        SingleSelectionEditViewModel typeVM;

        /// <summary>
        /// Bound list of field view models. Setting it raises a change notification, so the view
        /// rebinds after each rebuild.
        /// </summary>
        public BindableCollection<EditViewModelBase> Values
        {
            get { return _Values; }
            set
            {
                _Values = value;
                NotifyOfPropertyChange(() => Values);
            }
        }
        /// <summary>
        /// Scroll position of the list. It is stored without a change notification, so the view
        /// only sees a new value when it reads the property again.
        /// </summary>
        public int LVScrollIndex
        {
            get { return _lvScrollIndex; }
            set
            {
                _lvScrollIndex = value;
            }
        }

        /// <summary>
        /// All fields are assigned before Initialize is called, because GetFieldViewModels reads
        /// tree3Info, DLVM, HPI and IsExtendendBTBPicFieldsEnabled. Calling Initialize earlier
        /// would build the fields with null references or with the image flag still false.
        /// </summary>
        public DiaryEditViewModel(AppContext context, IFragmentNavigationService navigation, DiaryRecord diaryRec,
       Func<Task> flashRow, Func<DiaryRecord, Task> delete, Func<DiaryRecord, Task> duplicate, Func<DiaryRecord, Task> applyRecentValues, Tree3Info ti, DiaryListViewModel dlvm, HomePageInfo hpi, bool hasExtendendBTBPicFields)
          : base(context, navigation)
        {
            this.delete = delete;
            this.duplicate = duplicate;
            DiaryRec = diaryRec;
            this.flashRow = flashRow;
            this.applyRecentValues = applyRecentValues;
            this.tree3Info = ti;
            this.DLVM = dlvm;
            this.HPI = hpi;
            IsExtendendBTBPicFieldsEnabled = hasExtendendBTBPicFields;

            ButtonsInternal = new BindableCollection<ApplicationBarIconButton>();

            this.buttonDelete.Text = context.Catalog.GetString("Löschen...");
            this.buttonDelete.Click += DeleteLocalRecord;
            // Both buttons are added only when the tree lets the user add items.
            if (ti.UserCanAddItems)
            {
                ButtonsInternal.Add(buttonDelete);
            }
            this.buttonDuplicate.Text = context.Catalog.GetString("Duplizieren...");
            this.buttonDuplicate.Click += DuplicateRecord;
            if (ti.UserCanAddItems)
            {
                // Duplicate also requires the record's creator to equal the current member. For
                // example, a record created by member 7 and viewed by member 9 shows only the
                // delete button.
                if (diaryRec.Creator.Value == HPI.MemberId)
                {
                    ButtonsInternal.Add(buttonDuplicate);
                }
            }
            Initialize(context, diaryRec);
            Title = "Bautagebucheintrag";
        }

        /// <summary>
        /// Aktualisiert die Liste auf dem DLVM
        /// </summary>
        public void ReloadParent()
        {
            // Without a parent list there is nothing to refresh, and the call does nothing.
            if (DLVM != null)
            {
                DLVM.DoActivate(false);
            }
        }

        void Initialize(AppContext context, DiaryRecord diaryRec)
        {
            // IsWaiting is reset in finally, so a failing build does not leave the screen in the
            // waiting state.
            this.IsWaiting = true;
            try
            {
                List<EditViewModelBase> viewModels4DataChanges = GetFieldViewModels(context, diaryRec);

                // The built list ends with the ImagesEditViewModel followed by its single image
                // view models. Values drops the single images so the screen shows only the
                // container, while ValuesInternal drops the container and keeps the single images.
                Values = new BindableCollection<EditViewModelBase>(viewModels4DataChanges.Where(o => !(o is ImageEditViewModel)));
                ValuesInternal = new List<EditViewModelBase>(viewModels4DataChanges.Where(o => !(o is ImagesEditViewModel)));
            }
            finally
            {
                this.IsWaiting = false;
            }
        }

        /// <summary>
        /// Any property change on the type selector, not only a change of the selected value,
        /// rebuilds every field view model. This lets the hidden fields of the newly chosen type
        /// take effect.
        /// </summary>
        private void TypeVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Initialize(this.Context, DiaryRec);
        }

        /// <summary>
        /// When this is false, only images 1 to 4 are offered; images 5 to 12 need this flag.
        /// </summary>
        public bool IsExtendendBTBPicFieldsEnabled { get; protected set; }

        /// <summary>
        /// Asks the data source for the extended picture flag, whereas the constructor takes the
        /// flag as a parameter.
        /// </summary>
        private async Task<bool> GetIsExtendendBTBPicFieldsEnabledAsync()
        {
            return await Context.DataSource.IsExtendendBTBPicFieldsEnabledAsync();
        }

        /// <summary>
        /// Builds the field view models in display order, using the record's current type to look
        /// up hidden fields. The image container and its single images come last.
        /// </summary>
        List<EditViewModelBase> GetFieldViewModels(AppContext context, DiaryRecord diaryRec)
        {
            bool showImages = IsExtendendBTBPicFieldsEnabled;
            var recType = diaryRec.Type;
            // The type mapping is found by comparing its TypeId string with the record's type
            // value as text, and the first match wins. Without a match the list stays empty, so
            // fields are hidden only by their Access.
            Tree3Info.TreeTypeFieldMapping treeTypeFieldMapping = tree3Info.FieldTypeMappings.Where(m => m.TypeId == recType.Value.ToString()).FirstOrDefault();
            List<string> hiddenFields = new List<string>();
            if (treeTypeFieldMapping != null)
            {
                hiddenFields = treeTypeFieldMapping.HiddenFields.ToList();
            }

            List<EditViewModelBase> viewModels4DataChanges = new List<EditViewModelBase>();

            // Every field below uses the same test: its Access is not HIDDEN, and its internal
            // name is not in the type's hidden list, compared with exact string Equals.
            if (diaryRec.InternalId.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.InternalId.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.InternalId, true, "Neu"));
            }

            // Today's UTC date without a time part, used below as the default for the record date.
            DateTime today = DateTime.UtcNow.Date;
            if (diaryRec.Date.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Date.FieldInfo.Intern)))
            {
                bool empty = true;
                String info = "";
                // When a parent list exists, a record without a date shows today's UTC date.
                // Without a parent list the record's date is shown unchanged, even if it is null.
                viewModels4DataChanges.Add(new DateEditViewModel(diaryRec.Date, empty, info) { Value = (this.DLVM != null) ? diaryRec.Date.Value ?? today : diaryRec.Date.Value });
            }

            // Type
            String type = "";
            // type stays empty when the type field is hidden, and the section view model below
            // then gets an empty title.
            if (diaryRec.Type.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Type.FieldInfo.Intern)))
            {
                // This selector gets true as its fourth argument, while the other selectors get
                // false. It is editable only with READ_WRITE access.
                typeVM = new SingleSelectionEditViewModel(context, diaryRec.Type, diaryRec.Type.FieldInfo.GetOptions(), true, diaryRec.Type.FieldInfo.Access == Tree3Info.Field.AccEnum.READ_WRITE);
                // This subscription is what makes a change of type rebuild the list; see
                // TypeVM_PropertyChanged.
                typeVM.PropertyChanged += TypeVM_PropertyChanged;
                // The title of the selected type is passed to the section view model later.
                type = typeVM.SelectedValue.Title;
                viewModels4DataChanges.Add(typeVM);
            }

            if (diaryRec.Creator.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Creator.FieldInfo.Intern)))
            {
                // Logs the creator's value and internal value at debug level before the selector
                // is built.
                NLog.LogManager.GetLogger("general").Debug($"[SITEDIARY] {"Creator"} = {diaryRec.Creator?.Value} ({diaryRec.Creator?.ValueInternal})");
                Tree3Value<int?> memberId;
                memberId = new Tree3Value<int?>(diaryRec.Creator.FieldInfo, HPI.MemberId);
                // When the record has no creator, the selector shows a separate value holding the
                // current member id instead of the record's own creator value.
                viewModels4DataChanges.Add(new SingleSelectionEditViewModel(context, diaryRec.Creator.Value == null ? memberId : diaryRec.Creator, diaryRec.Creator.FieldInfo.GetOptions(), false, diaryRec.Creator.FieldInfo.Access == Tree3Info.Field.AccEnum.READ_WRITE));
            }

            if (diaryRec.Section.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Section.FieldInfo.Intern)))
            {
                // The section view model is not bound to the record's section value. It gets a new
                // empty field and value plus only the type title, while the record's section field
                // still decides whether it appears.
                viewModels4DataChanges.Add(new SectionViewModel(new Tree3Value<string>(new Tree3Info.Field(), ""), false, type));
            }
            if (diaryRec.LiableMemberId.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.LiableMemberId.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new SingleSelectionEditViewModel(context, diaryRec.LiableMemberId, diaryRec.LiableMemberId.FieldInfo.GetOptions(), false, diaryRec.LiableMemberId.FieldInfo.Access == Tree3Info.Field.AccEnum.READ_WRITE));
            }
            // Bauteil
            if (diaryRec.BuildingElement.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.BuildingElement.FieldInfo.Intern)) && diaryRec.BuildingElement.FieldInfo.GetOptions().Any())
            {
                // Building element, level, area and extra areas are offered only when their field
                // has options. Weather, further below, is added even when it has no options.
                viewModels4DataChanges.Add(new CheckBoxListEditViewModel(diaryRec.BuildingElement, diaryRec.BuildingElement.FieldInfo.GetOptions(), false, diaryRec.BuildingElement.FieldInfo.Access == Tree3Info.Field.AccEnum.READ_WRITE));
            }
            // Ebene
            if (diaryRec.Level.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Level.FieldInfo.Intern)) && diaryRec.Level.FieldInfo.GetOptions().Any())
            {
                viewModels4DataChanges.Add(new CheckBoxListEditViewModel(diaryRec.Level, diaryRec.Level.FieldInfo.GetOptions(), false, diaryRec.Level.FieldInfo.Access == Tree3Info.Field.AccEnum.READ_WRITE));
            }
            // Bereich 
            if (diaryRec.Area.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Area.FieldInfo.Intern)) && diaryRec.Area.FieldInfo.GetOptions().Any())
            {
                viewModels4DataChanges.Add(new CheckBoxListEditViewModel(diaryRec.Area, diaryRec.Area.FieldInfo.GetOptions(), false, diaryRec.Area.FieldInfo.Access == Tree3Info.Field.AccEnum.READ_WRITE));
            }
            // Erweiterte Bereiche 
            if (diaryRec.ExtraAreas.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.ExtraAreas.FieldInfo.Intern)) && diaryRec.ExtraAreas.FieldInfo.GetOptions().Any())
            {
                viewModels4DataChanges.Add(new CheckBoxListEditViewModel(diaryRec.ExtraAreas, diaryRec.ExtraAreas.FieldInfo.GetOptions(), false, diaryRec.ExtraAreas.FieldInfo.Access == Tree3Info.Field.AccEnum.READ_WRITE));
            }
            // Anz. Bauherren
            if (diaryRec.CountOfForemans.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.CountOfForemans.FieldInfo.Intern)))
            {
                // Selectors and check box lists receive Access == READ_WRITE, while number and
                // text view models receive Access != READ_WRITE. The flag therefore has opposite
                // meaning between these kinds of view model.
                viewModels4DataChanges.Add(new NumberEditViewModel(diaryRec.CountOfForemans, diaryRec.CountOfForemans.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE)
                { Wrapping = TextWrapping.Wrap });
            }
            // Anz. Facharbeiter
            if (diaryRec.CountOfWorkers.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.CountOfWorkers.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new NumberEditViewModel(diaryRec.CountOfWorkers, diaryRec.CountOfWorkers.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE) {
                    Wrapping = TextWrapping.Wrap });
            }
            // Anz. Helfer
            if (diaryRec.CountOfHelpers.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.CountOfHelpers.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new NumberEditViewModel(diaryRec.CountOfHelpers, diaryRec.CountOfHelpers.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE) { Wrapping = TextWrapping.Wrap });
            }
            // Beeinträchtigungen
            if (diaryRec.HinderanceDateFrom.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.HinderanceDateFrom.FieldInfo.Intern)))
            {
                // The hindrance dates show the record's value as it is; unlike the record date,
                // they get no default.
                bool empty = true;
                String info = "";
                viewModels4DataChanges.Add(new DateEditViewModel(diaryRec.HinderanceDateFrom, empty, info)
                { Value = diaryRec.HinderanceDateFrom.Value });
            }
            if (diaryRec.HinderanceDateTo.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.HinderanceDateTo.FieldInfo.Intern)))
            {
                String info = "";
                bool empty = true;
                viewModels4DataChanges.Add(new DateEditViewModel(diaryRec.HinderanceDateTo, empty, info)
                { Value = diaryRec.HinderanceDateTo.Value });
            }
            if (diaryRec.HinderanceReason.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.HinderanceReason.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.HinderanceReason, diaryRec.HinderanceReason.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE)
                { Wrapping = TextWrapping.Wrap });
            }
            // Witterung
            if (diaryRec.Weather.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Weather.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new CheckBoxListEditViewModel(diaryRec.Weather, diaryRec.Weather.FieldInfo.GetOptions(), false, diaryRec.Weather.FieldInfo.Access == Tree3Info.Field.AccEnum.READ_WRITE));
            }
            // Anz. Personen
            if (diaryRec.CountOfPersons.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.CountOfPersons.FieldInfo.Intern)))
            {
                // The person count is the only number view model here that is not given
                // TextWrapping.Wrap.
                viewModels4DataChanges.Add(new NumberEditViewModel(diaryRec.CountOfPersons, diaryRec.CountOfPersons.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE));
            }
            // Geräte
            if (diaryRec.Equipment.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Equipment.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.Equipment, diaryRec.Equipment.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE)
                {
                    Wrapping = TextWrapping.Wrap
                });
            }
            // Ausgeführte Arbeiten
            if (diaryRec.CompletedWorks.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.CompletedWorks.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.CompletedWorks, diaryRec.CompletedWorks.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE)
                {
                    Wrapping = TextWrapping.Wrap
                });
            }
            if (diaryRec.CompletedWorksFirma.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.CompletedWorksFirma.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.CompletedWorksFirma, diaryRec.CompletedWorksFirma.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE)
                {
                    Wrapping = TextWrapping.Wrap
                });
            }
            // Störungen
            if (diaryRec.Disruptions.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Disruptions.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.Disruptions, diaryRec.Disruptions.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE)
                {
                    Wrapping = TextWrapping.Wrap
                });
            }
            // Qualitätssicherung
            if (diaryRec.QualityManagemant.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.QualityManagemant.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.QualityManagemant, diaryRec.QualityManagemant.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE)
                {
                    Wrapping = TextWrapping.Wrap
                });
            }
            // Besondere Vorkommnisse

            if (diaryRec.Special.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Special.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.Special, diaryRec.Special.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE)
                {
                    Wrapping = TextWrapping.Wrap
                });
            }
            // von und bis Temperaturen
            if (diaryRec.TemperatureFrom.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.TemperatureFrom.FieldInfo.Intern)))
            {
                // Temperatures and precipitation use plain text view models without wrapping.
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.TemperatureFrom, diaryRec.TemperatureFrom.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE));
            }
            if (diaryRec.TemperatureTo.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.TemperatureTo.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.TemperatureTo, diaryRec.TemperatureTo.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE));
            }

            if (diaryRec.Precipitation.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Precipitation.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.Precipitation, diaryRec.Precipitation.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE));
            }

            // Arbeitsfortschritt
            if (diaryRec.WorkProgress.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.WorkProgress.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.WorkProgress, diaryRec.WorkProgress.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE)
                {
                    Wrapping = TextWrapping.Wrap
                });
            }
            // Besondere Vorkommnisse
            if (diaryRec.SpecialEvents.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.SpecialEvents.FieldInfo.Intern)))
            {
                viewModels4DataChanges.Add(new TextEditViewModel(diaryRec.SpecialEvents, diaryRec.SpecialEvents.FieldInfo.Access != Tree3Info.Field.AccEnum.READ_WRITE)
                {
                    Wrapping = TextWrapping.Wrap
                });
            }
            // Bilder
            List<Tree3Value<ImageInfo>> values = new List<Tree3Value<ImageInfo>>();
            // Images 1 to 4 depend only on visibility and are collected into values in order.
            if (diaryRec.Image1.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image1.FieldInfo.Intern)))
            {
                values.Add(diaryRec.Image1);
            }

            if (diaryRec.Image2.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image2.FieldInfo.Intern)))
            {
                values.Add(diaryRec.Image2);
            }

            if (diaryRec.Image3.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image3.FieldInfo.Intern)))
            {
                values.Add(diaryRec.Image3);
            }

            if (diaryRec.Image4.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image4.FieldInfo.Intern)))
            {
                values.Add(diaryRec.Image4);
            }

            // Images 5 to 12 are added only when the extended picture flag is set. For example,
            // with no image hidden, values holds 4 entries when the flag is false and 12 when it
            // is true.
            if (showImages)
            {
                if (diaryRec.Image5.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image5.FieldInfo.Intern)))
                {
                    values.Add(diaryRec.Image5);
                }

                if (diaryRec.Image6.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image6.FieldInfo.Intern)))
                {
                    values.Add(diaryRec.Image6);
                }

                if (diaryRec.Image7.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image7.FieldInfo.Intern)))
                {
                    values.Add(diaryRec.Image7);
                }

                if (diaryRec.Image8.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image8.FieldInfo.Intern)))
                {
                    values.Add(diaryRec.Image8);
                }

                if (diaryRec.Image9.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image9.FieldInfo.Intern)))
                {
                    values.Add(diaryRec.Image9);
                }

                if (diaryRec.Image10.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image10.FieldInfo.Intern)))
                {
                    values.Add(diaryRec.Image10);
                }

                if (diaryRec.Image11.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image11.FieldInfo.Intern)))
                {
                    values.Add(diaryRec.Image11);
                }

                if (diaryRec.Image12.FieldInfo.Access != Tree3Info.Field.AccEnum.HIDDEN && !hiddenFields.Any(f => f.Equals(diaryRec.Image12.FieldInfo.Intern)))
                {
                    values.Add(diaryRec.Image12);
                }
            }

            // The images view model is added even when values is empty. Its single image view
            // models are appended right after it, and Initialize relies on this when it splits the
            // list.
            var imagesVM = new ImagesEditViewModel(gcn, values, context, diaryRec) { Label = "Bilder" };
            viewModels4DataChanges.Add(imagesVM);

            var images = imagesVM.Images;
            viewModels4DataChanges.AddRange(images);

            return viewModels4DataChanges;
        }


        /// <summary>
        /// Walks every public property of DiaryRecord and returns the first non-null value that
        /// Equals treeValue. It thereby finds which record property holds a given Tree3 value; a
        /// value found on no property throws ArgumentException.
        /// </summary>
        private static object GetTreeValue(DiaryRecord snag, object treeValue)
        {
            foreach (PropertyInfo propInfo in typeof(DiaryRecord).GetProperties())
            {
                var value = propInfo.GetValue(snag);

                if (value != null && value.Equals(treeValue))
                {
                    return value;
                }
            }
            throw new ArgumentException();
        }

        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// Removes the handlers attached to the type selector and to the two buttons. When
        /// disposing is false, nothing is done.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (typeVM != null)
                {
                    typeVM.PropertyChanged -= TypeVM_PropertyChanged;
                }

                this.buttonDelete.Click -= DeleteLocalRecord;
                this.buttonDuplicate.Click -= DuplicateRecord;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Starts flashRow on the thread pool without awaiting it. Leave therefore returns at once,
        /// and a failure inside the callback does not reach the caller.
        /// </summary>
        void ILeave.Leave(bool invisible)
        {
            Task.Run(flashRow);
        }

        /// <summary>
        /// Only local-only records can be deleted, and synchronized records get a message instead.
        /// As an async void handler, it does not return exceptions from the callback to the button.
        /// </summary>
        async private void DeleteLocalRecord(object sender, EventArgs e)
        {
            if (DiaryRec.IsLocalOnly)
            {
                if (await MessageBox.ShowAsync("Bitte bestätigen Sie das Löschen mit OK", "Datensatz löschen", "OK", "Abbrechen", true) == MessageBoxResult.OK)
                {
                    // After OK, the screen goes back first and the callback then receives the
                    // record. When delete is null, confirming has no effect.
                    if (delete != null)
                    {
                        gcn.GoBack();
                        await delete(DiaryRec);
                    }
                }
            }
            else
            {
                MessageBox.Show("Synchronisierte Bautagebucheinträge können nicht gelöscht werden.");
            }
        }
        /// <summary>
        /// Unlike delete, duplicating has no local-only check. After OK it navigates back and then
        /// passes the record to duplicate, and when duplicate is null nothing happens.
        /// </summary>
        async private void DuplicateRecord(object sender, EventArgs e)
        {
            if (await MessageBox.ShowAsync("Soll ein neuer Datensatz mit dem gleichen Inhalt (ohne Photos) wie dieser erzeugt werden?", "Datensatz duplizieren", "OK", "Abbrechen", true) == MessageBoxResult.OK)
            {
                if (duplicate != null)
                {
                    gcn.DoBack();
                    await duplicate(DiaryRec);
                }
            }
        }
    }
}
