/*
 * One entry of the module menu. Activating it runs the delegate supplied by its creator; for
 * modules shown in the tab navigation, it then raises the static NotifyDataReady event with the
 * module name. Because the event is static, every subscriber hears activations of all module
 * items.
 */
using System;
using System.Windows.Input;
using Torbeno.Mobile.NorroTor.ViewModels;
using Cirrious.MvvmCross.ViewModels;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class ModuleItemViewModel : PropertyChangedBase
    {
        Action ActivateModuleDelegate;

        string _Name;
        public string Name { get { return _Name; } set { _Name = value; NotifyOfPropertyChange(() => Name); } }

        bool _ShowInTabs;
        public bool ShowInTabNavigation { get { return _ShowInTabs; } set { _ShowInTabs = value; NotifyOfPropertyChange(() => ShowInTabNavigation); } }

        string _Kachel = "dfsdf";
        public string Kachel { get { return _Kachel; }set {_Kachel = value; NotifyOfPropertyChange(() => Kachel); } }

        public delegate void OnTabChanged(TabChangedData Data);
        public static event OnTabChanged NotifyDataReady;

        public ModuleItemViewModel(Action activate)
        {
            ActivateModuleDelegate = activate;
        }

        public void ActivateModule()
        {
            ActivateModuleDelegate();

            // Subscribers are told only after the delegate returns, and only for tab-navigation
            // modules.
            if (ShowInTabNavigation && NotifyDataReady != null) {
                NotifyDataReady.Invoke(new TabChangedData(this.Name));
            }
        }

        public ICommand ActivateModuleCommand
        {
            get { return new MvxCommand(ActivateModule); }
        }

        /// <summary>
        /// Runs the same ActivateModule as ActivateModuleCommand.
        /// </summary>
        public ICommand ActivateModuleCommandAndroid
        {
            get { return new MvxCommand(ActivateModule); }
        }
    }
}
