/*
 * Prepares a list of diary entries for copying or for creating a full day, and hands the chosen
 * entries and a target date to the parent diary list. The constructor resets each entry's check
 * state, create count and row color, and picks texts and ViewName by mode. The first activation
 * loads the tree info, which the background thumbnail pass needs to find each entry's hidden
 * picture fields. Thumbnails are worked out on a background task over a snapshot of the items and
 * written into each item's ThumbUri. The copy command sends the checked entries, or in full-day
 * mode the entries with a positive count, to the parent before going back.
 */
using Android.Graphics;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.ViewModels;
using Torbeno.Mobile.Core;
using Torbeno.Mobile.Data;
using static Torbeno.Tree3Info;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class DiaryCopyListViewModel: FrameViewModelBase
    {
        #region internal fields
        /// <summary>
        /// Guards only the snapshot of the item list taken by the background thumbnail task; the
        /// items themselves are read and updated outside the lock.
        /// </summary>
        private readonly object Lock = new object();
        /// <summary>
        /// Every assignment also calls gcn.Refresh, so the tree info should be set through this
        /// property rather than the field.
        /// </summary>
        private Tree3Info TreeInfo
        {
            get { return treeInfo; }
            set { treeInfo = value; gcn.Refresh(); }
        }
        private string _ViewName = "CopyBTB";

        #endregion
        #region private fields
        private Tree3Info treeInfo;

        private DiaryManager diaryManager;
        private IComposedNavigationService ComposedNavigation;
        private HomePageInfo HPI;

        /// <summary>
        /// Holds all passed items, including those without a diary record, which the constructor's
        /// setup loop skips.
        /// </summary>
        private BindableCollection<DiaryListItemViewModel> _diaryItems;
        private ObservableCollection<DateGroup<DiaryListItemViewModel>> _diaryItemsGroups;
        private DiaryListViewModel ParentVM;
        /// <summary>
        /// Picks the mode for texts, create counts and which items CopyOrCreate sends to the
        /// parent.
        /// </summary>
        private bool CreateFullDay;
        private DateTime _date;

        #endregion
        #region getter
        public string ViewName
        {
            get { return _ViewName; }
            set { _ViewName = value; NotifyOfPropertyChange(() => ViewName); }
        }
        private string _infoRow1 = "";
        public string InfoRow1
        {
            get { return _infoRow1; }
            set { _infoRow1 = value; NotifyOfPropertyChange(() => InfoRow1); }
        }

        private string _infoRow2 = "";
        public string InfoRow2
        {
            get { return _infoRow2; }
            set { _infoRow2 = value; NotifyOfPropertyChange(() => InfoRow2); }
        }

        private string _copyCreateBtn = "";
        public string CopyCreateBtn
        {
            get { return _copyCreateBtn; }
            set { _copyCreateBtn = value; NotifyOfPropertyChange(() => CopyCreateBtn); }
        }

        


        public BindableCollection<DiaryListItemViewModel> DiaryItems
        {
            get { return _diaryItems; }
            set
            {
                if (_diaryItems != value)
                {
                    _diaryItems = value;
                    NotifyOfPropertyChange(() => DiaryItems);
                }
            }
        }

        public ObservableCollection<DateGroup<DiaryListItemViewModel>> DiaryItemsGroups
        {
            get
            {
                return _diaryItemsGroups;
            }
            set
            {
                if (_diaryItemsGroups != value)
                {
                    _diaryItemsGroups = value;
                    NotifyOfPropertyChange(() => DiaryItemsGroups);
                }
            }
        }
        #endregion

        /// <summary>
        /// The caller's item objects are changed in place, because the loop edits them directly
        /// rather than copies.
        /// </summary>
        public DiaryCopyListViewModel(
               AppContext context
              , IComposedNavigationService composedNavigation
              , IFragmentNavigationService fragmentNavigation
              , HomePageInfo hpi
              , List<DiaryListItemViewModel> items
              , DiaryListViewModel dlvm
              , bool createFullDay
              ) : base(context, fragmentNavigation)
        {
            HPI = hpi;
           
            ComposedNavigation = composedNavigation;
            diaryManager = context.DataSource.Diary.Manager;
            // Subscribing before ViewName is set means the ViewName assignments below already
            // raise the handler, but DiaryItems is still null then, so that thumbnail call does
            // nothing.
            PropertyChanged += DiaryListViewModel_PropertyChanged;

            CreateFullDay = createFullDay;
            ParentVM = dlvm;
            // The target date starts at the current time and can be changed through
            // ClickDateCommand.
            Date = DateTime.Now;

            if (createFullDay)
            {
                ViewName = "CreateDayBTB";

                Title = "Kompletten Tag hinzufügen";
                InfoRow1 = "Bestimmen sie unten jeweils die Anzahl Einträge,";
                InfoRow2 = "die für einen Eintragstyp an diesem Datum erzeugt werden sollen";
                CopyCreateBtn = "Einfügen";
            }
            else
            {
                ViewName = "CopyBTB";

                Title = "Kopieren";
                InfoRow1 = "Hiermit werden ausgewählten Einträge kopiert.";
                InfoRow2 = "Sie sehen nur eigene Einträge.";
                CopyCreateBtn = "Kopieren";
            }


            int i = 0;
            // Items whose DiaryRec is null are skipped here and do not advance i, so the counts
            // below go to the first and second items that have a record.
            foreach (var it in items.Where(d => d.DiaryRec != null))
            {
                it.ItemChecked = false;

                it.CountToCreate = 1;
                it.RowColor = "#181C20";
                // Full-day mode starts with counts 1 and 3 for the first two recorded items and 0
                // for the rest; for example with four recorded items the counts are 1, 3, 0, 0.
                if (createFullDay)
                {
                    it.CountToCreate = 0;
                    if (i == 0)
                    {
                        it.CountToCreate = 1;
                    }
                    if (i == 1)
                    {
                        it.CountToCreate = 3;
                    }
                }

                // Each item learns which page shows it, taken from the ViewName chosen above.
                it.SiteViewName = ViewName;
                i += 1;
            }
            DiaryItems = new BindableCollection<DiaryListItemViewModel>(items);
        }

        /// <summary>
        /// Called when action is performed also for cache view model
        /// </summary>
        /// <param name="activate"></param>
        public void DoActivate(bool activate)
        {
            // Passing false does nothing at all; only true runs the activation steps.
            if (activate)
            {
                OnActivate();
            }
        }

        /// <summary>
        /// A wait spinner stays open while the tree info loads and the base activation runs, then
        /// closes.
        /// </summary>
        protected async override void OnActivate()
        {
            {
                var dserv = Mvx.Resolve<IDialogService>();
                var pd = dserv.ShowWaitSpinner("Daten werden geladen", "");

                // Tree info and thumbnails load only when no tree info has been loaded yet, so
                // they load on the first activation.
                if (treeInfo == null)
                {

                    await Initialize();
                }
                // Base activation runs after Initialize has completed, so the tree info is set by
                // then.
                base.OnActivate();

                dserv.CloseWaitSpinner(pd);
            }
        }

        /// <summary>
        /// IsWaiting is set before the tree info request and cleared in the finally block after the
        /// thumbnail pass has been started.
        /// </summary>
        async Task Initialize()
        {
            var ds = Context.DataSource.Diary;
            IsWaiting = true;
            var ti = await ds.GetTreeInfo();
            // Must be set before the thumbnail pass starts, because that pass reads treeInfo for
            // the field mappings.
            TreeInfo = ti;
            try
            {
                // Not awaited: the thumbnail work runs on a background task, so the DiaryItems
                // notification below fires before thumbnails are set.
                SetThumbUrisAsync(Context.DataSource, this.DiaryItems);
                NotifyOfPropertyChange(() => DiaryItems);
            }
            finally
            {
                IsWaiting = false;
            }
        }

        /// <summary>
        /// The sender is cast to DiaryRecord and saved through the diary manager.
        /// </summary>
        private async Task SaveAsync(object sender, EventArgs e)
        {
            var diaryRec = (DiaryRecord)sender;
            var vm = DiaryItems.FirstOrDefault(d => d.DiaryRec == diaryRec);
            await diaryManager.SaveAsync(diaryRec);
        }


        private void DiaryListViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any later ViewName change reruns the thumbnail pass, since the preview size depends
            // on ViewName.
            if (e.PropertyName == "ViewName")
                SetThumbUrisAsync(Context.DataSource, DiaryItems);
        }
        

        /// <summary>
        /// A null result from the data source becomes an AppException, so callers get either a user
        /// info or an exception.
        /// </summary>
        static async Task<UserInfo> GetUserInfo(ZaltenexDataSource ds)
        {
            var member = await ds.GetUsersInfo();
            if (member == null)
            {
                throw new AppException("Member info is missing");
            }
            return member;
        }


        /// <summary>
        /// Returns before the work is done; the method starts a background task and nothing is
        /// awaited or returned.
        /// </summary>
        public void SetThumbUrisAsync(ZaltenexDataSource ds,
 IList<DiaryListItemViewModel> vms)
        {
            if (vms != null)
            {
                Task.Run(async () =>
                {
                    // Whether pictures 5 to 12 count for thumbnails is asked once per pass, not
                    // once per item.
                    var isExtendendBTBPicFieldsEnabled = await Context.DataSource.IsExtendendBTBPicFieldsEnabledAsync();

                    IList<DiaryListItemViewModel> vms1;
                    // Taking a list copy under the lock lets the loop run without holding the lock
                    // or seeing later changes to the collection.
                    lock (Lock)
                    {
                        vms1 = vms.ToList();
                    }
                    foreach (var vm in vms1)
                    {
                        var diaryRec = vm.DiaryRec;
                        // The mapping is matched by comparing TypeId with the record's type value
                        // as a string; with no mapping the hidden field list stays empty and no
                        // field is hidden by name.
                        var mapping = treeInfo.FieldTypeMappings.Where(m => m.TypeId == diaryRec.Type.Value.ToString()).FirstOrDefault();
                        var hiddenFields = new List<string>();
                        if (mapping != null)
                        {
                            hiddenFields = mapping.HiddenFields.ToList();
                        }

                        // Each item is processed in turn on the background task.
                        SetThumbUri(vm, isExtendendBTBPicFieldsEnabled, hiddenFields);
                    }
                });
            }
        }

        /// <summary>
        /// Builds the list of picture fields that may show, takes the first with a stored image,
        /// and sets that image's preview as the item's thumbnail.
        /// </summary>
        void SetThumbUri(DiaryListItemViewModel vm, bool isExtendendBTBPicFieldsEnabled, List<string> hiddenFields)
        {
            var diaryRec = vm.DiaryRec;

                // This first value is replaced by the search below, so Image1 only wins if it is
                // visible, not hidden and has an image.
                var thumbInfo = diaryRec.Image1.Value;
                var imgs = new List<Tree3Value<ImageInfo>>();
                // A picture field counts only if its access is not Invisible and its Intern name
                // is not in the hidden list; the same test repeats for each field.
                if ((diaryRec.Image1.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image1.FieldInfo.Intern))))
                {
                    imgs.Add(diaryRec.Image1);
                }
                if ((diaryRec.Image2.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image2.FieldInfo.Intern))))
                {
                    imgs.Add(diaryRec.Image2);
                }
                if ((diaryRec.Image3.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image3.FieldInfo.Intern))))
                {
                    imgs.Add(diaryRec.Image3);
                }
                if ((diaryRec.Image4.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image4.FieldInfo.Intern))))
                {
                    imgs.Add(diaryRec.Image4);
                }
                // Pictures 5 to 12 are considered only when the extended picture fields are
                // enabled.
                if (isExtendendBTBPicFieldsEnabled)
                {
                    if ((diaryRec.Image5.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image5.FieldInfo.Intern))))
                    {
                        imgs.Add(diaryRec.Image5);
                    }
                    if ((diaryRec.Image6.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image6.FieldInfo.Intern))))
                    {
                        imgs.Add(diaryRec.Image6);
                    }
                    if ((diaryRec.Image7.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image7.FieldInfo.Intern))))
                    {
                        imgs.Add(diaryRec.Image7);
                    }
                    if ((diaryRec.Image8.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image8.FieldInfo.Intern))))
                    {
                        imgs.Add(diaryRec.Image8);
                    }
                    if ((diaryRec.Image9.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image9.FieldInfo.Intern))))
                    {
                        imgs.Add(diaryRec.Image9);
                    }
                    if ((diaryRec.Image10.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image10.FieldInfo.Intern))))
                    {
                        imgs.Add(diaryRec.Image10);
                    }
                    if ((diaryRec.Image11.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image11.FieldInfo.Intern))))
                    {
                        imgs.Add(diaryRec.Image11);
                    }
                    if ((diaryRec.Image12.FieldInfo.Access != Field.AccEnum.Invisible) && (!hiddenFields.Any(f => f.Equals(diaryRec.Image12.FieldInfo.Intern))))
                    {
                        imgs.Add(diaryRec.Image12);
                    }
                }

                // Picks the first candidate in field order whose image is present with a positive
                // Id; for example Image1 empty and Image2 with Id 7 gives Image2.
                thumbInfo = imgs.Select(iv => iv.Value)
                        .FirstOrDefault(i => (i != null) && (i.Id > 0));
                if ((thumbInfo != null) && (thumbInfo.Id > 0))
                {
                    // The preview size is 40 when ViewName is "Default" and 100 otherwise, so both
                    // modes set here use 100.
                    var thumbUri = Context.CurrentSpace.GetLocalUri(thumbInfo.GetPreviewRelativePath(ViewName == "Default" ? 40 : 100));
                    if (thumbUri != null)
                    {
                        // The item's ThumbUri is only assigned when it is unset or its path
                        // differs, so an unchanged thumbnail is not set again.
                        if ((vm.ThumbUri == null)
                            || (thumbUri.AbsolutePath != vm.ThumbUri.AbsolutePath)
                            )
                        {
                            vm.ThumbUri = thumbUri;
                        }
                    }
                }
        }

        /// <summary>
        /// In full-day mode the list built from checked items is replaced by items with a positive
        /// count, so checking items has no effect there.
        /// </summary>
        private async void CopyOrCreate()
        {

            var lst = DiaryItems.Where(d => d.ItemChecked == true).ToList();
            if (CreateFullDay)
            {
                lst = DiaryItems.Where(d => d.CountToCreate > 0).ToList();
            }
            
            // The parent is called only when at least one entry qualifies; going back happens
            // either way.
            if (lst.Count() > 0)
            {
                
                ParentVM.AddDiaryItems(lst, Date);
            }

            gcn.GoBack();


        }
        private void Cancel()
        {
            gcn.GoBack();
        }


        /// <summary>
        /// Each change also notifies DateString, so the shown text follows the date.
        /// </summary>
        internal DateTime Date
        {
            get { return _date; }
            set { _date = value; NotifyOfPropertyChange(() => Date); NotifyOfPropertyChange(() => DateString); }
        }

        public String DateString
        {
            get
            {
                // Only the day part is shown, as two-digit day and month and a four-digit year
                // separated by dots.
                return _date.ToString("dd.MM.yyyy");
            }
        }

        public ICommand CopyCommand
        {
            // A new command is built on each read of the property.
            get { return new MvxCommand(CopyOrCreate); }
        }

        public ICommand CancelCommand
        {
            get { return new MvxCommand(Cancel); }
        }

        private async void ClickDate(object sender)
        {


            var dpd = Mvx.Resolve<IDataPickerDialogService>();

            // The picker opens on the current date, and its result becomes the new target date.
            var d = await dpd.ShowAsync(Date);

            Date = d;

        }

        public ICommand ClickDateCommand
        {
            get { return new MvxCommand<Object>(ClickDate); }
        }


    }
}
