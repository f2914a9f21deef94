/*
 * Base for one section of a multipart body, holding its header lines and building the encoded
 * header block. GenerateHeaderFooterData must run before GetTotalBytes or Header is read, since
 * both depend on _header.
 */
namespace Torbeno.Mobile
{
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Threading.Tasks;

	public abstract class MimePart
	{
		protected MimePart()
		{
		}

		byte[] _header;
		private  Dictionary<string, string> _headers = new Dictionary<string, string>();

		public Dictionary<string, string> Headers
		{
			get { return _headers; }
		}

		public byte[] Header
		{
			get { return _header; }
		}

		public abstract Task<long> GetDataBytesAsync();
		/// <summary>
		/// Header length plus data length plus 2; e.g. a 60-byte header with 3 data bytes gives 65.
		/// </summary>
		public async Task<long> GetTotalBytes()
		{
			var headerBytes = _header.Length;
			var dataBytes = await GetDataBytesAsync();

			// additional 2 characters come from writeline for header right
			return headerBytes + dataBytes + 2;
		}

		/// <summary>
		/// Writes the boundary line, each header as "key: value", then a blank line that ends the
		/// header block.
		/// </summary>
		public void GenerateHeaderFooterData(string boundary)
		{
			var builder = new StringBuilder();

			builder.Append("--");
			builder.Append(boundary);
			builder.AppendLine();

			// Headers
			foreach (string key in _headers.Keys)
			{
				builder.Append(key);
				builder.Append(": ");
				builder.AppendLine(_headers[key]);
			}

			builder.AppendLine();

			_header = Encoding.UTF8.GetBytes(builder.ToString());
		}

		public abstract Task<Stream> OpenDataAsync();
	}
}
