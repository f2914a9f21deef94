using System.Collections.Generic;
using System.Linq;
using Torbeno.Mobile;

namespace Torbeno
{
    /// <summary>
    /// Definition and content of one server tree (snag list or site diary) as the server sends it
    /// for "getTree3": the fields, the items with one value per field, the marks and the presets.
    /// </summary>
    public class Tree3Info
    {
        public List<Field> Fields { get; set; }
        public List<Item> Items { get; set; }
        public List<RenderingInfoExt> Marks { get; set; }
        public List<PresetGroup> Presets { get; set; }
        public List<TreeTypeFieldMapping> FieldTypeMappings { get; set; }
        public bool UserCanAddItems { get; set; }

        public bool ContainsField(string intern)
        {
            return Fields.Any(f => f.Intern == intern);
        }

        public Field GetFieldOrNullByName(string intern)
        {
            return Fields.FirstOrDefault(f => f.Intern == intern);
        }

        public class Field
        {
            // The server gives a field one of three access levels. The app's code names each level
            // in several ways, so the names of one level share its value.
            public enum AccEnum
            {
                NoAccess = 0,
                noAccess = NoAccess,
                none = NoAccess,
                notavailable = NoAccess,
                Denied = NoAccess,
                Prohibited = NoAccess,
                HIDDEN = NoAccess,
                Invisible = NoAccess,

                ReadOnly = 1,

                READ_WRITE = 2,
                Editable = READ_WRITE,
                Edit = READ_WRITE,
                Write = READ_WRITE,
                Enabled = READ_WRITE,
                ENABLED = READ_WRITE,
                Normal = READ_WRITE,
            }

            // The field's data type. An image field is read as ImageInfo (SpinIndex), cleared and
            // parsed back as Image or Field8 and sent as SnagImageList, and a position field is
            // read as Geo and parsed back as Map or Field12: those names share one value each.
            public enum ITypeEnum
            {
                Str = 0,
                Int = 1,
                Real = 2,
                Date = 3,
                Age = 4,
                Composed = 5,

                Image = 6,
                SpinIndex = Image,
                SnagImageList = Image,
                Field8 = Image,

                Geo = 7,
                Map = Geo,
                Field12 = Geo,

                PK = 8,
                Identity = 9,
                Insert = 10,
                Message = 11,
                PsType = 12,
                File = 13,
                ItemTypePicker = 14,
                Field2 = 15,
            }

            public string Intern { get; set; }
            public string Head { get; set; }
            public ITypeEnum IType { get; set; }
            public AccEnum Access { get; set; }
            public string DefaultValue { get; set; }
            public string DefaultFunc { get; set; }
            public bool IsFilterField { get; set; }
            public bool IsReadOnlyWhenNotAssignedToSelf { get; set; }

            // One row per option: [0] id, [1] text, [2] CSS colour such as "color: #FF0000;".
            public List<List<string>> OptionValues { get; set; }
        }

        // One record of the tree: its values stand in the order of the fields.
        public class Item
        {
            public int? TreeId { get; set; }
            public List<object> Values { get; set; }

            public Item()
            {
                Values = new List<object>();
            }
        }

        // One stored change of a field, kept by the former change store (Changes.json).
        public class Change : IIdentifyable
        {
            public int Id { get; set; }
            public int TreeId { get; set; }
            public int? TemporaryId { get; set; }
            public string Intern { get; set; }
            public object ValueNew { get; set; }
        }

        // Upload of the changed values of a record that the server knows ("upTree3ChangedItem").
        public class UpChangesUp
        {
            public int TreeId { get; set; }
            public List<ChValue> ChValues { get; set; }
            public List<ImageTransferWrapper> Images { get; set; }
            public List<RenderingInfoExt> Marks { get; set; }

            public UpChangesUp()
            {
                ChValues = new List<ChValue>();
            }

            public class ChValue
            {
                public string Intern { get; set; }
                public string ValueOld { get; set; }
                public string ValueNew { get; set; }
            }
        }

        // Upload of a record made on the device ("upTree3NewItem").
        public class UpNewItemUp
        {
            public Item Item { get; set; }
            public List<Field> Fields { get; set; }
            public List<ImageTransferWrapper> Images { get; set; }
            public List<RenderingInfoExt> Marks { get; set; }
        }

        // The server's answer to an upload; Status is "ok" when it was taken.
        public class UpItemAnswer
        {
            public string Status { get; set; }
            public string Message { get; set; }
        }

        // The fields hidden for records of one type (TypeId is the type's option id as text).
        public class TreeTypeFieldMapping
        {
            public string TypeId { get; set; }
            public List<string> HiddenFields { get; set; }
        }
    }
}
