using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Torbeno;
using Torbeno.Mobile;
using Xunit;

namespace TorbenoMobile.Tests
{
    // The snag records file (psMaengel/records.jsv) as the snag screens keep it: seeded from the
    // cached tree, rewritten on every edit and read back on the next load, from its newest backup
    // when it can no longer be read.
    [Collection(MvxStartTests.Collection)]
    public class RecordStoreTests
    {
        [Fact]
        public async Task EditedSnagIsReadBackFromTheRecordsFileWithItsImageAndCoordinate()
        {
            using var app = await AppOnDevice.StartAsync();
            var space = await app.AddCurrentSpaceAsync(new ServerSettings { Host = "http://127.0.0.1:9", ProjectName = "P", UserName = "u", Password = "x" });
            // The tree as the snag sync caches it.
            await space.WriteTextAsync("psMaengel\\psMangel\\Tree3Info.json", JsonConvert.SerializeObject(SnagTree.Create()));
            var manager = app.Context.DataSource.Snags.Manager;

            var snag = Assert.Single(await manager.GetCurrentSnags());
            snag.Image1.Value = new ImageInfo(true, 5003, ".jpg", ImageSize.None);
            snag.Coordinate.Value = new GeoCoordinate(52.52, 13.405, 34.5);
            snag.InitialDeadline.Value = new DateTime(2027, 1, 15);
            snag.Remarks.Value = "Riss, 2 cm; \"Ecke\"";
            await manager.SaveAsync(snag);
            manager.Reset();
            var back = Assert.Single(await manager.GetCurrentSnags());

            Assert.NotSame(snag.Record, back.Record);
            Assert.Equal(41, back.TreeId);
            Assert.False(back.Synced);
            Assert.True(back.Image1.Value.IsLocalOnly);
            Assert.Equal(5003, back.Image1.Value.Id);
            Assert.Equal("images/local/None/0001/5003.jpg", back.Image1.Value.GetRelativePath());
            Assert.Equal("52.52, 13.405, 34.5", back.Coordinate.Value.ToString());
            Assert.Equal(new DateTime(2027, 1, 15), back.InitialDeadline.Value);
            Assert.Equal("Riss, 2 cm; \"Ecke\"", back.Remarks.Value);
            Assert.Equal(2, back.Status.Value);
            Assert.Equal(12.5, back.Costs.Value);

            // A records file cut off to nothing gives way to its newest backup, the last edit but one.
            back.Remarks.Value = "Riss, 3 cm";
            await manager.SaveAsync(back);
            await Task.Delay(5);
            back.Remarks.Value = "Riss, 4 cm";
            await manager.SaveAsync(back);
            await space.WriteTextAsync("psMaengel\\records.jsv", "");
            manager.Reset();
            Assert.Equal("Riss, 3 cm", Assert.Single(await manager.GetCurrentSnags()).Remarks.Value);
        }
    }
}
