/*
 * Sends local diary edits to the server and then replaces the local diary with the server's copy.
 * ExecuteAsync compares unsynced records against the stored tree info. It first uploads
 * field-level changes for records that already have a TreeId, then uploads records without one as
 * new items. After each successful answer it deletes the local record and its temporary image
 * files, and finally downloads and stores the current tree info. Transition turns stored Change
 * entries into unsynced TreeRecords through GetRecord and ApplyChangesToItem, so the next
 * ExecuteAsync uploads them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http.Handlers;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Text;
using Newtonsoft.Json;
using Torbeno.Dto;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;
using static Torbeno.Tree3Info;
using static Torbeno.Tree3Info.Field;
using static Torbeno.Tree3Info.Item;
using static Torbeno.Tree3Info.UpChangesUp;

namespace Torbeno.Mobile.SyncJobs
{
	public class DiaryListSyncJob : SyncJobBase
	{
		private readonly Space space;

		public DiaryListSyncJob(CancellationToken ct, Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Space space, ICatalog catalog, UserSystemInfo usi, AppState state)
			: base(ct, httpFactory, network, serializer, space, catalog, usi, state)
		{
			this.space = space;
		}

		public override Task<bool> IsEnabledAsync()
		{
			return OfflineDataSource.IsDiaryListEnabledAsync();
		}

		public override async Task ExecuteAsync(bool skipNonEssentials)
		{
			UserMessages.OnNext(Catalog.GetString("Synchronisiere Änderungen des Bautagebuchs"));
			var sds = OfflineDataSource.Diary;
			var ti = await sds.GetTreeInfo();
			var manager = sds.Manager;
			manager.Reset();

			if (ti != null)
			{
				// Records read from the stored tree info form the baseline that unsynced edits are
				// diffed against.
				var oldRecords = TreeRecordReader.GetRecords(ti);

				// Unsynced records with a TreeId are edits of existing entries; those without one
				// are new entries.
				var unsyncedRecords = (await manager.GetCurrentRecords()).Where(r => !r.Synced).ToArray();

				UserMessages.OnNext("Synchronisiere Änderungen bestehender Einträge");

				var changePackages = await GetServerRecordChangePackages(ti.Fields, unsyncedRecords, oldRecords);

				// Packages are uploaded one at a time. A non-ok answer throws, so packages already
				// handled are deleted locally while the rest stay unsynced.
				foreach (var package in changePackages)
				{
					Ct.ThrowIfCancellationRequested();
					var ua = await OnlineDataSource.Diary.UploadChanges(package.Changes, package.UnsyncedImages, null);
					await HandleDiarySyncResponse(manager, package, ua, true);
				}

				UserMessages.OnNext("Synchronisiere neu erstellte Einträge");

				var newPackages = await GetNewRecordPackages(ti.Fields, unsyncedRecords);

				foreach (var package in newPackages)
				{
					Ct.ThrowIfCancellationRequested();
					var ua = await OnlineDataSource.Diary.UploadNewRecords(package.Item, package.UnsyncedImages, null);
					await HandleDiarySyncResponse(manager, package, ua, false);
				}
			}

			// Runs even when no tree info is stored, so a first sync only downloads.
			await GetServerDiaryList(manager, skipNonEssentials);
		}

		/// <summary>
		/// Status must be exactly "ok" or the whole sync aborts. The HTML-stripped message goes to
		/// the console only for change uploads and only when it does not end with "ok". Deleting
		/// the local record relies on the later download to bring back the server version.
		/// </summary>
		private async Task HandleDiarySyncResponse(DiaryManager manager, SyncPackageBase package, Tree3Info.UpItemAnswer ua, bool verbose)
		{
			var msg = CleanHtmlStringForDisplay(ua.Message);
			var status = ua.Status;
			if (status != "ok")
			{
				throw new SyncActionFailedException($"Bautagebuchsynchronisierung nicht erfolgreich. Status {status}, Nachricht: {msg}");
			}

			if (verbose && !string.IsNullOrWhiteSpace(msg) && !msg.EndsWith("ok", StringComparison.OrdinalIgnoreCase))
			{
				ConsoleMessages.OnNext(msg);
			}

			var old = package.Origin;
			await manager.DeleteAsync(old);
			await DeleteAnyTemporaryImagesAsync(package);
		}

		/// <summary>
		/// A failed delete is reported and swallowed, so one missing file does not abort the sync.
		/// </summary>
		private async Task DeleteAnyTemporaryImagesAsync(SyncPackageBase package)
		{
			if (package.UnsyncedImages != null)
			{
				foreach (var ii in package.UnsyncedImages)
				{
					try
					{
						await this.Space.DeleteFileAsync(ii.GetRelativePath());
					}
					catch (Exception ex)
					{
						ConsoleMessages.OnNext(ex.GetType().Name + ": " + ex.Message);
					}
				}
			}
		}

		private static string CleanHtmlStringForDisplay(string message)
		{
			// Html.FromHtml parses tags and entities; ToString yields the plain text.
			return Android.Text.Html.FromHtml(message).ToString();
		}

		private async Task GetServerDiaryList(DiaryManager manager, bool skipNonEssentials)
		{
			// FromCurrentSynchronizationContext throws when the calling thread has no
			// synchronization context.
			var ui = TaskScheduler.FromCurrentSynchronizationContext();

			UserMessages.OnNext(Catalog.GetString("Hole aktuelles Bautagebuch"));
			var sds = OnlineDataSource;
			var ti = await sds.Diary.GetTreeInfo(os =>
			{
				os.Received.Subscribe(e =>
				{
					// Percent is scaled to a fraction, e.g. 45 becomes 0.45.
					Progress.OnNext(e.ProgressPercentage / 100.0);
				});
			});

			ZaltenexDataSource.ClearCaches();

			// A null tree info from the server is treated as a failed login.
			if (ti == null)
			{
				throw new AuthenticationException();
			}

			var records = await manager.SetAsync(ti);

			if (!skipNonEssentials)
			{
				await FetchMissingImages(ti.Fields, records, ui);
			}

			UserMessages.OnNext("Fertig");
		}

		private async Task<IList<NewRecordPackage>> GetNewRecordPackages(List<Field> fields, TreeRecord[] unsyncedRecords)
		{
			var result = new List<NewRecordPackage>();

			// Every new record must carry a TemporaryRecordId, or Value throws; uploads follow
			// ascending temporary ids.
			var newRecords = unsyncedRecords.Where(r => !r.TreeId.HasValue).OrderBy(r => r.TemporaryRecordId.Value).ToArray();

			foreach (var newRecord in newRecords)
			{
				var unsyncedImages = GetUnsyncedImages(newRecord);
				var iws = await GetImageWrappersAsync(unsyncedImages);
				// Keeps only images for which a wrapper was produced, matched by Id, so only
				// uploaded images are later deleted.
				unsyncedImages = unsyncedImages.Where(u => iws.Select(i => i.ImageInfo.Id).Contains(u.Id)).ToList();

				var diary = new UpNewItemUp
				{
					Item = await newRecord.GetItem(space, fields),
					Fields = fields,
					Images = iws.Select(o => o.Wrapper).ToList()
				};

				var package = new NewRecordPackage
				{
					Item = diary,
					TemporaryRecordId = newRecord.TemporaryRecordId.Value,
					Origin = newRecord,
					UnsyncedImages = unsyncedImages,
				};

				result.Add(package);
			}

			return result;
		}

		private async Task<IList<ChangePackage>> GetServerRecordChangePackages(IList<Field> fields, TreeRecord[] unsyncedRecords, TreeRecord[] oldRecords)
		{
			var result = new List<ChangePackage>();
			foreach (var unsyncedRecord in unsyncedRecords.Where(r => r.TreeId.HasValue))
			{
				// SingleOrDefault throws if two baseline records share a TreeId. Edited records
				// missing from the baseline are skipped and stay unsynced.
				var record = oldRecords.SingleOrDefault(r => r.TreeId == unsyncedRecord.TreeId);
				if (record != null)
				{
					var package = await GetRecordChanges(fields, unsyncedRecord, record);
					result.Add(package);
				}
			}

			return result;
		}

		private async Task<ChangePackage> GetRecordChanges(IList<Field> fields, TreeRecord unsyncedRecord, TreeRecord record)
		{
			var unsyncedImages = GetUnsyncedImages(unsyncedRecord);

			var iws = await GetImageWrappersAsync(unsyncedImages);
			unsyncedImages = unsyncedImages.Where(u => iws.Select(i => i.ImageInfo.Id).Contains(u.Id)).ToList();
			var change = new UpChangesUp
			{
				TreeId = record.TreeId.Value,
				Images = iws.Select(o => o.Wrapper).ToList(),
			};
			var chValues = await GetChangedValues(fields, unsyncedRecord, record);
			change.ChValues.AddRange(chValues);

			return new ChangePackage
			{
				Changes = change,
				Origin = unsyncedRecord,
				UnsyncedImages = unsyncedImages,
			};
		}

		private async Task<List<SyncImage>> GetImageWrappersAsync(List<ImageInfo> unsyncedImages)
		{
			var store = new SnagLocalizationStore(await this.OfflineDataSource.OpenDatabaseAsync(), Serializer);
			return await store.GetImageWrappersAsync(this.Space, unsyncedImages);
		}

		private static List<ImageInfo> GetUnsyncedImages(TreeRecord record)
		{
			// The exact type check excludes subclasses of ImageInfo; IsLocalOnly selects images
			// not yet on the server.
			var unsyncedImages = record.Values.Select(p => p.Value).Where(o => o != null && o.GetType() == typeof(ImageInfo)).Cast<ImageInfo>().Where(ii => ii.IsLocalOnly).ToList();
			return unsyncedImages;
		}

		private async Task<IList<ChValue>> GetChangedValues(IList<Field> fields, TreeRecord unsyncedRecord, TreeRecord record)
		{
			var values = new List<ChValue>();
			// Only keys present in the baseline record are compared. Single throws if a key has no
			// matching field or several.
			foreach (var v in record.Values)
			{
				var key = v.Key;
				var field = fields.Single(f => f.Intern == key);
				var valueOld = v.Value;
				var valueNew = await unsyncedRecord.GetValue(this.Space, field);

				// For example, old value "A" and new value "B" yield one ChValue for that key
				// holding both as strings; equal values produce nothing.
				if (!TreeRecord.Equal(valueOld, valueNew))
				{
					var chvalue = new ChValue
					{
						Intern = key,
						ValueNew = await TreeRecord.GetValueString(this.space, field, valueNew),
						ValueOld = await TreeRecord.GetOldValueString(this.space, field, valueOld),
					};

					values.Add(chvalue);
				}
			}

			return values;
		}

		private async Task FetchMissingImages(IList<Field> fields, TreeRecord[] records, TaskScheduler scheduler)
		{
			UserMessages.OnNext("Bestimme fehlende Bilder");

			// Passes the id of every image, not only local ones.
			var imageIds = records.SelectMany(r => r.Values.Values.Where(o => o != null && o.GetType() == typeof(ImageInfo)).Cast<ImageInfo>().Select(ii => ii.Id)).ToList();
			await ZaltenexDataSourceBase.FetchAnyMissingImagesAsync(Ct, this.OfflineDataSource, this.OnlineDataSource,
				UserMessages, Progress,
				imageIds,
				scheduler,
				true);
		}

		/// <summary>
		/// Applies the changes to item.
		/// </summary>
		/// <param name="space">Space.</param>
		/// <param name="ti">Ti.</param>
		/// <param name="changes">Changes.</param>
		/// <param name="temporaryDiaryId">Temporary diary identifier.</param>
		/// <param name="treeItem">Tree item.</param>
		/// <param name="original">Original record.</param>
		public async Task ApplyChangesToItem(Space space, Tree3Info ti, IList<Change> changes, int? temporaryDiaryId, Item treeItem, TreeRecord original)
		{
			// A change applies only when both its TemporaryId and its TreeId match the item.
			var changes2 = changes.Where(c1 => c1.TemporaryId == temporaryDiaryId && c1.TreeId == treeItem.TreeId).ToList();

			//neuen Wert berechnen
			var fields = ti.Fields;
			var values = new List<object>();
			// i is the index of the value just added, so values[i] overwrites that base value when
			// a change exists.
			var i = 0; // Enumeration für values, siehe unten
			foreach (var field in fields)
			{
				var key = field.Intern;
				// SingleOrDefault throws if two changes target the same field.
				var c1 = changes2.SingleOrDefault(c => c.Intern == key);
				object value;
				// New records start from field defaults. Existing ones start from the original's
				// value and fall back to the default when the key is absent.
				if (temporaryDiaryId.HasValue)
				{
					value = GetDefaultValue(field);
				}
				else
				{
					if (!original.Values.TryGetValue(key, out value))
					{
						value = GetDefaultValue(field);
					}
				}
				values.Add(value);

				if (c1 != null)
				{
					var v = c1.ValueNew;

					var sv = v as string;

					// Map values are parsed to GeoCoordinate and image values to ImageInfo, with a
					// blank string becoming null. Every other type is stored as the string from
					// GetValueString.
					if (field.IType == ITypeEnum.Map)
					{
						values[i] = string.IsNullOrWhiteSpace(sv) ? null : GeoCoordinate.Parse(sv);
					}
					else if (field.IType == ITypeEnum.Image)
					{
						values[i] = string.IsNullOrWhiteSpace(sv) ? null : ImageInfo.Parse(sv);
					}
					else
					{
						var v2 = await TreeRecord.GetValueString(space, field, v);

						values[i] = v2;
					}
				}

				++i;
			}

			treeItem.Values = values;
		}

		private static string GetDefaultValue(Field f)
		{
			// Item type pickers default to the empty string instead of the field's DefaultValue.
			if (f.IType == ITypeEnum.ItemTypePicker)
			{
				return "";
			}
			else
			{
				return f.DefaultValue;
			}
		}

		/// <summary>
		/// Rebuilds the diary from stored Change entries. Changes to existing entries become dirty
		/// copies of their records, and changes without a tree id become new records; all are saved
		/// unsynced through the manager.
		/// </summary>
		public async Task Transition(Space space, ZaltenexDataSource pds)
		{
			var sds = pds.Diary;
			var manager = sds.Manager;
			var ti = await sds.GetTreeInfo();

			if (ti != null)
			{
				var records = TreeRecordReader.GetRecords(ti).ToList();
				var transitioned = new List<TreeRecord>();
				var fields = ti.Fields;
				var repo = new SnagChangeRepository(new JsonSerializerWP7(), space);
				var changes = (await repo.GetAllAsync()).ToList();

				//changes on synced ones
				var changeGroups = changes
					.Where(s => s.TreeId > 0 && !s.TemporaryId.HasValue)
					.GroupBy(o => o.TreeId);

				//novel ones
				var newRecordGroups = changes
					.Where(s => s.TreeId < 1 && s.TemporaryId.HasValue)
					.GroupBy(o => o.TemporaryId.Value)
					.OrderBy(o => o.Key);

				var newRecs = new List<TreeRecord>();

				foreach (var g in newRecordGroups)
				{
					int? treeId = null;
					var tempIdValue = g.Key;

					var rec = await GetRecord(space, ti, fields, g, treeId, tempIdValue, null);

					// The new record gets a fresh temporary id from Space rather than the one its
					// changes were grouped by.
					rec.TemporaryRecordId = await space.GetUniqueInteger();
					newRecs.Add(rec);
				}

				transitioned.AddRange(newRecs);

				var dirtyRecs = new List<TreeRecord>();

				foreach (var gc in changeGroups)
				{
					var treeId = gc.Key;
					int? tempIdValue = null;
					var origin = records.SingleOrDefault(r => r.TreeId.Value == treeId);
					// Changes for entries missing from the stored records are dropped.
					if (origin != null)
					{
						var rec = await GetRecord(space, ti, fields, gc, treeId, tempIdValue, origin);
						dirtyRecs.Add(rec);
					}
				}

				// New records come first, then each stored record in its order, replaced by its
				// dirty version when one exists.
				foreach (var r in records)
				{
					var dirtyRecord = dirtyRecs.SingleOrDefault(r2 => r2.TreeId.Value == r.TreeId.Value);
					transitioned.Add(dirtyRecord ?? r);
				}

				await manager.SetAsync(transitioned.ToArray(), fields);
			}
		}

		private async Task<TreeRecord> GetRecord(Space space, Tree3Info ti, List<Field> fields, IGrouping<int, Change> g, int? treeId, int? temporaryId, TreeRecord original)
		{
			var changes = g.ToList();
			var ti_item = new Item();
			// New records get TreeId 0, so ApplyChangesToItem only picks changes whose TreeId is 0
			// together with the temporary id.
			ti_item.TreeId = treeId ?? 0;
			await ApplyChangesToItem(space, ti, changes, temporaryId, ti_item, original);
			var rec = TreeRecordReader.GetRecord(fields, ti_item);
			// Marked unsynced so the next ExecuteAsync uploads it.
			rec.Synced = false;
			return rec;
		}
	}
}
