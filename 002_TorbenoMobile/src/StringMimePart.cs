/*
 * Multipart part whose body is a string encoded as UTF-8 once in the constructor; each
 * OpenDataAsync returns a fresh MemoryStream over those bytes.
 */
namespace Torbeno.Mobile
{
	using System.IO;
	using System.Text;
	using System.Threading.Tasks;

	public class StringMimePart : MimePart
    {
		byte[] Bytes { get; set; }

	    public override Task<long> GetDataBytesAsync()
	    {
		    return Task.FromResult((long)Bytes.Length);
	    }

	    public StringMimePart(string value)
        {
			Bytes = Encoding.UTF8.GetBytes(value);
        }

        public override Task<Stream> OpenDataAsync()
        {
			return Task.FromResult((Stream) new MemoryStream(Bytes));
        }
    }
}
