/*
 * Container screen for the Zaltenex web module. On initialization it navigates to a
 * ZaltenexWebViewModel for the same context before the base initialization runs; activation adds
 * nothing to the base behaviour.
 */
using System;
using System.IO.Compression;
using Torbeno;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class ZaltenexWebContainerViewModel : FrameScreen
    {
        AppContext Context;

        public string ModuleName
        {
            get
            {
                return "Zaltenex";
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
        }

        protected override void OnInitialize()
        {
            Navigation.Go(new ZaltenexWebViewModel(Context));

            base.OnInitialize();
        }

        public ZaltenexWebContainerViewModel(AppContext context)
        {
            Context = context;
        }
    }


}
