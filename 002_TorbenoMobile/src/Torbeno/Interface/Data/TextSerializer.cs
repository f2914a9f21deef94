using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ServiceStack.Text;
using Torbeno.Mobile;

namespace Torbeno.Interface.Data
{
    /// <summary>
    /// The serializer of the record files (records.jsv, recordsDiary.jsv): ServiceStack.Text's
    /// JSV format. Record values are typed as object, so JSV writes an ImageInfo or GeoCoordinate
    /// value with its "__type" and reads it back as that object; other values (text, numbers,
    /// dates) come back as text, which TreeRecordReader types again by field. Null or empty text
    /// reads as default(T).
    /// </summary>
    public class TextSerializer : ITextSerializer
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        static TextSerializer()
        {
            // ServiceStack reads a "__type" only for types it is allowed to create; these are the
            // object types a record value can hold.
            var allowed = JsConfig.AllowRuntimeType;
            JsConfig.AllowRuntimeType = type => type == typeof(ImageInfo) || type == typeof(GeoCoordinate) || (allowed != null && allowed(type));
        }

        public T DeserializeObject<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }
            return TypeSerializer.DeserializeFromString<T>(json);
        }

        public string SerializeObject(object o)
        {
            return o == null ? null : TypeSerializer.SerializeToString(o, o.GetType());
        }

        /// <summary>
        /// Writes UTF-8 and leaves the stream open.
        /// </summary>
        public void SerializeObjectToStream<T>(T o, Stream stream)
        {
            using (var writer = new StreamWriter(stream, Utf8, 1024, true))
            {
                TypeSerializer.SerializeToWriter(o, writer);
            }
        }

        public Task<T> DeserializeObjectAsync<T>(string json)
        {
            return Task.FromResult(DeserializeObject<T>(json));
        }

        public Task<string> SerializeObjectAsync(object o)
        {
            return Task.FromResult(SerializeObject(o));
        }

        /// <summary>
        /// Reads from position 0 and leaves the stream open, as JsonSerializerWP7 does.
        /// </summary>
        public T DeserializeObject<T>(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);
            using (var reader = new StreamReader(stream, Utf8, true, 1024, true))
            {
                return DeserializeObject<T>(reader.ReadToEnd());
            }
        }

        public async Task<T> DeserializeObjectAsync<T>(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);
            using (var reader = new StreamReader(stream, Utf8, true, 1024, true))
            {
                return DeserializeObject<T>(await reader.ReadToEndAsync().ConfigureAwait(false));
            }
        }
    }
}
