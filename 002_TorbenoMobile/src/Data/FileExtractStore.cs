/*
 * Saves a file extract row that links a file node to a rendering row. Only the two ids are kept,
 * plus the creation time as text.
 */
using System;
using System.Threading.Tasks;
using PageFiles.Tree;
using Torbeno.Mobile.Data.Model;

namespace Torbeno.Mobile.Data
{
	public class FileExtractStore : StoreBase
	{
		public FileExtractStore(IDatabase db, ITextSerializer serializer)
			: base(db, serializer)
		{ }

		public async Task<FileExtractRow> InsertAsync(DateTimeOffset timestamp, FileNode fileNode, RenderingRow renderingRow)
		{
			if (fileNode == null)
			{
				throw new ArgumentNullException("fileNode");
			}
			if (renderingRow == null)
			{
				throw new ArgumentNullException("renderingRow");
			}

			// SnagLocalizationStore later joins through RenderingId to reach the rendering for a
			// snag image.
			var extract = new FileExtractRow
				{
					FileId = fileNode.Id,
					RenderingId = renderingRow.Id,
					TimestampCreated = timestamp.ToRoundtripString()
				};

			await Db.InsertAsync(extract);

			return extract;
		}
	}
}
