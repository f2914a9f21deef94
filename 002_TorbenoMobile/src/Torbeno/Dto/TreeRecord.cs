/*
 * Keeps one record as a loosely typed map from field keys to values, and turns those values into
 * the strings sent to the server. GetItem walks the fields in order, reads each value with
 * GetValue, and formats it with GetValueString. Image fields become an image Id, or for local-only
 * images a file name built from the file's creation time. DateTimes become yyyyMMdd strings and
 * doubles use invariant formatting. GetOldValueString follows the same path but maps null to an
 * empty string.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using static Torbeno.Tree3Info;

using System;
using System.Globalization;
using Torbeno.Mobile;

namespace Torbeno.Dto
{
	[DebuggerDisplay("TreeId = {TreeId}, TemporaryRecordId = {TemporaryRecordId}")]
	public class TreeRecord : ITreeIdentifyable
	{
		public int? TreeId { get; set; }
		public int? TemporaryRecordId { get; set; }

        /// <summary>
        /// This flag indicates if record has been synced to server
        /// </summary>
        public bool Synced {get;set;}

		public RenderingInfoExt Mark { get; set; }
		/// <summary>
		/// Keys are field Intern names; GetValue reads them.
		/// </summary>
		public Dictionary<string, object> Values { get; set; }

		public TreeRecord()
		{
			Values = new Dictionary<string, object>();
		}

		public T GetValueOrDefault<T>(string key)
		{
			// This is a direct cast, so a stored value of another type throws
			// InvalidCastException. A missing key yields default(T).
			if (Values.TryGetValue(key, out object o)) return (T)o;

			return default(T);
		}

		/// <summary>
		/// Values are compared by their ToString output, so two nulls are equal, and 1.0 and 1 as
		/// doubles are equal because both print as "1".
		/// </summary>
		public static bool Equal<T>(T o1, T o2)
		{
			string s1 = o1 is null ? null : o1.ToString();
			string s2 = o2 is null ? null : o2.ToString();
			return s1 == s2;
		}

		/// <summary>
		/// Returns false and leaves the dictionary alone when the new value equals the stored one
		/// under Equal. Otherwise it adds or overwrites the value and returns true. If the stored
		/// value is not a T, the cast throws.
		/// </summary>
		public bool SetValue<T>(string key, T value)
		{
			if (Values.TryGetValue(key, out object o))
			{
				if (Equal<T>((T)o, value)) return false;
			}

			Values[key] = value;

			return true;
		}

        public static async Task<string> GetStandardFileName(Space space, Uri u)
        {
            // Reading Value throws InvalidOperationException if the space reports no creation
            // date. The extension is kept from the original path, so a ".jpg" file ends in ".jpg".
            return (await space.GetFileCreatedDateAsync(u.OriginalString)).Value.ToString("yyMMdd-HHmmss") 
                + System.IO.Path.GetExtension(u.OriginalString);
        }

        public static async Task<string> GetValueString(Space space, Field field, object valueNew)
        {
            string r;

            // Special
            ImageInfo ii = null;
            // Only image-list fields get their value read as an ImageInfo. A string is parsed, and
            // if parsing returns null the value falls through to the plain-value branch below.
            if (field.IType == Field.ITypeEnum.SnagImageList)
            {
                if (valueNew is ImageInfo iii) ii = iii;
                else if (valueNew is string s) ii = ImageInfo.Parse(s);
            }

            if (ii == null)
            {
                if (valueNew is DateTime dt)
                {
                    r = dt.ToString("yyyyMMdd");
                }
                else
                {
                    // A null value is replaced by the field's default. GetOldValueString uses an
                    // empty string instead.
                    r = valueNew is null ? field.DefaultValue : ConvertToMoCoStringValue(valueNew);
                }
            }
            else
            {
                // Local-only images have no server Id yet, so they are identified by their
                // standard file name.
                if (ii.IsLocalOnly) r = await GetStandardFileName(space, ii);
                else r = ii.Id.ToString();
            }

            return r;
        }

        private static string ConvertToMoCoStringValue(object valueNew)
        {
            string res = "";
            // A boxed double matches double? here, so 1.5 becomes "1.5" in every culture. Other
            // types use ToString, which may depend on culture.
            if (valueNew != null && valueNew is double?)
                res = ((double?)valueNew).Value.ToString(CultureInfo.InvariantCulture);
            else
                res = valueNew.ToString();
            return res;
        }

        /// <summary>
        /// Same path as GetValueString, except that null gives "" rather than the field default.
        /// </summary>
        public static async Task<string> GetOldValueString(Space space, Field field, object valueNew)
		{
            string r;

            // Special
            ImageInfo ii = null;
			if (field.IType == Field.ITypeEnum.SnagImageList)
			{
				if (valueNew is ImageInfo iii) ii = iii;
				else if (valueNew is string s) ii = ImageInfo.Parse(s);
			}

			if (ii == null)
			{
				if (valueNew is DateTime dt)
				{
					r = dt.ToString("yyyyMMdd");
				}
				else
				{
                    r = valueNew is null ? "" : ConvertToMoCoStringValue(valueNew);
				}
			}
			else
			{
				if (ii.IsLocalOnly) r = await GetStandardFileName(space, ii);
				else r = ii.Id.ToString();
			}

			return r;
        }

        public static async Task<string> GetStandardFileName(Space space, ImageInfo ii)
        {
            return await GetStandardFileName(space, ii, true);
        }

        public static async Task<string> GetStandardFileName(Space space, ImageInfo ii, bool checkLokalStatus)
        {
            // Throws when the image is not local and the check is on. The overload without the
            // flag always checks.
            if (ii.IsLocalOnly == false & checkLokalStatus) throw new ArgumentException("Must be local", nameof(ii));

            // When the current relative path is missing, the older path layout is used.
            if (await space.ExistsAsync(ii.GetRelativePath()))
                return await GetStandardFileName(space, new Uri(ii.GetRelativePath(), UriKind.Relative));
            else
                return await GetStandardFileName(space, new Uri(ii.GetRelativePath_OLD(), UriKind.Relative));
        }

		public async Task<Item> GetItem(Space space, IList<Field> fields)
		{
			Item r = new Item();

			// Item.Values is filled in the same order as fields, so position i belongs to
			// fields[i].
			for (int i = 0; i < fields.Count; i++)
			{
				Field field = fields[i];

				string valueString = await GetValueString(space, field, await GetValue(space, field));

				r.Values.Add(valueString);
			}

			return r;
		}

		public async Task<object> GetValue(Space space, Field field)
		{
			// A field whose Intern key is absent gives null, which GetValueString then turns into
			// the field default.
			if (Values.TryGetValue(field.Intern, out var r) == false)
			{
				r = null;
			}

			return r;
		}
	}
}
