/*
 * Converts objects to and from text in sync and async forms, from strings or streams;
 * SerializeObjectToStream writes into a stream the caller supplies.
 */
using System.IO;
using System.Threading.Tasks;

namespace Torbeno.Mobile
{
    public interface ITextSerializer
    {
        T DeserializeObject<T>(string json);
        string SerializeObject(object o);
        void SerializeObjectToStream<T>(T o, Stream stream);

        Task<T> DeserializeObjectAsync<T>(string json);
        Task<string> SerializeObjectAsync(object o);
        T DeserializeObject<T>(Stream stream);
        Task<T> DeserializeObjectAsync<T>(Stream stream);
    }
}
