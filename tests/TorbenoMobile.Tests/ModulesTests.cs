/*
 * Checks which tabs Modules.GetModuleInfos yields for each home page flag of a project: a context
 * is built on the device, and a local function sorts the modules by Sort and joins their titles
 * for comparison.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Torbeno;
using Torbeno.Mobile;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;
using Torbeno.Mobile.NorroTor.ViewModels;
using Xunit;
using AppContext = Torbeno.Mobile.AppContext;

namespace TorbenoMobile.Tests
{
    [Collection(MvxStartTests.Collection)]
    public class ModulesTests
    {
        static readonly Instrumentation Device = new Instrumentation();

        [Fact]
        public void EachHomePageInfoFlagAddsItsTabAtItsPlace()
        {
            // The view models notify through the main-thread dispatcher the Mvx set-up registers.
            Device.StartActivitySync(new Intent(Device.TargetContext, typeof(MvxStartTests.ProjectView)));
            var state = new AppState(() => new FileSystemAndroid(false), false);
            var context = new AppContext(state, null, new NetworkingAndroid(), new JsonSerializerWP7(), null);

            string Tabs(HomePageInfo hpi)
            {
                // Sorting by Sort fixes the tab order, so each flag's tab must land between the
                // fixed ones at the position asserted below.
                var modules = Modules.GetModuleInfos(context, null, hpi, (s, e) => { }, null, null).OrderBy(m => m.Sort).ToList();
                var sync = Assert.Single(modules, m => m.Type == typeof(SyncViewModel));
                // The sync tab hands out its existing view model instance instead of building a
                // new one.
                Assert.Same(sync.SyncVM, sync.New());
                return string.Join(",", modules.Select(m => m.Title));
            }

            const string always = "Sync,Setup,Hilfe,Zaltenex,Dateien,Mitglieder";
            // A null home page info and one with no flag set give the same six tabs.
            Assert.Equal(always, Tabs(null));
            Assert.Equal(always, Tabs(new HomePageInfo()));
            Assert.Equal("Sync,Setup,Hilfe,Zaltenex,Dateien,Mängel,Mitglieder", Tabs(new HomePageInfo { ModulMaengel = true }));
            Assert.Equal("Sync,Setup,Hilfe,Zaltenex,Dateien,Bautagebuch,Mitglieder", Tabs(new HomePageInfo { ModulSiteDiary = true }));
            Assert.Equal("Sync,Setup,Hilfe,Zaltenex,Dateien,Fotos,Mitglieder", Tabs(new HomePageInfo { ModulAnnoPictures = true }));
            // The QR tab sorts after Mitglieder, unlike the other flag tabs.
            Assert.Equal("Sync,Setup,Hilfe,Zaltenex,Dateien,Mitglieder,QR Planscan", Tabs(new HomePageInfo { ModulQRScan = true }));
            Assert.Equal("Sync,Setup,Hilfe,Zaltenex,Dateien,Mängel,Bautagebuch,Fotos,Mitglieder,QR Planscan",
                Tabs(new HomePageInfo { ModulMaengel = true, ModulSiteDiary = true, ModulAnnoPictures = true, ModulQRScan = true }));
        }
    }
}
