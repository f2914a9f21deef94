using System.IO;
using Newtonsoft.Json;

namespace Torbeno.Mobile
{
    /// <summary>
    /// The app's JSON serializer (Newtonsoft.Json): server responses and request bodies, the
    /// repository files of a space and the JSON columns of the database. Property names are the
    /// ones the types declare; reading ignores case and unknown members and fills get-only
    /// collections (Store&lt;T&gt;.Objects).
    /// </summary>
    public class JsonSerializerWP7 : TextSerializerBase
    {
        protected override T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public override string SerializeObject(object o)
        {
            return JsonConvert.SerializeObject(o);
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark and leaves the stream open.
        /// </summary>
        public override void SerializeObjectToStream<T>(T o, Stream stream)
        {
            using (var writer = new StreamWriter(stream, Utf8, 1024, true))
            {
                writer.Write(SerializeObject(o));
            }
        }
    }
}
