/*
 * Saves one rendering's view state as a row. Size, marking position and rectangles become
 * serialized text; scales, angle and rotation are stored as plain values.
 */
using System;
using System.Threading.Tasks;
using Torbeno.Mobile.Data.Model;

namespace Torbeno.Mobile.Data
{
	public class RenderingStore : StoreBase
	{

		public RenderingStore(IDatabase db, ITextSerializer serializer) : base(db, serializer) {
		}

		public async Task<RenderingRow> InsertAsync(DateTimeOffset timestamp, RenderingInfo info)
		{
			// Null marking values go to the serializer as null.
			// SnagLocalizationStore.CreateRenderingInfo reads these columns back through the same
			// serializer.
			var row = new RenderingRow
				{
					ImageSizeJson = Serializer.SerializeObject(info.ImageSize),
					MarkingPositionJson = Serializer.SerializeObject(info.MarkingPosition == null ? null : info.MarkingPosition),
					RenderScale = info.RenderScale,
					ViewAngle = info.ViewAngle,
					ViewMarkingRectJson = Serializer.SerializeObject(info.ViewMarkingRect == null ? null : info.ViewMarkingRect),
					ViewRectJson = Serializer.SerializeObject(info.ViewRect),
					ViewScale = info.ViewScale,
					TimestampCreated = timestamp.ToRoundtripString(),
					ImageRotation = info.ImageRotation
				};
			await Db.InsertAsync(row);
			return row;
		}
	}
}
