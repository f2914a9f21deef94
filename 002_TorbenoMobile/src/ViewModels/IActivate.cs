/*
 * Declares activation through an IsActive state, an Activated event and an Activate call.
 */
using System;

namespace Torbeno.Mobile.ViewModels
{
    public interface IActivate
    {
        bool IsActive { get; }
        event EventHandler<ActivationEventArgs> Activated;

        void Activate();
    }
}
