using System;
using System.Collections.Generic;
using Torbeno.Mobile.NorroTor;
using Torbeno.Mobile.NorroTor.ViewModels;
using Torbeno.Mobile.NorroTor.ViewModels.Tree3;

namespace Torbeno.Mobile
{
    /// <summary>
    /// The module tabs of the main page, in tab order. Sync, Setup, Help, the web portal, Files and
    /// Members are always there; Defects, Diary, Photos and QR plan scan only when the project's
    /// HomePageInfo switches them on (no HomePageInfo yet: off). Every module shares the one
    /// SyncViewModel, whose entry also carries it as SyncVM with syncExecuted attached. The title is
    /// the tab tag the main page switches on, so it is the container's ModuleName.
    /// </summary>
    public static class Modules
    {
        public static IEnumerable<ModuleInfo> GetModuleInfos(
            AppContext context,
            IComposedNavigationService navigation,
            Torbeno.HomePageInfo hpi,
            Action<object, EventArgs> syncExecuted,
            RoomEditViewModel.GetPickerViewModelDelegate getPickerViewModel,
            TreeMemberEditViewModel.GetPickerViewModelDelegate getMemberPickerViewModel)
        {
            var sync = new SyncViewModel(context);
            sync.SyncExecuted += syncExecuted;

            var modules = new List<ModuleInfo>();

            Action<Type, string, Func<FrameScreen>> add = (type, title, create) => modules.Add(new ModuleInfo
            {
                Type = type,
                Title = title,
                IsEnabled = true,
                New = create,
                ShowInTabNavigation = true,
                Sort = modules.Count + 1,
            });

            add(typeof(SyncViewModel), "Sync", () => sync);
            modules[0].SyncVM = sync;

            add(typeof(SettingsContainerViewModel), "Setup",
                () => new SettingsContainerViewModel(context, navigation, sync, hpi));
            add(typeof(HelpViewModel), context.Tr("Help", "Hilfe", "Aide"),
                () => new HelpViewModel(context, hpi, sync));
            add(typeof(ZaltenexWebContainerViewModel), "Zaltenex",
                () => new ZaltenexWebContainerViewModel(context));
            add(typeof(FileTreeContainerViewModel), context.Tr("Files", "Dateien", "Fichiers"),
                () => new FileTreeContainerViewModel(context, sync, getPickerViewModel, getMemberPickerViewModel, hpi));

            if (hpi != null && hpi.ModulMaengel)
                add(typeof(SnagsContainerViewModel), context.Tr("Defects", "Mängel", "Défauts"),
                    () => new SnagsContainerViewModel(context, navigation, sync, getPickerViewModel, getMemberPickerViewModel, hpi));

            if (hpi != null && hpi.ModulSiteDiary)
                add(typeof(DiaryContainerViewModel), context.Catalog.GetString("Bautagebuch"),
                    () => new DiaryContainerViewModel(context, navigation, sync, getPickerViewModel, hpi));

            if (hpi != null && hpi.ModulAnnoPictures)
                add(typeof(PictureShelfContainerViewModel), context.Tr("Photos", "Fotos", "Photos"),
                    () => new PictureShelfContainerViewModel(context, navigation, sync, getPickerViewModel, getMemberPickerViewModel));

            add(typeof(MembersContainerViewModel), context.Tr("Members", "Mitglieder", "Membres"),
                () => new MembersContainerViewModel(context));

            if (hpi != null && hpi.ModulQRScan)
                add(typeof(QRCodeScanContainerViewModel), "QR Planscan",
                    () => new QRCodeScanContainerViewModel(context, navigation, sync));

            return modules;
        }
    }
}
