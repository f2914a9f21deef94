using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Torbeno.Mobile
{
    /// <summary>
    /// What the app's two ITextSerializers share: null or empty text reads as default(T), the
    /// async forms, and stream reads. DataSourceBase reads one response stream up to three times
    /// (wrapper, error wrapper, bare type), so each read starts at position 0 and leaves the
    /// stream open.
    /// </summary>
    public abstract class TextSerializerBase : ITextSerializer
    {
        protected static readonly Encoding Utf8 = new UTF8Encoding(false);

        protected abstract T Deserialize<T>(string text);

        public abstract string SerializeObject(object o);

        public abstract void SerializeObjectToStream<T>(T o, Stream stream);

        public T DeserializeObject<T>(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return default(T);
            }
            return Deserialize<T>(text);
        }

        public Task<T> DeserializeObjectAsync<T>(string text)
        {
            return Task.FromResult(DeserializeObject<T>(text));
        }

        public Task<string> SerializeObjectAsync(object o)
        {
            return Task.FromResult(SerializeObject(o));
        }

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
