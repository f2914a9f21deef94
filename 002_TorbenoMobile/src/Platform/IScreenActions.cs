/*
 * A presenter registers an IFragmentHost for each view-model type; the host's Show takes a Screen
 * and returns a bool.
 */
using Torbeno.Mobile.NorroTor;
using System;

namespace Torbeno.Mobile.Platform
{
    public interface ICustomPresenter
    {
        void Register(Type viewModelType, IFragmentHost host);
    }

    public interface IFragmentHost
    {
        bool Show(Screen screen);
    }
}
