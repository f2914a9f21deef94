/*
 * Wraps one PresetGroup as an item in a bound list. Title reads the group's Name, Backgrnd is a
 * bindable string the view can set, and ChooseCommand hands the wrapped group to a callback
 * supplied by whoever created the item.
 */
using System;
using System.Windows.Input;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Cirrious.MvvmCross.Binding.Droid.BindingContext;
using Cirrious.MvvmCross.ViewModels;
using System.Threading.Tasks;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class SnagPresetGroupViewModel : PropertyChangedBase
    {
        private AppContext Context;
        private IComposedNavigationService Navigation;
        private IFragmentNavigationService FragmentNavigation;
        /// <summary>
        /// Supplied by the creator; ChooseGroup calls it with the wrapped group.
        /// </summary>
        private readonly Func<PresetGroup, Task> onPresetGroupChoosed;

        public PresetGroup PresetGroupItem { get; protected set; }

        /// <summary>
        /// Read from PresetGroupItem on each get, so the group passed to the constructor must not
        /// be null.
        /// </summary>
        public String Title
        {
            get { return PresetGroupItem.Name; }
        }
        private String backgrnd = "";
        public String Backgrnd
        {
            get { return backgrnd; }
            set { backgrnd = value; NotifyOfPropertyChange(() => Backgrnd); }
        }

        public SnagPresetGroupViewModel(AppContext context, IComposedNavigationService navigation, IFragmentNavigationService fragmentNavigation,
            PresetGroup presetGroup, Func<PresetGroup, Task> onPresetGroupChoosed)
        {
            Context = context;
            Navigation = navigation;
            FragmentNavigation = fragmentNavigation;
            PresetGroupItem = presetGroup;
            this.onPresetGroupChoosed = onPresetGroupChoosed;
        }

        public ICommand ChooseCommand
        {
            get { return new MvxCommand(ChooseGroup); }
        }

        /// <summary>
        /// The returned Task is not awaited, so the command returns before the callback's
        /// asynchronous work finishes.
        /// </summary>
        private void ChooseGroup()
        {
            onPresetGroupChoosed(PresetGroupItem);
        }

    }
}
