/*
 * Builds the app's server calls on top of the base data source: each public method names an
 * endpoint, often a local .json name, and URL parameters, then hands them to the base get and post
 * helpers. Feature switches are read from the home page info on every call. Captured and
 * downloaded images are written locally, and previews at sizes 215, 40 and 100 are made from them;
 * preview failures go to a daily error log in the personal folder instead of reaching callers.
 * Files in the file tree are ensured by downloading what is missing and then filling in any
 * missing previews. The local SQLite database is opened under a static async lock and its handle
 * is kept per path.
 */
using Torbeno.Interface;
using Torbeno.Mobile.Data;
using Torbeno.Mobile.Networking;
using Torbeno.Mobile.NorroTor;

using Newtonsoft.Json;
using NLog;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Essentials;
using System.Runtime.InteropServices;

namespace Torbeno.Mobile.Data {
    public class ZaltenexDataSourceBase : DataSourceBase {
        #region smallstuff
        /// <summary>
        /// Both sub-sources get this instance in the constructor, so they share its networking,
        /// serializer and space.
        /// </summary>
        private readonly SnagsDataSource snags;
        private readonly DiaryDataSource diary;

        public SnagsDataSource Snags { get { return snags; } }
        public DiaryDataSource Diary { get { return diary; } }

        public ZaltenexDataSourceBase(Func<AuthorizationParameters, AuthorizationParameters2FA, IHttpClient> httpFactory, INetworking network, ITextSerializer serializer, Space space, RetrievalMode mode, UserSystemInfo usi, AppState state) : base(httpFactory, network, serializer, space, mode, usi, state) {
            this.snags = new SnagsDataSource(this);
            this.diary = new DiaryDataSource(this);
        }

        public Task<FileTreeFileInfo> GetFileTreeFileInfo(int fileId) {
            // The file id travels as a string URL parameter; the same pattern is used for every
            // file id below.
            return GetAsync<FileTreeFileInfo>("getFileTreeFileInfo", arguments: new UrlParameter("fileId", fileId.ToString()));
        }

        public Task<string> GetFileCurrentStatus(int fileId) {
            return GetRemoteStringAsync("getFileCurrentStatus", arguments: new UrlParameter("fileId", fileId.ToString()));
        }

        #endregion

        #region homescreen
        public Task<bool> ExistsHomeScreenImage(string extension) {
            // Checks the same relative name that EnsureHomeScreenImageAsync downloads to; the
            // literal "home" there and the helper here must stay equal.
            return ExistsFileAsync(GetHomeScreenImageRelativePath(extension));
        }

        public Task<bool> ExistsHomeScreenLogoImage(string extension) {
            return ExistsFileAsync(GetHomeScreenLogoImageRelativePath(extension));
        }

        public Task EnsureHomeScreenImageAsync(string extension, Action<TaskObservables> observe) {
            return EnsureFileAsync("getHomePageFile", "home" + extension, observe);
        }

        public Task EnsureHomeScreenLogoImageAsync(string extension, Action<TaskObservables> observe) {
            return EnsureFileAsync("getHomePageLogoFile", "logo" + extension, observe);
        }

        public Uri GetHomeScreenImageUri(string extension) {
            return GetFileUri(GetHomeScreenImageRelativePath(extension));
        }

        public Uri GetHomeScreenLogoImageUri(string extension) {
            return GetFileUri(GetHomeScreenLogoImageRelativePath(extension));
        }

        private static string GetHomeScreenImageRelativePath(string extension) {
            return "home" + extension;
        }

        private static string GetHomeScreenLogoImageRelativePath(string extension) {
            return "logo" + extension;
        }
        #endregion

        #region checkme
        public Task<UserInfo> GetUsersInfo() {
            return GetAsync<UserInfo>("getUsersInfo", "UsersInfo.json");
        }

        public Task<PictureShelfSyncResponse> GetPictureShelf() {
            return GetPictureShelf(null, null);
        }

        public Task<OfficeLoginInfo> GetOfficeLoginInfo() {
            // The tick count differs on every call, so no two requests send the same URL.
            return GetAsync<OfficeLoginInfo>("getWsList", "OfficeLoginInfo.json", arguments: new UrlParameter("t", DateTime.UtcNow.Ticks.ToString()));
        }

        public Task<OfficeLoginInfo> GetExternAuthData() {
            return GetAsync<OfficeLoginInfo>("getExternAuthData", "ExternAuthData.json", arguments: new UrlParameter("t", DateTime.UtcNow.Ticks.ToString()));
        }

        public Task<OfficeLoginInfo> GetUserOverToken(string token) {
            return GetAsync<OfficeLoginInfo>("getUserOverToken","UserOverToken.json", arguments: new UrlParameter[] { new UrlParameter("t", DateTime.UtcNow.Ticks.ToString()), new UrlParameter("accesstoken", token) });
        }
        
        public Task<RoomInfo> GetRoomsInfo() {
            return GetAsync<RoomInfo>("getRoomsInfo", "RoomsInfo.json");
        }

        /// <summary>
        /// This method does the login check towards the server
        /// </summary>
        public Task<string> CheckLogin() {
            return GetRemoteStringAsync("checkLogin");
        }

        /// <summary>
        /// Sends the login token, guid and expiry so the server can issue a code.
        /// </summary>
        public async Task<TwoFactorParameterInfo> requestTwoFactorCode(TwoFactorParameterInfo tfpi) {
            var urlParameters = new List<UrlParameter>() {
                new UrlParameter("loginToken", tfpi.Token),
                new UrlParameter("guid", tfpi.Guid.ToString()),
                new UrlParameter("expire", tfpi.ExpirationDate)
            };

            return await PostAsync<TwoFactorParameterInfo>("requestTwoFactorCode", null, null, null, urlParameters.ToArray());
        }

        public async Task<TwoFactorParameterInfo> verifyTwoFactorCode(TwoFactorParameterInfo tfpi) {
            // Verification sends the token under "2faToken", the guid under "mailloginKey", and
            // adds the user's code.
            var urlParameters = new List<UrlParameter>() {
                new UrlParameter("2faToken", tfpi.Token),
                new UrlParameter("mailloginKey", tfpi.Guid.ToString()),
                new UrlParameter("expire", tfpi.ExpirationDate),
                new UrlParameter("code", tfpi.Code)
            };

            return await PostAsync<TwoFactorParameterInfo>("verifyTwoFactorCode", null, null, null, urlParameters.ToArray());
        }

		/// <summary>
		/// Checks which ids exist locally through the offline source, downloads each missing one
		/// through the online source, then builds its previews on the offline source using the
		/// given scheduler.
		/// </summary>
		public static async Task FetchAnyMissingImagesAsync(CancellationToken? ct, ZaltenexDataSource offline, ZaltenexDataSource online, Subject<string> messages, Subject<double> progress, List<int> imageIds, TaskScheduler scheduler, bool diaryDS = false) {
			IDictionary<int, bool> imageExistenceMap;
			if (diaryDS) {
				imageExistenceMap = await offline.Diary.ExistImagesAsync(imageIds);
			} else {
				imageExistenceMap = await offline.Snags.ExistImagesAsync(imageIds);
			}

			// Every id in imageIds must be a key of the map, otherwise the indexer throws.
			var missingIds = imageIds.Where(i => !imageExistenceMap[i]).ToList();
			var total = missingIds.Count;
			var c = 0;
			foreach (var id in missingIds) {
				if (ct != null) ct.Value.ThrowIfCancellationRequested();
				// Progress is reported before each download: with 4 missing ids it goes 0.25, 0.5,
				// 0.75, 1.0. An empty list skips the loop, so there is no division by zero.
				progress.OnNext(1.0 * ++c / total);
				messages.OnNext($"Hole {c} von {total} fehlenden Bildern");

				var maxAttempts = 3;
				// Only WebException is retried, up to 3 attempts in all; on the third failure it
				// is rethrown and the remaining ids are not fetched. Any other exception ends the
				// method at once.
				for (var attempt = 0; attempt < maxAttempts; attempt++) {
					try {
						if (attempt > 0) {
							messages.OnNext($"{attempt + 1}. Versuch");
						}
						if (diaryDS) {
							await online.Diary.EnsureImageAsync(id, online.Diary.RecordName);
						} else {
							await online.Snags.EnsureImageAsync(id);
						}
						break;
					} catch (WebException) {
						if (attempt == maxAttempts - 1) throw;
					}
				}

				try {
					var ii = TreeDataSource.GetStandardImageInfo(id);
					// StartNew with an async lambda yields a Task of a Task; the double await
					// waits for the preview work itself. Any failure is ignored so the next id
					// still gets fetched.
					await await Task.Factory.StartNew(() => offline.CreateStandardPreviewImages(ii), CancellationToken.None, TaskCreationOptions.None, scheduler);
                } catch (Exception) {
				}
			}
		}

		public async Task<string> GetSyncSessionKey() {
			return await GetAsync<string>("getSyncSessionKey", apiVersion: 1);
        }

		public Task<HomePageInfo> GetHomeScreenInfo() {
			return GetAsync<HomePageInfo>("getHomePageInfo", "HomePageInfo.json");
		}

		public async Task<AuthenticationSetup> GetAuthenticationSetupAsync(string workspace, CancellationToken cancellationToken) {
			return await GetAsync<AuthenticationSetup>("getAuthenticationSetup", arguments: new UrlParameter("workspace", workspace), cancellationToken: cancellationToken);
		}

		public async Task<bool> IsSnagListEnabledAsync() {
			// Each flag method fetches the home page info again; a null info counts as disabled.
			var homeScreenInfo = await GetHomeScreenInfo();
			return homeScreenInfo != null && homeScreenInfo.ModulMaengel;
		}

		public async Task<bool> IsDiaryListEnabledAsync() {
			var homeScreenInfo = await GetHomeScreenInfo();
			return homeScreenInfo != null && homeScreenInfo.ModulSiteDiary;
		}

		public async Task<bool> UseReducedAnnoPicInterfaceInAppAsync() {
			var homeScreenInfo = await GetHomeScreenInfo();
			// True only for the free-hand-only mode; every other mode gives false.
			return homeScreenInfo != null && homeScreenInfo.AnnoPicMode == HomePageInfo.AnPiEnum.AaNoPic_FreeHandOnly;
		}

		public async Task<bool> IsQRScanEnabledAsync() {
			var homeScreenInfo = await GetHomeScreenInfo();
			return homeScreenInfo != null && homeScreenInfo.ModulQRScan;
		}

		public async Task<bool> IsSnagFeedbackEnabledAsync() {
			var homeScreenInfo = await GetHomeScreenInfo();
			return homeScreenInfo != null && homeScreenInfo.ModulMaengelRueckmeldung;
		}

		public async Task<bool> IsFotoRoomRequiredAsync() {
			var homeScreenInfo = await GetHomeScreenInfo();
			return homeScreenInfo != null && homeScreenInfo.Foto_RoomIsRequired;
		}

		public async Task<bool> IsLocationPinpointingOnPlanActiveAsync() {
			var homeScreenInfo = await GetHomeScreenInfo();
			return homeScreenInfo != null && homeScreenInfo.Foto_LocationPinpointingOnPlan;
		}

		public async Task<bool> IsSnagRoomRequiredAsync() {
			var homeScreenInfo = await GetHomeScreenInfo();
			return homeScreenInfo != null && homeScreenInfo.Snag_RoomIsRequired;
		}

		public async Task<bool> IsExtendendBTBPicFieldsEnabledAsync() {
			var homeScreenInfo = await GetHomeScreenInfo();
			return homeScreenInfo != null && homeScreenInfo.IsExtendendBTBPicFieldsEnabled;
		}

		public async Task<bool> IsAnnoPicturesEnabledAsync() {
			var homeScreenInfo = await GetHomeScreenInfo();
			return homeScreenInfo != null && homeScreenInfo.ModulAnnoPictures;
		}

		public async Task<bool> IsSnagUserRolleAsync() {
			var homeScreenInfo = await GetHomeScreenInfo();
			return homeScreenInfo != null && homeScreenInfo.IsSnagUserRolle;
		}

		public Task<PictureShelfSyncResponse> GetPictureShelf(string syncSessionKey, PictureShelfSyncRequest request) {
			// A null request is allowed in any mode, which is what the parameterless overload
			// uses; a non-null request needs Remote mode.
			if (request != null && Mode != RetrievalMode.Remote) {
				throw new InvalidOperationException("Need to be in online mode to request new picture shelf");
			}
			var postJson = Serializer.SerializeObject(request);
			var requestParameter = new UrlParameter("upJson", postJson);
			return PostAsync<PictureShelfSyncResponse>("postPictureShelfRequest", 1, syncSessionKey, "PictureShelf.json", null, null, true, requestParameter);
		}

		public Task<string> PostUserSystemInfo(string syncSessionKey, UserSystemInfo usi) {
			var postJson = Serializer.SerializeObject(usi);
			var requestParameter = new UrlParameter("upJson", postJson);
			return PostAsync<string>("postUserSystemInfoRequest", 1, syncSessionKey, "UserSystemInfo.json", null, null, requestParameter);
		}

		public string GetUserSystemInfo(UserSystemInfo usi) {
			return Serializer.SerializeObject(usi);
		}


        /// <summary>
        /// A null stream gives null. The stream is disposed when the block ends; only the extension
        /// is taken from the file name.
        /// </summary>
        public async Task<ImageInfo> AcquireImageTaskCompleted(AppState state, Stream stream, String OriginalFileName) {
            if (stream == null) {
                return null;
            }

            using (stream) {
                string extension = Path.GetExtension(OriginalFileName);
                bool originalFileExisted = new FileInfo(OriginalFileName).Exists;

                // Target size and JPEG quality come from the app state for this space.
                ImageInfo ii = await WriteLocalImageAsync(stream, extension, state.GetCapturedImageSize(space), state.GetJpegQuality(space));

                // A preview failure is ignored, so the written image is still returned.
                try {
                    await CreateStandardPreviewImages(ii, true);
                } catch (Exception) {
                }
                return ii;
            }
        }

        public async Task<ImageInfo> PersistCapturedImage(AppState state, string extension, Stream src) {
            ImageInfo ii = await WriteLocalImageAsync(src, extension, state.GetCapturedImageSize(space), state.GetJpegQuality(space));
            try {
                await CreateStandardPreviewImages(ii);
            } catch (Exception) {
            }
            return ii;
        }

        public async Task<ImageInfo> PersistCapturedImage(AppState state,
                                                         string extension,
                                                         Stream src,
                                                         RenderingInfo ri) {
                    // The longer side of the rendering size is the target size, and quality is
                    // fixed at 100.
                    ImageInfo ii = await WriteLocalImageAsync(src, extension, Convert.ToInt32(Math.Max(ri.ImageSize.Width, ri.ImageSize.Height)), 100);
                    try {
                        await CreateStandardPreviewImages(ii,true);
                    } catch (Exception) {
                    }
            return ii;
        }

        private Task DoNothing() {

                // Runs an empty delegate on the thread pool and completes.
                return Task.Run(() => DoNothingImpl());
        }

        public async Task DoNothingTask() {await DoNothing(); }

        private void DoNothingImpl() { }


        public async Task CreateStandardPreviewImages(ImageInfo ii) {
            await CreateStandardPreviewImages(ii, false);

        
        }

        /// <summary>
        /// The three sizes are written in turn; an exception from any write skips the remaining
        /// sizes and is logged rather than rethrown.
        /// </summary>
        public async Task CreateStandardPreviewImages(ImageInfo ii, bool direct) {
            try {
                await WritePreviewImage(ii, ".jpg", 215, direct);
                await WritePreviewImage(ii, ".jpg", 40, direct);
                await WritePreviewImage(ii, ".jpg", 100, direct);
            } catch (Exception thw) {
                writeErrorLog(thw.Message + Environment.NewLine + thw.StackTrace,"CreateStandardPreviewImages");
            }
        }

        /// <summary>
        /// Same as CreateStandardPreviewImages but through the file-based writer, in the order 40,
        /// 100, 215.
        /// </summary>
        public async Task CreateStandardPreviewImagesForFile(ImageInfo ii) {
            try {
                await WritePreviewImageForFile(ii, ".jpg", 40);
                await WritePreviewImageForFile(ii, ".jpg", 100);
                await WritePreviewImageForFile(ii, ".jpg", 215);
            } catch (Exception thw) {
                writeErrorLog(thw.Message + Environment.NewLine + thw.StackTrace,"CreateStandardPreviewImagesForFile");
            }
        }

        public void writeErrorLog(string message, string filename) {
            // store in doc\Logs\
            DirectoryInfo libDir, logDir, errorDir;

            // Writes under Personal/Logs/Errors, creating each folder when it is missing.
            libDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal));

            logDir = new DirectoryInfo(Path.Combine(libDir.FullName, "Logs"));
            if (!logDir.Exists)
                logDir.Create();

            errorDir = new DirectoryInfo(Path.Combine(logDir.FullName, "Errors"));
            if (!errorDir.Exists)
                errorDir.Create();

            // Delete files older than 7 days
            var now = DateTime.Now;
            // Drops files last written more than seven days ago; a failed delete is ignored so
            // logging still goes ahead.
            foreach (var filetodel in errorDir.GetFiles().Where(f => f.LastWriteTime.Date < now.AddDays(-7)).ToList()) {
                try {
                    filetodel.Delete();
                } catch (Exception thw) {
                }

            }

            var datestring = now.ToString("yyyyMMdd");

            // One file per day and caller name, in the form
            // yyyyMMdd_CreateStandardPreviewImages.txt.
            var pathfile = Path.Combine(errorDir.FullName, datestring + "_" + filename + ".txt");
            // Each entry is prefixed with a timestamp and the project name of the current space.
            message = System.DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + Space.ProjectName + ": " + message + System.Environment.NewLine;
            FileSystemAndroid.writeText(pathfile, message, true);
        }

        public async Task PostFile(string syncSessionKey, string relativePath) {
            // Takes a path relative to the space; PostFileAbsolute takes a full path plus the file
            // access to read it.
            await PostAsync<string>("postFile", 1, syncSessionKey, null, new [] { relativePath });
        }

        public async Task PostFileAbsolute(string syncSessionKey, string absolutePath, IFileAccess fs) {
            await PostAsyncAbsolut<string>("postFile", 1, syncSessionKey, null, new [] { absolutePath }, fs:fs);
        }

		public Task<List<TreeBaseList>> GetTreeBaseData(string syncSessionKey) =>
			PostAsync<List<TreeBaseList>>("postTreeBaseListRequest", 1, syncSessionKey, "TreeBaseList.json");

		/// <summary>
		/// Sends the same request as GetFileTree but returns the tree without calling SetPaths.
		/// </summary>
		public async Task<PageFiles.Tree.RootNode> GetFileTreeToCheck() {
			// All three filters are off, so resends, old files and invalid files are excluded.
			var filterSelection = new Dictionary<string, object>() {
				{ "ShowResendsAsWell", false},
				{ "ShowOldFiles", false},
				{ "ShowInvalidFiles", false}
			};
			var requestParameter = new UrlParameter("filterSelectionJson", Serializer.SerializeObject(filterSelection));
			return await GetAsync<PageFiles.Tree.RootNode>("fileTree", "FileTree.json", arguments: new UrlParameter[] { new UrlParameter("option", "getTree"), requestParameter });
		}

		public async Task<PageFiles.Tree.RootNode> GetFileTree() {
			var filterSelection = new Dictionary<string, object>() {
				{ "ShowResendsAsWell", false},
				{ "ShowOldFiles", false},
				{ "ShowInvalidFiles", false}
			};
			var requestParameter = new UrlParameter("filterSelectionJson", Serializer.SerializeObject(filterSelection));
			var result = await GetAsync<PageFiles.Tree.RootNode>("fileTree", "FileTree.json", arguments: new UrlParameter[] { new UrlParameter("option", "getTree"), requestParameter });
			// SetPaths runs only on a non-null tree.
			if (result != null) result.SetPaths();
			return result;
		}

		public async Task<PageFiles.Tree.RootNode> GetFileTree(Action<TaskObservables> observe) {
			var filterSelection = new Dictionary<string, object>() {
				{ "ShowResendsAsWell", false},
				{ "ShowOldFiles", false},
				{ "ShowInvalidFiles", false}
			};
			var requestParameter = new UrlParameter("filterSelectionJson", Serializer.SerializeObject(filterSelection));
			var result = await GetAsync<PageFiles.Tree.RootNode>("fileTree", "FileTree.json", observe, arguments: new UrlParameter[] { new UrlParameter("option", "getTree"), requestParameter });
			if (result != null) result.SetPaths();
			return result;
		}

		public async Task<AuthenticationResult> GetAccessResultAsync(string url) {
			// The access request is serialized to JSON and posted to the URL that
			// GetAccessRequestUri builds.
			var (requestUrl, request) = GetAccessRequestUri(url);
			var postData = Serializer.SerializeObject(request);
			return await PostJsonAsync<AuthenticationResult>(requestUrl, null, false, postData);
		}

		/// <summary>
		/// When no display file is found, the file is downloaded by one of three routes: the
		/// high-res PNG image, the viewer binary for .wexbim, or the original. After a download
		/// succeeds, rotation and IFC metadata are stored. In both branches any missing preview is
		/// then created.
		/// </summary>
		public async Task<bool> EnsureDisplayFile(IHttpClient http, int fileId, string extension, Action<TaskObservables> observe) {
			if (await GetDisplayFileUri(fileId, extension) == null) {

				var fileTreeInfo = await GetFileTreeFileInfo(fileId);
				ImageInfo ii = null;
				bool LookAtFiles = false;

				bool success;
				// This branch makes previews with the standard writer; picture extensions in the
				// last branch use the file-based writer.
				if (fileTreeInfo.downLoadHighPng) {
					ii = GetStandardImageInfo(fileId);
					success = await EnsureImageFile(http, ii, observe);
				} else if (extension.Trim().ToLower() == ".wexbim") {
					success = await EnsureFileAsync2(http, "getFileTreeFileViewerBin", GetFileSubpath(fileId, ".wexbim"), observe, new UrlParameter[] { new UrlParameter("fileId", fileId.ToString()) });
				} else {
					// The extension is trimmed and lowercased here, so ".JPG " still counts as a
					// picture.
					if (PictureExtensions.Contains( extension.Trim().ToLower())) {
						ii = GetStandardImageInfo(fileId, extension, ImageSize.Low);
						LookAtFiles = true;
					}
					success = await EnsureFileAsync2(http, "getFileTreeFileOriginal", GetFileSubpath(fileId, extension), observe, new UrlParameter[] { new UrlParameter("fileId", fileId.ToString()) });
				}

				if (success) {
					await Space.SetFileRotationInfoAsync(fileId, fileTreeInfo.fileImageRotation);

					await Space.SetFileIfcInfoAsync(fileId, fileTreeInfo.metaIfc);
				}

							if (ii!=null) { 
							// All three preview sizes must exist; if any one is missing, all three
							// are written again.
							var file40=await Space.ExistsAsync(ii.GetPreviewRelativePath(40));
							var file100=await Space.ExistsAsync(ii.GetPreviewRelativePath(100));
							var file215=await Space.ExistsAsync(ii.GetPreviewRelativePath(215));
							if (!file40 || !file100 || !file215) {
							if (LookAtFiles==true) {
								await CreateStandardPreviewImagesForFile(ii);
							} else {
                                await CreateStandardPreviewImages(ii);
                            }
							}
							}

				return success;
			} else {

				ImageInfo ii = null;
				bool success = false;
				// Unlike the download branch, this match is exact, so ".JPG" gets no preview
				// check.
				if (PictureExtensions.Contains(extension)) {
					ii = GetStandardImageInfo(fileId, extension, ImageSize.Low);
					success = true;
				}
				if (ii != null) {
					var file40 = await Space.ExistsAsync(ii.GetPreviewRelativePath(40));
					var file100 = await Space.ExistsAsync(ii.GetPreviewRelativePath(100));
					var file215 = await Space.ExistsAsync(ii.GetPreviewRelativePath(215));
					if (!file40 || !file100 || !file215) {
						if (success==true) {
							await CreateStandardPreviewImagesForFile(ii);
							
						} else { 
							await CreateStandardPreviewImages(ii);
						}
					}
				} else {
					await DoNothingTask();
				}

				// An existing display file always counts as success, whether or not previews were
				// made.
				return true;
            }
        }

        public async Task<bool> EnsureDisplayOriginalFile(IHttpClient http, int fileId, string extension, Action<TaskObservables> observe) {
			// Uses the download path, kept apart from the display path; when the file is already
			// there, it returns true with no request.
			if (await GetDisplayFileDownloadUri(fileId, extension) == null) {
				return await EnsureFileAsync2(http, "getFileTreeFileOriginal", GetFileDownloadSubpath(fileId, extension), observe, new UrlParameter[] { new UrlParameter("fileId", fileId.ToString()) });
			} else {
				await DoNothingTask();
				return true;
			}
		}
		#endregion

		public async Task<IDatabase> OpenDatabaseAsync() {
			// The lock is static, so opens from all instances run one at a time and cannot create
			// or migrate the same file twice.
			using (await dbLock.LockAsync().ConfigureAwait(false)) {
				var reln = @"db\main.sqlite";
				var path = Space.GetLocalPath(reln);
				IDatabase db;
				// Only the first call for a path takes this branch; later calls reuse the cached
				// handle from dbs until the file is gone (a reset or removal of the space).
				if (!dbs.TryGetValue(path, out db) || !await Space.ExistsAsync(reln).ConfigureAwait(false)) {
					bool fresh;
					if (!await Space.ExistsAsync(reln).ConfigureAwait(false)) {
						// A zero-length file marks the database as fresh, so the schema is set up
						// before migrations.
						await space.WriteBytesAsync(reln, new byte[0]).ConfigureAwait(false);
						fresh = true;
					} else {
						fresh = false;
					}
					db = await space.OpenDatabaseAsync(reln).ConfigureAwait(false);

					var dbm = new DatabaseManager();
					if (fresh) {
						await dbm.InitializeAsync(db);
					}
					// Migrations run on each new handle, whether the file is fresh or existing.
					await dbm.RunAnyMigrationsAsync(db);
					dbs[path] = db;
				}
				return db;
			}
		}

		private static readonly AsyncLockSlim dbLock = new AsyncLockSlim();
		/// <summary>
		/// Keyed by the full local path, so each space keeps its own handle.
		/// </summary>
		private static readonly Dictionary<string, IDatabase> dbs = new Dictionary<string, IDatabase>();

		/// <summary>
		/// Lowercase and with the leading dot; the download branch compares against a trimmed,
		/// lowercased extension.
		/// </summary>
		public static string[] PictureExtensions = new string[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };
	}
}
