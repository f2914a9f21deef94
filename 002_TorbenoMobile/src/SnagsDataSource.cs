/*
 * Sends snag changes and new snag records to a server together with the paths of their images, and
 * reads tree info and room info back. It keeps tree records in a local file whose contents are
 * accepted only after a validity check against the server tree. GetMarks merges marks from the
 * server and from locally held snags according to a mode string, then labels each mark with its
 * snag's number and status colour. A SnagManager built over this same source supplies the current
 * snags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Torbeno.Dto;
using Torbeno.Mobile.Data;

namespace Torbeno.Mobile
{
	public class SnagsDataSource : TreeDataSource
	{
		private readonly SnagManager manager;

		public SnagManager Manager
		{
			get
			{
				return this.manager;
			}
		}

		public SnagsDataSource(ZaltenexDataSourceBase pds)
			: base(pds, "psMaengel")
		{

			// The manager gets this instance, so snag lookups and uploads go through the same data
			// source.
			this.manager = new SnagManager(Source.Space, this);
		}

		public async Task<Tree3Info.UpItemAnswer> UploadChanges(Tree3Info.UpChangesUp changes, IEnumerable<ImageInfo> images, Action<TaskObservables> observe = null)
		{
			// Changes travel as JSON in the "upJson" parameter, and image paths are resolved
			// before posting, so a missing image aborts the upload before any request is sent.
			var json = Serializer.SerializeObject(changes);
			var up = new UrlParameter("upJson", json);
			var paths = await GetRelativePathsAsync(Source, images);
			return await PostAsync<Tree3Info.UpItemAnswer>("upTree3ChangedItem", null, paths, "psMangel", observe, up);
		}
		public async Task<Tree3Info.UpItemAnswer> UploadNewRecords(Tree3Info.UpNewItemUp fresh, IEnumerable<ImageInfo> images, Action<TaskObservables> observe = null)
		{
			var json = Serializer.SerializeObject(fresh);
			var up = new UrlParameter("upJson", json);
			var paths = await GetRelativePathsAsync(Source, images);
			return await PostAsync<Tree3Info.UpItemAnswer>("upTree3NewItem", null, paths, "psMangel", observe, up);
		}
		/// <summary>
		/// Each image is tried at its current relative path, then at the older path layout, and an
		/// ArgumentException is thrown if neither file exists. Paths keep the order of the images,
		/// and no images give an empty list.
		/// </summary>
		private static async Task<IEnumerable<string>> GetRelativePathsAsync(ZaltenexDataSourceBase source, IEnumerable<ImageInfo> images)
		{
			var paths = new List<string>();
			foreach (var ii in images)
			{
				var path = ii.GetRelativePath();
				if (!await source.ExistsFileAsync(path))
				{
					path = ii.GetRelativePath_OLD();
					if (!await source.ExistsFileAsync(path))
					{
						throw new ArgumentException(string.Format("Image could not be found for: {0}.", ii), "ii");
					}
					else
					{
						paths.Add(path);
					}
				}
				else
				{
					paths.Add(path);
				}
			}
			return paths;
		}
		public async Task<Tree3Info> GetTreeInfo()
		{
			try
			{
				// A WebException yields null instead of an error, so every caller must handle a
				// null tree; other exceptions still propagate.
				return await GetAsync<Tree3Info>("getTree3", typeof(Tree3Info).Name + ".json", "psMangel");
			}
			catch (WebException)
			{
				return null;
			}
		}
		public async Task WriteRecords(TreeRecord[] records)
		{
			await WriteAsync("records.jsv", records, IsValidDataAsync);
		}
		/// <summary>
		/// Null is invalid and a non-empty array is valid. An empty array counts as valid only when
		/// the server tree is unavailable or has no items: if the local file is empty but the
		/// server lists 3 items, the result is false.
		/// </summary>
		protected async Task<bool> IsValidDataAsync(TreeRecord[] records)
		{
			if (records == null) return false;
			if (records.Any()) return true;
			var ti = await this.GetTreeInfo();
			return ti?.Items?.Any() != true;
		}
		public async Task<TreeRecord[]> ReadRecordsAsync(IList<Tree3Info.Field> fields)
		{
			// The empty array is the default passed to ReadAsync before records are mapped onto
			// the fields.
			var records = new TreeRecord[0];
			records = await ReadAsync<TreeRecord[]>("records.jsv", records, IsValidDataAsync);
			return TreeRecordReader.GetRecords(fields, records);
		}
		
		public Task<RoomInfo> GetRoomsInfo()
		{
			return GetAsync<RoomInfo>("getRoomsInfo", typeof(RoomInfo).Name + ".json", "psMangel");
		}
		/// <summary>
		/// An unknown mode or a null tree info leaves the result empty.
		/// </summary>
		public async Task<List<RenderingInfoExt>> GetMarks(string mode, List<SnagRecord> filteredSnags = null)
		{
			var marks = new List<RenderingInfoExt>();

			List<SnagRecord> curSnags = null;

			var ti = await GetTreeInfo();
			if (ti != null)
			{
				switch (mode)
				{
					case "server":
						if (ti.Marks != null)
							marks = ti.Marks;
						break;
					case "server marks only":
						if (ti.Marks != null)
							marks = ti.Marks.Where(m => m.FileId == m.SourceFileId).ToList();
						break;
					case "server cutouts only":
						if (ti.Marks != null)
							marks = ti.Marks.Where(m => m.FileId != m.SourceFileId).ToList();
						break;
					case "local marks only":
						if (ti.Marks != null)
						{
							if (filteredSnags != null)
								curSnags = filteredSnags;
							else
								curSnags = (await this.Manager.GetCurrentSnags()).ToList();
							// Local marks are those of unsaved snags (temporary id, no tree id)
							// plus those of saved snags not yet synced.
							marks = curSnags
								.Where(m => m.Mark != null && m.TemporaryRecordId != null && m.TreeId == null)
								.Select(s => s.Mark).ToList();

							var serverMarks = curSnags
								.Where(m => m.Mark != null && m.TemporaryRecordId == null && m.TreeId != null && !m.Synced)
								.Select(s => s.Mark).ToList();

							marks.AddRange(serverMarks);
						}
						break;
					case "all marks":
						if (ti.Marks != null)
						{
							if (filteredSnags != null)
								curSnags = filteredSnags;
							else
								curSnags = (await this.Manager.GetCurrentSnags()).ToList();
							var remarks = curSnags
								.Where(m => m.Mark != null && m.TemporaryRecordId != null && m.TreeId == null)
								.Select(s => s.Mark).ToList();

							var docmarks = curSnags
								.Where(m => m.Mark != null && m.TemporaryRecordId == null && m.TreeId != null)
								.Select(s => s.Mark).ToList();

							// Server marks whose FileId differs from SourceFileId are kept only
							// when a current snag has the same TreeId.
							var serverMarks = ti.Marks
								.Where(m => m.FileId != m.SourceFileId && curSnags.Any(c => c.TreeId == m.TreeId))
								.ToList();
							marks.AddRange(remarks);
							marks.AddRange(docmarks);
							marks.AddRange(serverMarks);
						}

						break;
				}
			}

			if (marks == null) marks = new List<RenderingInfoExt>();

			if (marks.Count > 0)
			{
				// Snags are loaded here only when the chosen mode has not already loaded them.
				if (curSnags == null)
					curSnags = (await this.Manager.GetCurrentSnags()).ToList();

				foreach (var mark in marks)
				{
					// SingleOrDefault throws if two snags share a TreeId or a temporary id.
					var dbMatch = curSnags.SingleOrDefault(s => s.TreeId != null && s.TreeId.Value == mark.TreeId);

					// A negative mark TreeId refers to a temporary record, so TreeId -5 matches
					// TemporaryRecordId 5; a non-negative TreeId compares against -1.
					var exMatch = curSnags.SingleOrDefault(s => s.TemporaryRecordId != null && s.TemporaryRecordId.Value == (mark.TreeId < 0 ? Math.Abs(mark.TreeId) : -1));

					// A mark is numbered "Neu" whenever no saved snag matches, even when a
					// temporary snag supplies its colour.
					mark.SnagNr = dbMatch == null ? "Neu" : dbMatch.InternalId.Value;
					if (dbMatch != null)
					{
						mark.SnagStatusColor = dbMatch.getStatusColor();
					}
					else if (exMatch != null)
					{
						mark.SnagStatusColor = exMatch.getStatusColor();
					}
					else
					{

						mark.SnagStatusColor = null;
					}
				}
			}

			return marks;
		}
	}
}
