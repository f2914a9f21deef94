/*
 * Links a local snag image to a file extract, and later follows that link back to build sync
 * wrappers. For each image, a SQL join goes from snag_localizations through file_extracts to
 * renderings. The rendering found is rebuilt as RenderingInfo and paired with the image and a
 * transfer file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torbeno.Dto;
using Torbeno.Mobile.Data.Model;

namespace Torbeno.Mobile.Data
{
	public class SnagLocalizationStore : StoreBase
	{
		public SnagLocalizationStore(IDatabase db, ITextSerializer serializer)
			: base(db, serializer)
		{}

		public async Task<SnagLocalizationRow> InsertAsync(DateTimeOffset timestamp, FileExtractRow fileExtractRow, ImageInfo ii) {
			if (fileExtractRow == null)
			{
				throw new ArgumentNullException("fileExtractRow");
			}
			if (ii == null)
			{
				throw new ArgumentNullException("ii");
			}
			// Only local-only images can be linked; any other image is rejected before a row is
			// written.
			if (!ii.IsLocalOnly)
			{
				throw new ArgumentException("Must be local", "ii");
			}
			var row = new SnagLocalizationRow
				{
					FileExtractId = fileExtractRow.Id,
					LocalImageId = ii.Id,
					TimestampCreated = timestamp.ToRoundtripString()
				};
			await Db.InsertAsync(row);
			return row;
		}

		public async Task<List<SyncJobs.SyncImage>> GetImageWrappersAsync(Space space, IList<ImageInfo> images)
		{
			// This overload always checks that each image is local-only.
			return await GetImageWrappersAsync(space, images, true);
		}

		public async Task<List<SyncJobs.SyncImage>> GetImageWrappersAsync(Space space, IList<ImageInfo> images, bool checkLokalStatus)
		{
			var l = new List<SyncJobs.SyncImage>();
			foreach (var ii in images)
			{
				// With the check on, a non-local image throws here and the list built so far is
				// lost.
				if (!ii.IsLocalOnly && checkLokalStatus)
				{
					throw new ArgumentException("Must be local", "ii");
				}

				string query = "SELECT r.*, fe.file_id \r\nFROM snag_localizations sl\r\nINNER JOIN file_extracts fe ON fe.id = sl.file_extract_id\r\nINNER JOIN renderings r ON r.id = fe.rendering_id\r\nWHERE sl.local_image_id = ?";
				// If the image has no localization, SingleOrDefault gives null and the wrapper has
				// no rendering info. If the join returns more than one row, it throws.
				var sl = (await this.Db.QueryAsync<RenderingRowExt>(query, new object[] { ii.Id }).ConfigureAwait(false)).SingleOrDefault();
				var ri = sl != null ? this.CreateRenderingInfo(sl) : null;
				// If the file name lookup throws, the image gets no entry, so the result can be
				// shorter than images.
				try
				{
					var wrapperFile = await TreeRecord.GetStandardFileName(space, ii, checkLokalStatus);
					l.Add(new SyncJobs.SyncImage
					{
						ImageInfo = ii,
						Wrapper = new Torbeno.ImageTransferWrapper { RenderingInfo = ri, TransferFileName = wrapperFile }
					});
				}
				catch (Exception)
				{
				}
			}
			return l;
		}

		private RenderingInfo CreateRenderingInfo(RenderingRowExt r)
		{
			if (r == null)
			{
				throw new ArgumentNullException("r");
			}
			// SourceFileId comes from the file_id column that the join adds. The timestamp text is
			// parsed back into a DateTimeOffset.
			return new RenderingInfo
				{
					ImageSize = this.Serializer.DeserializeObject<Windows.Foundation.Size>(r.ImageSizeJson),
					MarkingPosition = this.Serializer.DeserializeObject<Windows.Foundation.Point>(r.MarkingPositionJson == null ? null : r.MarkingPositionJson),
					RenderScale = r.RenderScale,
					ViewAngle = r.ViewAngle,
					ViewMarkingRect = this.Serializer.DeserializeObject<Windows.Foundation.Rect>(r.ViewMarkingRectJson == null ? null : r.ViewMarkingRectJson),
					ViewRect = this.Serializer.DeserializeObject<Windows.Foundation.Rect>(r.ViewRectJson),
					ViewScale = r.ViewScale,
					Timestamp = new DateTimeOffset?(r.TimestampCreated.ToDateTimeOffset()),
					SourceFileId = r.file_id,
					ImageRotation = r.ImageRotation
				};
		}
	}
}
