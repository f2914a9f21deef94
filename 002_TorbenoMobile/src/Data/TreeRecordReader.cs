/*
 * Converts raw tree record values into typed values, with one converter per field chosen by the
 * field's type and keyed by its intern name. Server items hold values by position, so
 * GetServerReadFunctions returns converters in field order. Local TreeRecords hold values by name,
 * so GetLocalReadFunctions returns a dictionary, and both wrap GetReadFunctions. The static entry
 * points build a reader per field list, convert each record and normalize tree IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torbeno.Dto;
using Field = Torbeno.Tree3Info.Field;
using Item = Torbeno.Tree3Info.Item;

namespace Torbeno.Mobile.Data
{
    public class TreeRecordReader
    {
	    public delegate object ServerRecordReadDelegate(List<object> values);
	    public delegate object LocalRecordReadDelegate(TreeRecord values);

	    private IList<Field> fields;

	    protected TreeRecordReader(IList<Field> fields)
		{
			this.fields = fields;
		}

		protected IList<ServerRecordReadDelegate> GetServerReadFunctions()
		{
		    var result = new List<ServerRecordReadDelegate>();
		    var readDelegates = GetReadFunctions();
		    // Builds one delegate per field, in field order, so delegate i converts value i of an
		    // item.
		    for (var i = 0; i < this.fields.Count; i++)
		    {
		        // Copies the index so each closure keeps its own position. Capturing i directly
		        // would leave every delegate reading index fields.Count.
		        var i1 = i;
		        var field = this.fields[i];
		        var readDelegate = readDelegates[field.Intern];
		        result.Add(delegate(List<object> values) { return readDelegate(values[i1]); });
		    }

		    return result;
		}

	    protected IDictionary<string, LocalRecordReadDelegate> GetLocalReadFunctions()
	    {
	        var result = new Dictionary<string, LocalRecordReadDelegate>();
	        foreach (var pair in GetReadFunctions())
	        {
	            var key = pair.Key;
	            var readFunc = pair.Value;
	            // key and readFunc are declared inside the loop, so each closure captures its own
	            // pair.
	            result.Add(key, delegate(TreeRecord values) { return readFunc(values.Values[key]); });

	        }

	        return result;
	    }

	    protected IDictionary<string, Func<object, object>> GetReadFunctions()
		{
			var result = new Dictionary<string, Func<object, object>>();
			for (int i = 0; i < this.fields.Count; i++)
			{
				var field = this.fields[i];
				var intern = field.Intern;
			    var itype = field.IType;
				Func<object, object> readFunc;
				switch (itype)
				{
					case Field.ITypeEnum.Str:
						readFunc = ReadString;
						break;
					case Field.ITypeEnum.Int:
						readFunc = ReadNullableInt2;
					    break;
				    case Field.ITypeEnum.SpinIndex:
				        readFunc = ReadImageInfo;
				        break;
				    case Field.ITypeEnum.Geo:
				        readFunc = ReadGeoCoordinate;
				        break;
				    case Field.ITypeEnum.Date:
				    case Field.ITypeEnum.Age:
				        readFunc = ReadNullableDateTime;
				        break;
				    case Field.ITypeEnum.Composed:
				        // Composed fields are typed by the prefix of their intern name. Int and
				        // Date are matched case-sensitively and Real in any case, so realWidth
				        // reads as a real while intDepth falls through to ReadString.
				        if (intern.StartsWith("Int"))
				            readFunc = ReadNullableInt;
				        else if (intern.StartsWith("Date"))
				            readFunc = ReadNullableDateTime;
				        else if (intern.StartsWith("Real", StringComparison.OrdinalIgnoreCase))
				            readFunc = ReadNullableReal;
				        else
				            readFunc = ReadString;
				        break;
				    case Field.ITypeEnum.Real:
				        readFunc = ReadNullableReal;
				        break;
				    default:
						readFunc = ReadString;
						break;
				}

				// A duplicate intern name makes Add throw an ArgumentException, so intern names
				// must be unique within the field list.
				result.Add(intern, readFunc);
			}

			return result;
		}

	    private string ReadString(object o)
	    {
	        if (o == null)
	            return "";
	        if (o.GetType() == typeof(string))
	            return (string) o;
            return o.ToString();
	    }

	    private object ReadNullableInt(object o)
	    {
	        if (o == null)
	            return null;
            if (o.GetType() == typeof(int?))
                return o;

            // A null parse result is returned unchanged, unlike in ReadNullableInt2.
            return Parse.IntOrNull(ReadString(o));
	    }

	    private object ReadNullableInt2(object o)
	    {
	        if (o == null)
	            return null;
	        if (o.GetType() == typeof (int?))
	            return o;

	        // A null input stays null, but a value that fails to parse becomes 0, so for Int
	        // fields the text abc reads as 0.
	        var intResult = Parse.IntOrNull(ReadString(o));
	        if (intResult == null)
	            intResult = 0;

	        return intResult;
	    }

        private object ReadNullableReal(object o)
        {
            if (o == null)
                return null;
            if (o is double?)
                return o;

            var text = ReadString(o);
            // Tries the server number format first and falls back to the local one, returning null
            // only if both give null.
            var doubleResult = Parse.DoubleOrNullServer(text);
            if (doubleResult == null)
                doubleResult = Parse.DoubleOrNullLocal(text);

            return doubleResult;
        }

        private object ReadNullableDateTime(object o)
        {
            if (o == null)
                return null;

            if (o is DateTime?)
                return o;

            var text = ReadString(o);
            // Tries the compact eight-digit yyyyMMdd form first, read with German culture and
            // treated as UTC, then falls back to the general parse.
            var dateResult = Parse.DateTimeOrNull(text, 
                                                  @"yyyyMMdd", 
                                                  new System.Globalization.CultureInfo("de-DE"),
                                                  System.Globalization.DateTimeStyles.AssumeUniversal);
            if (dateResult == null)
                dateResult = Parse.DateTimeOrNull(text);
            return dateResult;

        }

	    private object ReadImageInfo(object o)
	    {
	        if (o == null)
	            return null;
	        if (o.GetType() == typeof (ImageInfo))
	            return o;

	        // A missing number or a value of zero or below yields null. A positive result such as
	        // 3 is passed to TreeDataSource.GetStandardImageInfo.
	        var result = (int?) ReadNullableInt(o);

	        if (result == null || result.Value <= 0)
	            return null;
	        else
                return TreeDataSource.GetStandardImageInfo(result.Value);
	    }

        private object ReadGeoCoordinate(object o)
        {
            if (o == null)
                return null;
            if (o is GeoCoordinate)
                return o;

            return GeoCoordinate.Parse(ReadString(o));
        }

        public static TreeRecord[] GetRecords(Tree3Info ti)
		{
			return GetRecords(ti, null);
		}

	    /// <summary>
	    /// Builds one reader and its converters for the whole tree, then converts every item. A
	    /// null include keeps all records; otherwise include receives the normalized tree ID.
	    /// </summary>
	    public static TreeRecord[] GetRecords(Tree3Info ti, Func<int?, bool> include)
	    {
	        var fields = ti.Fields;
	        var reader = new TreeRecordReader(fields);

            var items = ti.Items; 
		    var serverReadFunctions = reader.GetServerReadFunctions(); 
		    var result = new List<TreeRecord>();
	        foreach (var item in items)
	        {
	            var value = GetRecord(fields, serverReadFunctions, item);
	            // Records built from server data start out synced.
	            value.Synced = true;

                // The Char049 value is compared with each mark's ID as text. The first mark with
                // the same tree ID and a source file is attached, or null when there are no marks
                // or the value is blank.
                var markId = value.GetValueOrDefault<string>("Char049");
                var mark = ti.Marks == null || string.IsNullOrWhiteSpace(markId)
                               ? null
                               : ti.Marks.FirstOrDefault(m => m.TreeId == item.TreeId &&
                                                                m.SourceFileId != null &&
                                                                m.ID.ToString() == markId);
                value.Mark = mark;

                if (include == null || include(value.TreeId))
                    result.Add(value);
	        }

	        return result.ToArray();
	    }

	    public static TreeRecord GetRecord(List<Field> fields, Item item)
	    {
	        var fields1 = fields;
	        var reader = new TreeRecordReader(fields1);
            var readers = reader.GetServerReadFunctions();
	        return GetRecord(fields, readers, item);
	    }

	    private static TreeRecord GetRecord(List<Field> fields, IList<ServerRecordReadDelegate> readers, Item item)
	    {
	        var treeId = NormalizeTreeId(item.TreeId);
	        var result = new TreeRecord {TreeId = treeId};
	        var itemValues = item.Values;
	        // Loops over the item's values, so an item with more values than there are fields
	        // throws.
	        for (var i = 0; i < itemValues.Count; i++)
	        {
	            var intern = fields[i].Intern;
	            result.Values.Add(intern, readers[i](itemValues));
	        }

	        return result;
	    }

	    private static int? NormalizeTreeId(int? temp)
	    {
	        // Zero and negative IDs become null, and null stays null because the lifted comparison
	        // is false; 5 stays 5.
	        return temp < 1 ? null : temp;
	    }

        /// <summary>
        /// Reconverts local records through the field converters. Values whose intern name has no
        /// field are dropped, and the ID, temporary ID, sync flag and mark are carried over.
        /// </summary>
        public static TreeRecord[] GetRecords(IList<Field> fields, ICollection<TreeRecord> records)
        {
            var reader = new TreeRecordReader(fields);
            var readers = reader.GetLocalReadFunctions();
            var result = new TreeRecord[records.Count];
            int i = 0;
            foreach (var record in records)
            {
                var newValue = new TreeRecord
                    {
                        TreeId = NormalizeTreeId(record.TreeId),
                            TemporaryRecordId = record.TemporaryRecordId,
                            Synced = record.Synced,
                            Mark = record.Mark
                    };
                foreach (var pair in record.Values)
                {
                    var intern = pair.Key; 
                    if (readers.ContainsKey(intern))
                        newValue.Values.Add(intern, readers[intern](record));
                }

                result[i] = newValue;
                i++;
            }

            return result;
        }

        /// <summary>
        /// Exposes the intern-to-converter map for a field list, under the same unique-name rule.
        /// </summary>
        public static IDictionary<string, Func<object, object>> GetReadFunctions(IList<Field> fields)
	    {
	        var reader = new TreeRecordReader(fields);
	        return reader.GetReadFunctions();
	    }
	}
}
