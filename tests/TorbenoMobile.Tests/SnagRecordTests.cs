/*
 * Checks how a SnagRecord over a server snag tree reads typed field values and writes edits back.
 * SnagTree.Create builds a tree of seven fields and one item whose values are all strings.
 * TreeRecordReader turns that item into a single TreeRecord, which the SnagRecord wraps together
 * with the field list. The test then edits two fields and follows the change into the record's
 * values, its synced flag, the ModifiedAsync count and the item that GetItem builds for upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torbeno;
using Torbeno.Dto;
using Torbeno.Mobile;
using Torbeno.Mobile.Data;
using Xunit;
using static Torbeno.Tree3Info.Field;

namespace TorbenoMobile.Tests
{
    // A snag of the list as the snag screens edit it: typed values read from its TreeRecord, and
    // edits written back into the record that the sync uploads.
    public class SnagRecordTests
    {
        [Fact]
        public async Task FieldValuesAreReadTypedAndEditsReachTheRecordAndTheUpload()
        {
            var tree = SnagTree.Create();
            var record = TreeRecordReader.GetRecords(tree).Single();
            var snag = new SnagRecord(tree.Fields, record);
            int modified = 0;
            // Counts each change notification, so the test can check how many edits raised one.
            snag.ModifiedAsync = (s, e) => { modified++; return Task.CompletedTask; };

            Assert.Equal(2, snag.Status.Value);
            Assert.Equal(new DateTime(2026, 12, 24), snag.InitialDeadline.Value);
            Assert.Equal(12.5, snag.Costs.Value);
            Assert.False(snag.Image1.Value.IsLocalOnly);
            Assert.Equal(123, snag.Image1.Value.Id);
            Assert.Equal(13.4, snag.Coordinate.Value.Longitude);
            Assert.True(snag.Synced);

            snag.Remarks.Value = "Riss, 2 cm";
            snag.Status.Value = 3;
            // Assigning the value the field already holds raises no ModifiedAsync, so these three
            // assignments give a count of 2.
            snag.Remarks.Value = "Riss, 2 cm";

            Assert.Equal("Riss, 2 cm", record.Values["Char012"]);
            Assert.Equal(3, record.Values["Char002"]);
            Assert.False(record.Synced);
            Assert.False(snag.Synced);
            Assert.Equal(2, modified);
            var item = await record.GetItem(null, tree.Fields);
            // The upload item holds every value as text in field order, so the status stored as
            // the int 3 goes back as "3".
            Assert.Equal(new[] { "M-41", "3", "Riss, 2 cm", "20261224", "12.5", "123", "52.5, 13.4" }, item.Values);

            // A field the server's tree does not have cannot be read.
            Assert.Throws<ArgumentException>(() => snag.Priority);
        }
    }

    // A snag tree as the server sends it for getTree3: one item with a value per field.
    static class SnagTree
    {
        public static Tree3Info Create()
        {
            return new Tree3Info
            {
                Fields = new List<Tree3Info.Field>
                {
                    Field("treeNum1", ITypeEnum.Str),
                    Field("Char002", ITypeEnum.Int),
                    Field("Char012", ITypeEnum.Str),
                    Field("Date002", ITypeEnum.Date),
                    Field("Real001", ITypeEnum.Real),
                    Field("Int001", ITypeEnum.Image),
                    Field("Char024", ITypeEnum.Geo),
                },
                Items = new List<Tree3Info.Item>
                {
                    new Tree3Info.Item { TreeId = 41, Values = new List<object> { "M-41", "2", "alt", "20261224", "12.5", "123", "52.5, 13.4" } },
                },
            };
        }

        /// <summary>
        /// Gives each field the same Intern and Head name and read-write access, so every field of
        /// the tree can be edited.
        /// </summary>
        private static Tree3Info.Field Field(string intern, ITypeEnum type)
        {
            return new Tree3Info.Field { Intern = intern, Head = intern, IType = type, Access = AccEnum.READ_WRITE };
        }
    }
}
