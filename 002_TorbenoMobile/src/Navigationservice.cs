/*
 * Event argument types for navigation. ComposedNavigatingEventArgs wraps a platform
 * NavigatingCancelEventArgs, exposing its Uri and passing Cancel through to it.
 * FragmentNavigatingEventArgs carries the target frame view model and an invisible flag for the
 * fragment navigation service.
 */
using Torbeno.Mobile.ViewModels;
using Torbeno.Mobile.NorroTor;
using System;
using System.Windows;
using System.Windows.Navigation;

namespace Torbeno.Mobile
{
    public class ComposedNavigatingEventArgs : EventArgs
    {
        private Action SetExit;
        private bool _Exiting;
        public bool Exiting
        {
            get { return _Exiting; }
            // Assigning Exiting invokes the callback passed to the constructor.
            set
            {
                _Exiting = true;
                SetExit();
            }
        }

        public Uri Uri { get; private set; }

        private System.Windows.Navigation.NavigatingCancelEventArgs E { get; set; }
        /// <summary>
        /// Reads and writes go to the wrapped platform arguments, so setting Cancel here cancels
        /// that navigation.
        /// </summary>
        public bool Cancel
        {
            get
            {
                return E.Cancel;
            }
            set
            {
                E.Cancel = value;
            }
        }

        public bool Resetting { get; private set; }

        public ComposedNavigatingEventArgs(NavigatingCancelEventArgs e, bool resetting, Action setExit)
        {
            SetExit = setExit;
            E = e;
            Uri = e.Uri;
            Resetting = resetting;
        }
    }
}


namespace Torbeno.Mobile
{
    public class FragmentNavigatingEventArgs : EventArgs
    {
        private Torbeno.Mobile.NorroTor.ViewModels.FrameViewModelBase _ViewModel;
        public bool Invisible { get; protected set; }
        public Torbeno.Mobile.NorroTor.ViewModels.FrameViewModelBase ViewModel { get { return _ViewModel; } }

        /// <summary>
        /// vm may be null, because the navigation service passes items through an "as
        /// FrameViewModelBase" cast.
        /// </summary>
        public FragmentNavigatingEventArgs(Torbeno.Mobile.NorroTor.ViewModels.FrameViewModelBase vm, bool invisible)
        {
            _ViewModel = vm;
            Invisible = invisible;
        }
    }
}
