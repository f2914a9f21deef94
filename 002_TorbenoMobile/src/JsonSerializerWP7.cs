using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Torbeno.Mobile
{
    /// <summary>
    /// The app's JSON serializer (Newtonsoft.Json): server responses and request bodies, the
    /// repository files of a space and the JSON columns of the database. Property names are the
    /// ones the types declare; reading ignores case and unknown members and fills get-only
    /// collections (Store&lt;T&gt;.Objects). Null or empty text reads as default(T).
    /// </summary>
    public class JsonSerializerWP7 : ITextSerializer
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        public T DeserializeObject<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(json);
        }

        public string SerializeObject(object o)
        {
            return JsonConvert.SerializeObject(o);
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark and leaves the stream open.
        /// </summary>
        public void SerializeObjectToStream<T>(T o, Stream stream)
        {
            using (var writer = new StreamWriter(stream, Utf8, 1024, true))
            {
                writer.Write(SerializeObject(o));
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
        /// DataSourceBase reads one response stream up to three times (wrapper, error wrapper,
        /// bare type), so each read starts at position 0 and leaves the stream open.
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
