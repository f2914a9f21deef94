using System;
using System.IO;
using ServiceStack.Text;
using Torbeno.Mobile;

namespace Torbeno.Interface.Data
{
    /// <summary>
    /// The serializer of the record files (records.jsv, recordsDiary.jsv): ServiceStack.Text's
    /// JSV format. Record values are typed as object, so JSV writes an ImageInfo or GeoCoordinate
    /// value with its "__type" and reads it back as that object; other values (text, numbers,
    /// dates) come back as text, which TreeRecordReader types again by field.
    /// </summary>
    public class TextSerializer : TextSerializerBase
    {
        static TextSerializer()
        {
            // ServiceStack reads a "__type" only for types it is allowed to create; these are the
            // object types a record value can hold.
            var allowed = JsConfig.AllowRuntimeType;
            JsConfig.AllowRuntimeType = type => type == typeof(ImageInfo) || type == typeof(GeoCoordinate) || (allowed != null && allowed(type));
        }

        protected override T Deserialize<T>(string json)
        {
            return TypeSerializer.DeserializeFromString<T>(json);
        }

        public override string SerializeObject(object o)
        {
            return o == null ? null : TypeSerializer.SerializeToString(o, o.GetType());
        }

        /// <summary>
        /// Writes UTF-8 and leaves the stream open.
        /// </summary>
        public override void SerializeObjectToStream<T>(T o, Stream stream)
        {
            using (var writer = new StreamWriter(stream, Utf8, 1024, true))
            {
                TypeSerializer.SerializeToWriter(o, writer);
            }
        }
    }
}
