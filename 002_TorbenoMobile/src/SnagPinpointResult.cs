using System;

namespace Torbeno.Mobile
{
	/// <summary>
	/// Carries the outcome of placing a snag on a captured image: the file, image, marker and snag
	/// identifiers, plus an action string.
	/// </summary>
	public class SnagPinpointResult
	{
		public Data.Model.FileExtractRow FileExtract { get; set; }
		public ImageInfo CapturedImageInfo { get; set; }
		public RenderingInfoExt Renderinginfo { get; set; }
		public int? SnagId { get; set; }
		public int? SnagTempId { get; set; }
		public string Action = "";
		public bool DoDuplicate { get; set; }
	}
}
