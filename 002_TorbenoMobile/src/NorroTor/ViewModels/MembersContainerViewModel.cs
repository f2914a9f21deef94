/*
 * Container screen for the member module. On each activation it loads the users info through
 * RequireAsync, creates a MemberListViewModel for it and navigates to that child. Refresh compares
 * the first group's color with the current tab color and rebuilds through ReActivate when they
 * differ.
 */
using System;
using System.Threading.Tasks;
using System.IO.Compression;
using Torbeno;
using System.Net.Http;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class MembersContainerViewModel : FrameScreen
    {
        AppContext Context;
        public string ModuleName
        {
            get
            {
                return Context.Tr("Members", "Mitglieder", "Membres");
            }
        }

        MemberListViewModel ChildVM;

        protected async override void OnActivate()
        {
            // Because the method is async void, base.OnActivate runs only after the load has
            // completed, and the caller does not wait for it.
            var userinfo = await RequireAsync(() => Context.DataSource.GetUsersInfo());

            ChildVM = new MemberListViewModel(Context, Navigation, userinfo);

            Navigation.Go(ChildVM);

            base.OnActivate();
        }

        public void ReActivate()
        {
            if (Active != null)
            {
                // Navigation is reset only when a screen was active, and Active is cleared before
                // the rebuild.
                Navigation.FullReset();
            }

            Active = null;

            OnActivate();
        }

        public async Task<UserInfo> CheckMissingData()
        {
            return await RequireAsync(() => Context.DataSource.GetUsersInfo());
        }


        protected override void OnInitialize()
        {
            base.OnInitialize();
        }

        public MembersContainerViewModel(AppContext context)
        {
            Context = context;
        }

        public void Refresh()
        {
            if (ChildVM != null && Context != null)
            {
                var color = Context.CurrentSpace.GetTabHostSelectedBackgroundColor();

                // When there are no groups yet, wasColor equals color, so no reload happens.
                var wasColor = ChildVM.Members != null && ChildVM.Members.Count > 0 ? ChildVM.Members[0].Color : color;

                if (wasColor != color)
                    ReActivate();
            }
        }

        public bool CanGoHome
        {
            get { return !Navigation.DoBack(); }
        }
    }
}
