/*
 * Builds the snag template picker and the container that hosts the diary module. The picker lists
 * preset groups that have items, and choosing a group builds item rows for those of its presets
 * that hold at least one non-empty field. Each row turns numeric codes into option titles using
 * the tree info's field definitions. Choosing a row passes the preset to the caller's callback and
 * goes back. The selected group id is saved in State, so the highlight and items come back on the
 * next activation. The container loads tree and user info before opening the diary list, and
 * resets its navigation when a sync finishes.
 */
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Threading.Tasks;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    /// <summary>
    /// One selectable template row, whose display texts are worked out once in the constructor from
    /// the preset's field dictionary.
    /// </summary>
    public class SnagPresetItemViewModel : PropertyChangedBase
    {
        AppContext Context;
        IComposedNavigationService Navigation;
        IFragmentNavigationService FragmentNavigation;

        public PresetItem Preset { get; protected set; }
        private readonly Func<PresetItem, Task> onPresetChoosed;

        private string _title;
        private string _typ;
        private string _firma;

        public string Title
        {
            get { return _title; }
            protected set { _title = value; }
        }
        public string Typ
        {
            get { return _typ; }
            protected set { _typ = value; }
        }
        public string Firma
        {
            get { return _firma; }
            protected set { _firma = value; }
        }

        /// <summary>
        /// Supplies the field definitions whose option lists turn stored numeric codes into
        /// readable titles.
        /// </summary>
        private Tree3Info t3Info;

        public SnagPresetItemViewModel(AppContext context, Tree3Info treeInfo, IComposedNavigationService navigation, IFragmentNavigationService fragmentNavigation, PresetItem preset, Func<PresetItem, Task> onPresetChoosed)
        {
            this.Context = context;
            this.t3Info = treeInfo;
            this.Navigation = navigation;
            this.FragmentNavigation = fragmentNavigation;
            this.Preset = preset;
            this.onPresetChoosed = onPresetChoosed;

            // A missing or blank "treeName" entry leaves the title as an empty string.
            var bez = "";
            if (Preset.dicFields.ContainsKey("treeName"))
            {
                var b = Preset.dicFields["treeName"];
                if (!string.IsNullOrWhiteSpace(b))
                {
                    bez = b;
                }
            }
            this.Title = bez;

            // The type text is resolved in stages: the value must exist, be non-blank and parse as
            // an integer, the field must be defined, and an option must match. For example, "3"
            // gives 3 and then the title of the option with Id 3. If any stage fails, the text
            // stays empty.
            var typDesc = "";
            if (Preset.dicFields.ContainsKey("Char007"))
            {
                var fieldVal = Preset.dicFields["Char007"];
                if (!string.IsNullOrWhiteSpace(fieldVal))
                {
                    var presetValInt = FileSystemAndroid.MaybeToInt(fieldVal);
                    if (presetValInt.HasValue)
                    {
                        var t3Field = t3Info.GetFieldOrNullByName("Char007");
                        if (t3Field != null)
                        {
                            var pair = t3Field.GetOptions().FirstOrDefault((o) => o.Id == presetValInt.Value);
                            typDesc = pair == null ? "" : pair.Title;
                        }
                    }
                }
            }
            this.Typ = typDesc;

            // The company text uses the same lookup as the type, applied to "Int009".
            var firma = "";
            if (Preset.dicFields.ContainsKey("Int009"))
            {
                var fieldVal = Preset.dicFields["Int009"];
                if (!string.IsNullOrWhiteSpace(fieldVal))
                {
                    var presetValInt = FileSystemAndroid.MaybeToInt(fieldVal);
                    if (presetValInt.HasValue)
                    {
                        var t3Field = t3Info.GetFieldOrNullByName("Int009");
                        if (t3Field != null)
                        {
                            var pair = t3Field.GetOptions().FirstOrDefault((o) => o.Id == presetValInt.Value);
                            firma = pair == null ? "" : pair.Title;
                        }
                    }
                }
            }
            this.Firma = firma;
        }

        /// <summary>
        /// Each read of this property creates a new command that wraps ChooseItem.
        /// </summary>
        public System.Windows.Input.ICommand ChooseCommand
        {

            get
            {
                return new Cirrious.MvvmCross.ViewModels.MvxCommand(ChooseItem);
            }
        }
        /// <summary>
        /// The callback's task is not awaited, so GoBack runs as soon as the callback returns its
        /// task.
        /// </summary>
        private void ChooseItem()
        {
            onPresetChoosed(Preset);
            FragmentNavigation.GoBack();
        }
    }

    /// <summary>
    /// Two-level picker: groups are shown first, and the item list fills in after a group is
    /// chosen, either by the user or by restoring the saved selection.
    /// </summary>
    public class SnagPresetsListViewModel : FrameViewModelBase
    {
        private readonly List<PresetGroup> Presets;
        private readonly Func<PresetItem, Task> onPresetChoosed;

        private BindableCollection<SnagPresetGroupViewModel> _PresetGroups;
        public BindableCollection<SnagPresetGroupViewModel> PresetGroups
        {
            get { return _PresetGroups; }
            set
            {
                _PresetGroups = value;
                this.NotifyOfPropertyChange(() => this.PresetGroups);
            }
        }

        private BindableCollection<SnagPresetItemViewModel> _PresetItems;
        public BindableCollection<SnagPresetItemViewModel> PresetItems
        {
            get { return _PresetItems; }
            set
            {
                _PresetItems = value;
                this.NotifyOfPropertyChange(() => this.PresetItems);
            }
        }

        /// <summary>
        /// Starts Collapsed and becomes Visible the first time a group is chosen.
        /// </summary>
        private Visibility _PresetsVisibility;
        public Visibility PresetsVisibility
        {
            get { return _PresetsVisibility; }
            set
            {
                _PresetsVisibility = value;
                this.NotifyOfPropertyChange(() => PresetsVisibility);
            }
        }
        private Tree3Info t3Info;

        public SnagPresetsListViewModel(AppContext context, Tree3Info treeInfo, Func<PresetItem, Task> onPresetChoosed, IFragmentNavigationService navigation)
            : base(context, navigation)
        {
            t3Info = treeInfo;
            this.Presets = treeInfo.Presets;
            this.onPresetChoosed = onPresetChoosed;
            PresetsVisibility = Visibility.Collapsed;
            ButtonsInternal = new BindableCollection<ApplicationBarIconButton>();
            var buttonDone = new ApplicationBarIconButton() { IconUri = new Uri("Content/Icons/check.png", UriKind.Relative), Text = context.Tr("Set", "Übernehmen", "Appliquer") };
            buttonDone.Click += ButtonDone_Click;

            var buttonBack = new ApplicationBarIconButton() { IconUri = new Uri("Content/Icons/cancel.png", UriKind.Relative), Text = context.Tr("Back", "Zurück", "Retour") };
            buttonBack.Click += ButtonBack_Click;
            this.ButtonsInternal.Add(buttonBack);

            // Tr receives English, German and French versions of each label.
            Title = context.Tr("Templates", "Vorlagen", "Modèles");
        }

        private void ButtonBack_Click(object sender, EventArgs e)
        {
            gcn.GoBack();
        }

        private void ButtonDone_Click(object sender, EventArgs e)
        {
            gcn.GoBack();
        }

        protected override void OnActivate()
        {
            // Groups with no items are dropped before view models are built, so they never appear
            // in the picker.
            var groupvms = Presets.Where(g => g.Items.Count > 0).Select(p => new SnagPresetGroupViewModel(this.Context, null, this.gcn, p, PresetGroupChoosed)).ToList();
            PresetGroups = new BindableCollection<SnagPresetGroupViewModel>(groupvms);
            // Passing true restores the saved group and loads its items. If no id is saved, or no
            // shown group has it, every highlight is cleared and no items load.
            SetGroup(State.SelectedPresetGroupId, true);
            base.OnActivate();
        }

        /// <summary>
        /// The state is saved before the item collection is replaced. The group is then highlighted
        /// without being loaded again.
        /// </summary>
        private async Task PresetGroupChoosed(PresetGroup presetGroup)
        {
            PresetsVisibility = Visibility.Visible;
            // Presets whose field values are all null or empty are skipped. Select is lazy, so the
            // row view models are only built when the collection is constructed below.
            var vms = presetGroup.Items.Where(p =>
                                                {
                                                    return p.dicFields.Any(f => !string.IsNullOrEmpty(f.Value));
                                                }).Select(p => new SnagPresetItemViewModel(Context, t3Info, null, gcn, p, onPresetChoosed));

            State.SelectedPresetGroupId = presetGroup.Id;
            await State.Save();
            PresetItems = new BindableCollection<SnagPresetItemViewModel>(vms);
            // Passing false only updates highlights, so this call does not re-enter
            // PresetGroupChoosed.
            SetGroup(presetGroup.Id, false);
        }

        /// <summary>
        /// Marks the group whose id matches grpId with a dark background and clears the background
        /// of every other group. A null grpId clears all of them.
        /// </summary>
        private void SetGroup(int? grpId, bool doLoadItems)
        {
            foreach (SnagPresetGroupViewModel grp in this.PresetGroups)
            {
                if (grpId != null && grpId.Value == grp.PresetGroupItem.Id)
                {
                    grp.Backgrnd = "#444444";
                    if (doLoadItems == true)
                    {
                        // The returned task is not awaited, so the loop continues while the item
                        // load is still running.
                        PresetGroupChoosed(grp.PresetGroupItem);
                    }
                }
                else
                {
                    grp.Backgrnd = "";
                }
            }
        }
    }

    /// <summary>
    /// Host screen for the diary module, with its own navigation that shows the diary list.
    /// </summary>
    public class DiaryContainerViewModel : FrameScreen
    {
        private AppContext Context;
        private SyncViewModel Sync;
        private IComposedNavigationService PrimaryNavigation;
        private HomePageInfo HPI;

        public string ModuleName
        {
            get { return "Mängel"; }
        }

        private readonly RoomEditViewModel.GetPickerViewModelDelegate GetPickerViewModel;

        public DiaryContainerViewModel(AppContext context, IComposedNavigationService navigation, SyncViewModel sync, RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel, HomePageInfo hpi)
        {
            Context = context;
            this.PrimaryNavigation = navigation;

            this.GetPickerViewModel = getPickerViewModel;

            // Each sync completion triggers sync_SyncExecuted, which resets this screen's
            // navigation.
            sync.SyncExecuted += sync_SyncExecuted;
            this.Sync = sync;

            this.HPI = hpi;
        }

        /// <summary>
        /// Only shows a notice while a sync is running. Callers are not blocked and continue once
        /// the dialog is closed.
        /// </summary>
        public async Task CheckSyncProceed()
        {
            if (Sync.Syncing)
            {
                await MessageBox.ShowAsync("Synchronisierung wird ausgeführt. Bitte vermeiden Sie währenddessen Einträge zu erstellen oder zu bearbeiten. Ansehen von Einträgen und herunterladen von Plänen ist uneingeschränkt möglich.", "Synchronisierung wird ausgeführt", "OK", "", true);
            }
        }

        void sync_SyncExecuted(object arg1, EventArgs arg2)
        {
            // Clears the hosted navigation so that screens holding data from before the sync are
            // discarded.
            this.Navigation.Reset();
        }

        public async Task<Tree3Info> CheckMissingData()
        {
            return await this.RequireAsync(Context.DataSource.Diary.GetTreeInfo);
        }

        /// <summary>
        /// Active is null only when no child screen is showing yet. The list is therefore built
        /// once, after tree info and user info have been loaded.
        /// </summary>
        protected async override void OnActivate()
        {
            if (Active == null)
            {
                await this.RequireAsync(Context.DataSource.Diary.GetTreeInfo);
                var user = await GetUserInfo(this.Context.DataSource);
                this.Navigation.Go(new DiaryListViewModel(Context, PrimaryNavigation, this.Navigation, GetPickerViewModel, this.Sync, this.HPI, user));
            }
            base.OnActivate();
        }

        private string _Title;
        public string Title
        {
            get { return _Title; }
            set
            {
                _Title = value;
                this.NotifyOfPropertyChange(() => this.Title);
            }
        }

        /// <summary>
        /// Turns a null user info result into an AppException, so the diary list is never built
        /// without a user.
        /// </summary>
        private static async Task<UserInfo> GetUserInfo(Torbeno.Mobile.Data.ZaltenexDataSource ds)
        {
            var info = await ds.GetUsersInfo();
            if (info == null)
            {
                throw new AppException("Member info is missing");
            }
            return info;
        }
    }
}
