/*
 * Hosts the defects module in its own nested navigation. On first activation it loads the tree
 * info and pushes a snag list, and whenever a point is waiting on the context bus it routes that
 * point to the right screen. CheckSubscriptions is the shared routing step, run from
 * CheckMissingData and from the list's Initialized event. It walks the nested stack back to the
 * list, then creates a snag, marks the open snag or opens the matching list entry. Every completed
 * sync resets the nested stack, and CheckSyncProceed only warns while a sync runs.
 */
using Torbeno.Mobile.Data;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;
using Torbeno.Mobile.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class SnagsContainerViewModel : FrameScreen
    {
        private AppContext Context;
        private IComposedNavigationService PrimaryNavigation;
        private SyncViewModel Sync;

        /// <summary>
        /// Both picker factories are only passed on to the snag list view model.
        /// </summary>
        private RoomEditViewModel.GetPickerViewModelDelegate GetPickerViewModel;
        private TreeMemberEditViewModel.GetPickerViewModelDelegate GetMemberPickerViewModel;

        public string ModuleName
        {
            get
            {
                // Tr receives the module name in three language variants.
                return Context.Tr("Defects", "Mängel", "Défauts");
            }
        }

        private string _Title;
        public string Title
        {
            get
            {
                return _Title;
            }
            set
            {
                _Title = value;
                NotifyOfPropertyChange(() => Title);
            }
        }
        private HomePageInfo HPI;

        public SnagsContainerViewModel(AppContext context, IComposedNavigationService navigation, SyncViewModel sync, RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel, TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel, HomePageInfo hpi)
        {
            Context = context;
            PrimaryNavigation = navigation;
            GetPickerViewModel = getPickerViewModel;
            GetMemberPickerViewModel = getMemberPickerViewModel;
            HPI = hpi;

            // Each completed sync clears this container's nested navigation stack.
            sync.SyncExecuted += new Action<object, EventArgs>(sync_SyncExecuted);
            Sync = sync;
        }

        public async Task CheckSyncProceed()
        {
            // Only a message is shown; the caller carries on after it is dismissed.
            if (Sync.Syncing)
            {
                await System.Windows.MessageBox.ShowAsync("Synchronisierung wird ausgeführt. Bitte vermeiden Sie währenddessen Einträge zu erstellen oder zu bearbeiten. Ansehen von Einträgen und herunterladen von Plänen ist uneingeschränkt möglich.", "Synchronisierung wird ausgeführt", "OK", "", true);
            }
        }

        void sync_SyncExecuted(object arg1, EventArgs arg2)
        {
            Navigation.Reset();
        }

        public async Task<Tree3Info> CheckMissingData()
        {
            // Pending bus points are handled first, then the tree info is awaited through
            // RequireAsync and returned.
            await CheckSubscriptions();
            return await RequireAsync(Context.DataSource.Snags.GetTreeInfo);
        }

        public async Task<List<RenderingInfoExt>> GetMarks(string mode)
        {
            // Also handed to the snag list as a delegate in OnActivate. The second argument is
            // always null here.
            return await Context.DataSource.Snags.GetMarks(mode,null);
        }


        public async Task CheckSubscriptions()
        {
            // Bank holidays are set on every call, before any bus point is looked at.
            await Context.DataSource.Snags.Manager.SetBankHolidays();

            // A waiting SetNewSnag point needs the snag list on top, so the nested stack is popped
            // until the list is active.
            if (Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Renderinginfo != null && Context.Bus.PointForNewSnag.Action == "SetNewSnag")
            {
                int counter = 0;
                if (!(Navigation.Active is SnagListViewModel))
                {
                    //iterate stack to find SnagListViewModel
                    while (Navigation.GetNavStackCount > 1)
                    {
                        if (Navigation.Active is SnagListViewModel)
                        {
                            break;
                        }
                        else
                        {
                            Navigation.GoBack(true);
                            counter++;
                            // The loop ends when the list is active, when only one entry is left
                            // on the stack, or after 21 back steps, since counter must exceed 20.
                            if (counter > 20) //break statement just in case
                            {
                                break;
                            }
                        }
                    }
                }
                

                //Ansicht Mängelliste
                if (Navigation.Active is SnagListViewModel && Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Renderinginfo != null && Context.Bus.PointForNewSnag.Action == "SetNewSnag")
                {
                    ((SnagListViewModel)Navigation.Active).CreateNewSnag(Context.Bus.PointForNewSnag);
                }

            }

            //Verknüpfung einer Marke mit einem Mangel
            if (Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Renderinginfo != null)
            {
                // Mark actions attach a mark to an existing snag. This branch returns at its end,
                // so the bus point is kept and is not cleared below.
                if (Context.Bus.PointForNewSnag.Action == "SetNewMark" || Context.Bus.PointForNewSnag.Action == "SetJumpToMark")
                {
                    bool foundActive = false;

                    if (Navigation.Active is SnagEditViewModel)
                    {
                        SnagEditViewModel sevm = (SnagEditViewModel) Navigation.Active;
                        // The bus stores a temporary snag id as a negative number, so SnagTempId
                        // -7 matches TemporaryRecordId 7, while a missing or non-negative temp id
                        // becomes -1. Otherwise TreeId must equal SnagId.
                        if ((sevm.SnagRec.TemporaryRecordId.HasValue && sevm.SnagRec.TemporaryRecordId == (Context.Bus.PointForNewSnag.SnagTempId.HasValue && Context.Bus.PointForNewSnag.SnagTempId.Value < 0 ? Math.Abs(Context.Bus.PointForNewSnag.SnagTempId.Value) : -1)) ||
                             (sevm.SnagRec.TreeId.HasValue && sevm.SnagRec.TreeId == Context.Bus.PointForNewSnag.SnagId))
                        {
                            ((SnagEditViewModel)Navigation.Active).DoSetMark();
                            foundActive = true;
                        }
                    }

                    // If the open editor is not the target, the stack is walked back to the list
                    // with the same 21-step limit, and the target is opened from there.
                    if (!foundActive)
                    {
                        int counter = 0;
                        //iterate stack of navigation to find correct Active
                        while (Navigation.GetNavStackCount > 1)
                        {
                            if (Navigation.Active is SnagListViewModel)
                            {
                                break;
                            }
                            else
                            {
                                Navigation.GoBack(true);
                                counter++;
                                if (counter > 20) //break statement just in case
                                {
                                    break;
                                }
                            }
                        }

                        if (Navigation.Active is SnagListViewModel)
                        {
                            SnagListItemViewModel sliv = null;
                            if (((SnagListViewModel)Navigation.Active).Snags != null)
                            {
                                if (Context.Bus.PointForNewSnag.SnagTempId.HasValue)
                                {
                                    sliv = ((SnagListViewModel)Navigation.Active).Snags.Where(s => s.Snag.TemporaryRecordId == (Context.Bus.PointForNewSnag.SnagTempId.HasValue && Context.Bus.PointForNewSnag.SnagTempId.Value < 0 ? Math.Abs(Context.Bus.PointForNewSnag.SnagTempId.Value) : -1)).FirstOrDefault();
                                }
                                // A positive SnagId is checked after the temp id, so its lookup
                                // result replaces any temp id match, even when the SnagId lookup
                                // finds nothing.
                                if (Context.Bus.PointForNewSnag.SnagId.HasValue && Context.Bus.PointForNewSnag.SnagId.Value > 0)
                                {
                                    sliv = ((SnagListViewModel)Navigation.Active).Snags.Where(s => s.Snag.TreeId == Context.Bus.PointForNewSnag.SnagId).FirstOrDefault();
                                }
                            }
                            

                            if (sliv != null)
                            {
                                // Opens the matched list entry. Nothing happens when no entry
                                // matched or when the list has no Snags.
                                sliv.Edit();
                            }
                        }
                    }

                    return;
                }
            }

            //neuer Punkt
            if (Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Action != "SetNewSnag")
            {
                // Points with any other action are dropped here, while a SetNewSnag point stays on
                // the bus.
                Context.Bus.PointForNewSnag = null;
            }

        }
        /// <summary>
        /// This runs as async void, so base.OnActivate only runs after the awaits finish, and
        /// exceptions thrown there are not observed by the caller.
        /// </summary>
        protected override async void OnActivate()
        {
            // The list is built once, and later activations keep the existing nested stack.
            if (Active == null)
            {
                await RequireAsync(Context.DataSource.Snags.GetTreeInfo);
                // The feedback flag is read once here and passed to the list as a fixed value.
                var isSnagFeedbackEnabled = await Context.DataSource.IsSnagFeedbackEnabledAsync();

                var slvm = new SnagListViewModel(
                    Context,
                    PrimaryNavigation,
                    Navigation,
                    GetPickerViewModel,
                    GetMemberPickerViewModel,
                    Sync,
                    HPI,
                    isSnagFeedbackEnabled,
                    GetMarks);

                // Attached before Navigation.Go, so an Initialized event raised during that call
                // is still received.
                slvm.Initialized += Slvm_Initialized;
                Navigation.Go(slvm);
            }
            base.OnActivate();
        }

        private async void Slvm_Initialized(object sender, ActivationEventArgs e)
        {
            // Routing only runs when a point with rendering info is waiting.
            if (Context.Bus.PointForNewSnag != null && Context.Bus.PointForNewSnag.Renderinginfo != null)
            {
                await CheckSubscriptions();
            }
        }
    }

}
