/*
 * Maps app-relative paths, with slash or backslash separators, onto Android directories and serves
 * file, folder, stream, EXIF and SQLite operations on them for the shared RelativeFileSystemBase
 * layer. Every relative lookup runs ConvertRelativePathForUNIX, then GetFolderInternal, then a
 * FileInfo. GetFolderInternal may swap the base for the SD card and creates the folder if it is
 * missing, so even read-only queries can create directories. The SD card path is probed once in
 * the constructor and reused by TransformPathForSDCadr, while the static storage helpers probe
 * again on each call. Other members write storage diagnostics and zip log files, move pictures
 * from legacy folder layouts and regenerate missing preview images.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

using Torbeno.Mobile.Data;
using SQLite;

using NLog;
using System.Diagnostics;
using AndroidX.Core.Content;
using System.Linq;
using System.IO.Compression;
using Android.OS;
using System.Text;
using Cirrious.CrossCore;
using Android.Content;
using Xamarin.Essentials;
using Torbeno.Mobile.Data.IO;
using Environment = System.Environment;

namespace Torbeno.Mobile
{
	public class FileSystemAndroid : RelativeFileSystemBase, IFolderAccess, IFileAccess, IRelativeFileSystem, IDirectFileSystemAccess, IHostDatabase, IDatabaseProvider
	{
		/// <summary>
		/// When true, paths under images/remote or files are redirected to the SD card; the value
		/// is fixed at construction.
		/// </summary>
		bool SaveOnSDCard;
		/// <summary>
		/// Trimmed result of getExternalStorageSDCard, captured once in the constructor. It is
		/// empty when no writable SD card was found, which turns off redirection for the lifetime
		/// of this instance.
		/// </summary>
		string externalSDPath = "";

		/// <summary>
		/// The SD card probe creates and deletes a test folder, so constructing the object touches
		/// storage. A card inserted or removed later is not noticed by this instance.
		/// </summary>
		public FileSystemAndroid(bool saveOnSDCard)
		{
			this.SaveOnSDCard = saveOnSDCard;
			externalSDPath = getExternalStorageSDCard().Trim();
		}


		/// <summary>
		/// Returns localPath unchanged unless SD storage is on, a card was found and relativePath
		/// starts with images/remote or files (case-insensitive, with or without a leading slash).
		/// In that case the app-specific tail of the external files directory is grafted onto the
		/// card root. With external root /a and files dir /a/b/c, appsubpath becomes b/c and the
		/// result is card/b/c. If the files dir does not contain the external root, appsubpath
		/// stays empty and the card root itself is returned.
		/// </summary>
		string TransformPathForSDCadr(string localPath, string relativePath)
		{
			if (SaveOnSDCard)
			{
				string sdpath = externalSDPath;
				if (sdpath != "")
				{
					if (relativePath.Trim().ToLower().StartsWith("images/remote") || relativePath.Trim().ToLower().StartsWith("files") || relativePath.Trim().ToLower().StartsWith("/images/remote") || relativePath.Trim().ToLower().StartsWith("/files"))
					{
						string appsubpath = "";
						string defaultabsolutePath = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
						string absolutePath = Android.App.Application.Context.GetExternalFilesDir(null).AbsolutePath;

						// IndexOf finds the root anywhere in the path, and the substring after it
						// is the per-app tail.
						int appsubsPpathLength = absolutePath.IndexOf(defaultabsolutePath);
						if (appsubsPpathLength > -1) {
							appsubpath = absolutePath.Substring(appsubsPpathLength + defaultabsolutePath.Length);
							appsubpath = appsubpath.Trim().TrimEnd(new char[] { '/', ' ' }).Trim()
								.TrimStart('/').Trim();
						}
						localPath = Path.Combine(sdpath, appsubpath);
                    }
				}
			}
			return localPath;
		}


		/// <summary>
		/// Resolves the directory part of a file path and creates that directory if needed; a bare
		/// file name yields the root folder.
		/// </summary>
		DirectoryInfo GetFileFolder(string relativePath)
		{
			relativePath = ConvertRelativePathForUNIX(relativePath);
			return GetFolderInternal(Path.GetDirectoryName(relativePath));
		}

		/// <summary>
		/// RemoveEmptyEntries drops leading, trailing and doubled slashes, so "/a//b/" yields a and
		/// b.
		/// </summary>
		static string[] GetFolderPathParts(string relativePath)
		{
			relativePath = ConvertRelativePathForUNIX(relativePath);
			return relativePath.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Wraps the synchronous lookup; the returned folder already exists because
		/// GetFolderInternal creates it.
		/// </summary>
		public override Task<DirectoryInfo> GetFolder(string relativePath)
		{
			return Task.FromResult(GetFolderInternal(relativePath));
		}


		/// <summary>
		/// Builds the Personal folder (or the SD card, per TransformPathForSDCadr), then
		/// RootFolderName, then the normalised relative parts, and opens or creates that directory.
		/// A blank relativePath resolves to the root itself. The parts are rejoined after
		/// RemoveEmptyEntries, so a leading slash cannot make Path.Combine discard the root.
		/// </summary>
		DirectoryInfo GetFolderInternal(string relativePath)
		{
			if (!string.IsNullOrWhiteSpace(relativePath))
			{
				relativePath = ConvertRelativePathForUNIX(relativePath);
			}
			string localPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			localPath = TransformPathForSDCadr(localPath, relativePath);

			string localRootPath;

			// RootFolderName comes from the base class; when it is empty, files live directly in
			// the base folder.
			if (!string.IsNullOrEmpty(RootFolderName))
				localRootPath = Path.Combine(localPath, RootFolderName);
			else
				localRootPath = localPath;

			string path;
			if (string.IsNullOrWhiteSpace(relativePath))
			{
				path = localRootPath;
			}
			else
			{
				string unixRelativePart = string.Join("/", GetFolderPathParts(relativePath));
				path = Path.Combine(localRootPath, unixRelativePart);
			}

			// OpenIfExists creates the directory when missing, so callers never get a nonexistent
			// folder back.
			return GetDirectoryInfo(path, CreationCollisionOption.OpenIfExists);
		}

		/// <summary>
		/// Collects full paths of all files, recursively, first under Personal/Logs and then under
		/// Personal/nlog. Either folder may be absent, and the list is empty when both are.
		/// </summary>
		public List<string> GetLogFilesPaths()
		{
			List<string> list = new List<string>();
			DirectoryInfo diBase = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal));

			string fullFileNameLog = Path.Combine(diBase.FullName, "Logs");
			string fullFileNameNlog = Path.Combine(diBase.FullName, "nlog");

			DirectoryInfo di = new DirectoryInfo(fullFileNameLog);
			DirectoryInfo diNlog = new DirectoryInfo(fullFileNameNlog);

			if (di.Exists)
			{
				// Plain assignment is enough here because the list is still empty at this point.
				list = di.EnumerateFiles("*", SearchOption.AllDirectories).Select(f => f.FullName).ToList();
			}

			if (diNlog.Exists)
			{
				list.AddRange(diNlog.EnumerateFiles("*", SearchOption.AllDirectories).Select(f => f.FullName).ToList());
			}

			return list;
		}

		/// <summary>
		/// Rebuilds nlog/logs.zip from every .txt file under nlog, searched recursively. It returns
		/// every .zip found there as an absolute AppPathInfo, and that set includes the new
		/// archive. Entries are named by file name only, without their subfolder.
		/// </summary>
		public List<AppPathInfo> GetNLogFilesPaths()
		{
			List<AppPathInfo> zipFiles = new List<AppPathInfo>();
			List<FileInfo> fileinfos = new List<FileInfo>();

			DirectoryInfo diBase = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal));

			string nlogfolder = Path.Combine(diBase.FullName, "nlog");
			DirectoryInfo diNlog = new DirectoryInfo(nlogfolder);
			string zipPath = Path.Combine(nlogfolder, "logs.zip");

			if (diNlog.Exists)
			{
				fileinfos = diNlog.EnumerateFiles("*.txt", SearchOption.AllDirectories).ToList();

				if (fileinfos.Count > 0)
				{
					try
					{
						// The old archive is removed first because ZipArchiveMode.Create opens the
						// path with CreateNew and fails if the file exists.
						FileInfo fizip = new FileInfo(zipPath);
						if (fizip.Exists)
							fizip.Delete();

						using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
						{
							foreach (string s in fileinfos.Select(f => f.FullName))
							{
								// A file that cannot be added is skipped so the rest of the
								// archive is still written.
								try
								{
									archive.CreateEntryFromFile(s, Path.GetFileName(s), System.IO.Compression.CompressionLevel.Optimal);
								}
								catch (System.Exception ex)
								{
          
								}
							}
						}
					}
					catch (System.Exception ex)
					{
						// Failures outside single entries are logged, and the method still returns
						// whatever .zip files exist.
						LogManager.GetLogger("general").Error(ex, "[GetNLogFilesPaths]");
					}
				}

				// Runs even if zipping failed, so any archives already on disk are still returned;
				// the list is empty if nlog is absent.
				zipFiles = diNlog.EnumerateFiles("*.zip", SearchOption.AllDirectories).Select(f => new AppPathInfo(f.FullName, AppPathType.absolute)).ToList();
			}

			return zipFiles;
		}

		/// <summary>
		/// Housekeeping for the nlog folder: removes .txt files created more than 90 days ago, then
		/// the generated logs.zip. Any error stops the rest without a report.
		/// </summary>
		public void DeleteNLogZIPs()
		{
			DirectoryInfo diBase = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal));

			string nlogfolder = Path.Combine(diBase.FullName, "nlog");
			DirectoryInfo diNlog = new DirectoryInfo(nlogfolder);
			string zipPath = Path.Combine(nlogfolder, "logs.zip");

			if (diNlog.Exists)
			{
				try
				{
					// A file created 91 days ago has CreationTimeUtc plus 90 days earlier than now
					// and is deleted; one created 89 days ago is kept.
					List<FileInfo> fis = diNlog.EnumerateFiles("*.txt", SearchOption.AllDirectories).ToList().Where(f => f.CreationTimeUtc.AddDays(90)<DateTime.UtcNow).ToList();
					foreach (var fi in fis)
						fi.Delete();

					FileInfo fizip = new FileInfo(zipPath);
					if (fizip.Exists)
						fizip.Delete();
				}
				catch (System.Exception ex)
				{
				}
			}
		}

		/// <summary>
		/// Writes a storage snapshot into Personal/Logs. StorageInfo.txt gets sizes and SD card
		/// status, then each inspected directory gets its own listing file plus an _Errors file.
		/// Each directory is inspected in its own try, so a failure is appended to
		/// Errors_MakeAppDirList.txt and the others still run. Needs a Context registered with Mvx.
		/// </summary>
		public void MakeAppDirList()
		{
			// Resolved from the MvvmCross container; supplies the cache and data directories used
			// below.
			var context = Mvx.Resolve<Context>();

			//get total external memory size
			long nExTotalMemory = getTotalExternalMemorySize();

			//get remaining external memory size
			long nExAvailableMemory = getAvailableExternalMemorySize();

			long nTotalInternalMemorySize = getTotalInternalMemorySize();
			long nAvailableInternalMemorySize = getAvailableInternalMemorySize();

			string appFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			DirectoryInfo diApp = new DirectoryInfo((new DirectoryInfo(appFolder)).FullName);
			DirectoryInfo di = new DirectoryInfo(Path.Combine(diApp.FullName, "Logs"));
			// Logs may not exist on first run, and writeText and the StreamWriters below need it.
			if (!di.Exists)
				di.Create();

			//delete all files in Logs before save new ones
			foreach (FileInfo fi in di.GetFiles("*", SearchOption.TopDirectoryOnly).ToList())
			{
				// Only the top level is cleared, and a file that cannot be deleted is skipped so
				// the snapshot is still written.
				try
				{
					fi.Delete();
				}
				catch(System.Exception ex)
				{
				}
			}

			StringBuilder sb = new StringBuilder("");

			string dirPath;

			// External sizes are -1 when no SD card is found, which bytesToHuman renders as "-1
			// byte".
			sb.AppendLine(string.Format("TotalInternalMemorySize: {0}", bytesToHuman(nTotalInternalMemorySize)));
			sb.AppendLine(string.Format("AvailableInternalMemorySize: {0}", bytesToHuman(nAvailableInternalMemorySize)));
			sb.AppendLine(string.Format("HasSDCard: {0}", HasSDCard().ToString()));
			sb.AppendLine(string.Format("HasSDCardPath: {0}", HasSDCardPath()));
			sb.AppendLine(string.Format("TotalExternalMemorySize: {0}", bytesToHuman(nExTotalMemory)));
			sb.AppendLine(string.Format("AvailableExternalMemorySize: {0}", bytesToHuman(nExAvailableMemory)));
			var infoFilePath = Path.Combine(di.FullName, "StorageInfo.txt");
			var infoErrorFilePath = Path.Combine(di.FullName, "Errors_MakeAppDirList.txt");

			// append is false, so StorageInfo.txt is replaced on every run while the error file is
			// appended to.
			writeText(infoFilePath, sb.ToString(), false);

			try
			{
				WriteInfoFileForPath(appFolder, "dirInternList.txt", di);
			}
			catch (System.Exception ex)
			{
				// The error file is opened in append mode for each failure, so several messages
				// can pile up in one run, written with no separator between them.
				writeText(infoErrorFilePath, "dirInternList: " + ex.Message, true);
			}

			// A fresh probe, independent of externalSDPath, so the listing reflects the card state
			// at call time.
			dirPath = getExternalStorageSDCard().Trim();
			if (!string.IsNullOrWhiteSpace(dirPath))
			{
				try
				{
					WriteInfoFileForPath(dirPath, "dirSDCardList.txt", di);
				}
				catch (System.Exception ex)
				{
					writeText(infoErrorFilePath, "dirSDCardList: " + ex.Message, true);
				}
			}
			try
			{
				WriteInfoFileForPath(context.CacheDir.AbsolutePath, "CacheDir.txt", di);
			}
			catch (System.Exception ex)
			{
				writeText(infoErrorFilePath, "CacheDir: " + ex.Message, true);
			}
			try
			{
				WriteInfoFileForPath(context.CodeCacheDir.AbsolutePath, "CodeCacheDir.txt", di);
			}
			catch (System.Exception ex)
			{
				writeText(infoErrorFilePath, "CodeCacheDir: " + ex.Message, true);
			}
			try
			{
				WriteInfoFileForPath(context.ExternalCacheDir.AbsolutePath, "ExternalCacheDir.txt", di);
			}
			catch (System.Exception ex)
			{
				writeText(infoErrorFilePath, "ExternalCacheDir: " + ex.Message, true);
			}
			try
			{
				WriteInfoFileForPath(context.DataDir.AbsolutePath, "DataDir.txt", di);
			}catch (System.Exception ex)
			{
				writeText(infoErrorFilePath, "DataDir: " + ex.Message, true);
			}
		}

		/// <summary>
		/// Writes text to path, replacing or appending per append. The file is created if missing,
		/// but its directory must already exist.
		/// </summary>
		public static void writeText(string path, string text, bool append)
		{
			using (StreamWriter outputFile = new StreamWriter(path, append))
			{
				outputFile.Write(text);
				outputFile.Flush();
			}
		}

		/// <summary>
		/// Lists path recursively via FullDirList, adds a per-directory total-size overview, and
		/// writes the listing to diLogs/fileName and the errors to a sibling file; returns the
		/// listing path. The error name keeps the full file name before the suffix, so
		/// "CacheDir.txt" gives "CacheDir.txt_Errors.txt".
		/// </summary>
		private static string WriteInfoFileForPath(string path, string fileName, DirectoryInfo diLogs)
		{
			string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
			string filenNameExt = Path.GetExtension(fileName);
			string fileNameErrors = fileName + "_Errors" + filenNameExt;
			DirectoryInfo di = new DirectoryInfo(path);
			StringBuilder sb = new StringBuilder("List for Path: " + path + Environment.NewLine);
			StringBuilder sbErr = new StringBuilder("Error List for Path: " + path + Environment.NewLine);
			var dirSizes = new Dictionary<string, long>();

			// sb, sbErr and dirSizes are shared across the whole recursion; dirSizes gets one
			// entry per directory that could be read.
			FullDirList(di, "*", ref sb, ref sbErr, ref dirSizes);

			sb.AppendLine(" ");
			sb.AppendLine("Directory overview:");
			// Totals are recursive, so a parent's size already includes every child listed after
			// it.
			foreach (var dirSize in dirSizes.Keys)
			{
				sb.AppendLine(dirSize + ", TotalSize: " + bytesToHuman(dirSizes[dirSize]));
			}

			var filePath = Path.Combine(diLogs.FullName, fileName);

			using (StreamWriter outputFile = new StreamWriter(filePath, false))
			{
				outputFile.Write(sb.ToString());
			}

			var fileErrorPath = Path.Combine(diLogs.FullName, fileNameErrors);

			using (StreamWriter outputFile = new StreamWriter(fileErrorPath, false))
			{
				outputFile.Write(sbErr.ToString());
			}

			return filePath;
		}

		/// <summary>
		/// For each directory, appends a header with top-level and recursive file counts and sizes,
		/// then each top-level file, then recurses into subdirectories. Recursive totals are
		/// recomputed at every level, so deep trees are enumerated many times.
		/// </summary>
		private static void FullDirList(DirectoryInfo dir, string searchPattern, ref StringBuilder sb, ref StringBuilder sbErr, ref Dictionary<string, long> dirSizes)
		{
			sb.Append(string.Format("Directory: {0}", dir.FullName));
			// list the files
			try
			{
				FileInfo[] infos = dir.GetFiles("*");
				// This lazy enumeration is consumed twice below, by Sum and by Count, so the
				// subtree is walked twice for this directory.
				var searchInfos = dir.EnumerateFiles("*", SearchOption.AllDirectories);
				var sizeAll = infos.Sum(f => f.Length);
				var sizeAll2 = searchInfos.Sum(f => f.Length);

				// Any exception in this block, including a duplicate key here, is treated as an
				// unreadable directory and its subtree is skipped.
				dirSizes.Add(dir.FullName, sizeAll2);

				// Format indices are reordered: {2} and {3} are the counts, {0} and {1} the sizes.
				sb.Append(string.Format(", FileCount: {2},  Size: {0}, FileCountTotal: {3}, SizeTotal: {1}", bytesToHuman(sizeAll), bytesToHuman(sizeAll2), infos.Count(), searchInfos.Count()));
				sb.Append(Environment.NewLine);

				foreach (var fInfo in infos)
				{
					long size = fInfo.Length;

					sb.AppendLine(string.Format("File: {0}, Size: {1}, LastWriteTime: {2}", fInfo.FullName, bytesToHuman(size), fInfo.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss")));
				}
			}
			catch
			{
				// Only the error text is recorded; sb keeps the header for this directory with no
				// line break after it.
				sbErr.AppendLine(string.Format("Directory {0}  \n could not be accessed!!!!", dir.FullName));
				return; // We already got an error trying to access dir so don't try to access it again
			}

			// process each directory
			try
			{
				DirectoryInfo[] subDirs = dir.GetDirectories();
				foreach (DirectoryInfo subDir in subDirs)
				{
					FullDirList(subDir, searchPattern, ref sb, ref sbErr, ref dirSizes);
				}
			}
			catch (System.Exception ex) {
				// A failure while listing subdirectories ends the loop for this directory only;
				// the callers further up continue with their siblings.
				sbErr.AppendLine(string.Format("Another exception: {0}", ex.Message));
			}
		}


		/// <summary>
		/// FailIfExists throws ArgumentException when the directory exists; every other option
		/// opens it, creating it if missing.
		/// </summary>
		DirectoryInfo GetDirectoryInfo(string path, CreationCollisionOption options)
		{
			var directoryInfo = new DirectoryInfo(path);

			if (options == CreationCollisionOption.FailIfExists)
			{
				if (directoryInfo.Exists)
					throw new ArgumentException("Directory already exists at [ " + path + " ].", "path");
				directoryInfo.Create();
			}
			else if (!directoryInfo.Exists)
			{
				directoryInfo.Create();
			}

			return directoryInfo;
		}
		
		/// <summary>
		/// Result holder for getStoragePaths; each field holds one mount point or stays empty.
		/// </summary>
		public class StoragePlaces
		{
			public string internalStorages="";
			public string externalStorages="";
		};
		/// <summary>
		/// Runs the shell mount command and scans its output, skipping lines that mention secure or
		/// asec. A line with fat sets externalStorages, and one with fuse sets internalStorages, to
		/// the second space-separated column. Later matches overwrite earlier ones, so the last
		/// matching line wins. Any failure is swallowed and leaves the fields as found so far.
		/// </summary>
		public StoragePlaces getStoragePaths()
		{
			StoragePlaces res = new StoragePlaces();
			try
			{
				Java.Lang.Process mount = Java.Lang.Runtime.GetRuntime().Exec("mount");
				using (Stream inputStream = mount.InputStream)
				{
					using (StreamReader streamReader = new StreamReader(inputStream))
					{
						string line = "";
						// Wraps the same reader as the enclosing using; the second dispose has no
						// further effect.
						using (StreamReader bufferedReader = streamReader)
						{
							while ((line = bufferedReader.ReadLine()) != null)
							{
								if (!line.Contains("secure") && !line.Contains("asec"))
								{
									if (line.Contains("fat"))
									{
										string[] columns = line.Split(new string[] { " " }, StringSplitOptions.None);
										if (columns != null && columns.Length > 1)
										{
											res.externalStorages = columns[1];
										}
									}
									else if (line.Contains("fuse"))
									{
										string[] columns = line.Split(new string[] { " " }, StringSplitOptions.None);
										if (columns != null && columns.Length > 1)
										{
											res.internalStorages = columns[1];
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
            
			}           
			return res;
		}


		/// <summary>
		/// True when the SD card probe returns a non-empty path; probes storage on each call.
		/// </summary>
		public bool ExternalStorageSDCardExists()
		{
			return getExternalStorageSDCard() !="";
		}
		/// <summary>
		/// Finds a removable-storage path and checks that it is writable. Up to JellyBeanMr2 it
		/// parses mount output for fat lines, like getStoragePaths. Later versions take the second
		/// entry of GetExternalFilesDirs, the first being primary external storage. Any exception,
		/// including a failed write probe, yields an empty string.
		/// </summary>
		public static string getExternalStorageSDCard()
		{
			string sdCardPath = "";
			try
			{
				if (Build.VERSION.SdkInt <= Android.OS.BuildVersionCodes.JellyBeanMr2)
				{
					Java.Lang.Process mount = Java.Lang.Runtime.GetRuntime().Exec("mount");
					using (Stream inputStream = mount.InputStream)
					{
						using (StreamReader streamReader = new StreamReader(inputStream))
						{
							string line = "";
							using (StreamReader bufferedReader = streamReader)
							{
								while ((line = bufferedReader.ReadLine()) != null)
								{
									if (!line.Contains("secure") && !line.Contains("asec"))
									{
										if (line.Contains("fat"))
										{
											string[] columns = line.Split(new string[] { " " }, StringSplitOptions.None);
											if (columns != null && columns.Length > 1)
											{
												sdCardPath = columns[1];
											}
										}
									}
								}
							}
						}
					}
				}
				else
				{
					var dirsSD = Android.App.Application.Context.GetExternalFilesDirs(null);
					// With only one entry, or a null second entry, the path stays empty.
					if(dirsSD.Any())
						sdCardPath = (dirsSD.Length > 1 && dirsSD[1] != null) ? dirsSD[1].AbsolutePath : string.Empty;
				}
				// Creates and removes a throwaway subfolder, so a card that cannot be written
				// throws and is reported as absent.
				if (!string.IsNullOrEmpty(sdCardPath)) {
					var sdc = new DirectoryInfo(sdCardPath);
					var tmpsub = sdc.CreateSubdirectory("test12345342test");
					tmpsub.Delete();
				}
			}
			catch (Exception e)
			{
				sdCardPath = "";
			}
			return sdCardPath;
		}

		/// <summary>
		/// Like the newer branch of getExternalStorageSDCard, but only checks that the first two
		/// entries are non-null, with no write probe.
		/// </summary>
		public static bool isSdCardOnDevice(Context context)
		{
			Java.IO.File[] dirs = ContextCompat.GetExternalFilesDirs(context, null);
			if (dirs.Length > 1 && dirs[0] != null && dirs[1] != null)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Capacity in bytes from StatFs. Before JellyBeanMr2 the int getters are widened to long
		/// before multiplying; 4,000,000 blocks of 4096 bytes, for example, exceed the int range.
		/// </summary>
		public static long totalSize(string path)
		{
			var stat = new StatFs(path);
			if(Build.VERSION.SdkInt<BuildVersionCodes.JellyBeanMr2)
				return (long)stat.BlockCount * (long)stat.BlockSize;
			return stat.BlockCountLong * stat.BlockSizeLong;
		}

		/// <summary>
		/// Same as totalSize, but counts the blocks available to the app rather than all blocks.
		/// </summary>
		public static long freeSize(string path)
		{
			var stat = new StatFs(path);
			if (Build.VERSION.SdkInt < BuildVersionCodes.JellyBeanMr2)
				return (long)stat.AvailableBlocks * (long)stat.BlockSize;
			return stat.AvailableBlocksLong * stat.BlockSizeLong;
		}

		/// <summary>
		/// Returns the existing directory or creates it on a pool thread.
		/// </summary>
		Task<DirectoryInfo> CreateFolderAsync(string path)
		{

			return Task.Run(() =>
			{
				if (!Directory.Exists(path))
					return Directory.CreateDirectory(path);
				return new DirectoryInfo(path);
			});

		}


		/// <summary>
		/// Absolute path for a relative file path. It has no await and runs synchronously, but
		/// resolving the folder creates the parent directory; the file itself is not checked.
		/// </summary>
		protected async Task<string> GetAbsoluteFilePathInternal(string relativePath)
		{
			relativePath = ConvertRelativePathForUNIX(relativePath);
			var folder = GetFileFolder(relativePath);

			var fileName = Path.GetFileName(relativePath);

			var filePath = Path.Combine(folder.FullName, fileName);

			return filePath;
		}

		/// <summary>
		/// Central file lookup. It resolves the parent folder, creating it, and returns an existing
		/// file as is. A missing file is created empty when createIfMissing is set. Otherwise it
		/// throws FileNotFoundException when throwOnMissing is set, or returns null.
		/// createIfMissing takes priority over throwOnMissing.
		/// </summary>
		protected async Task<FileInfo> GetFileInternal(string relativePath, bool createIfMissing, bool throwOnMissing)
		{
			relativePath = ConvertRelativePathForUNIX(relativePath);
			var folder = GetFileFolder(relativePath);

			var fileName = Path.GetFileName(relativePath);

			var filePath = Path.Combine(folder.FullName, fileName);


			var file = new FileInfo(filePath);

			if (!file.Exists)
			{
				if (createIfMissing)
				{
					await CreateFileAsync(filePath, CreationCollisionOption.OpenIfExists).ConfigureAwait(false);
					// Refresh is needed because FileInfo caches Exists from before the file was
					// created.
					file.Refresh();
					return file;
				}

				if (throwOnMissing)
					throw new FileNotFoundException("File does not exists at [ " + relativePath + " ].", relativePath);

				return null;
			}

			return file;
		}

		/// <summary>
		/// For OpenIfExists, GenerateUniqueName and ReplaceExisting, an existing file is returned
		/// untouched and otherwise an empty file is created. For any other option, an existing file
		/// throws. FileMode.CreateNew also throws if a file appears between the check and the
		/// create.
		/// </summary>
		Task<FileInfo> CreateFileAsync(string fullpath, CreationCollisionOption options)
		{
			return Task.Run(() =>
			{
				if (options == CreationCollisionOption.OpenIfExists || options == CreationCollisionOption.GenerateUniqueName || options == CreationCollisionOption.ReplaceExisting)
				{
					//We create the file only if not exists
					if (File.Exists(fullpath))
						return new FileInfo(fullpath);

					var f = new FileStream(fullpath, FileMode.CreateNew);
					f.Close();

					return new FileInfo(fullpath);
				}
				else
				{
					//We don't create the file if exists
					if (File.Exists(fullpath))
						throw new Exception("File [ " + fullpath + " ] already exist.");

					var f = new FileStream(fullpath, FileMode.CreateNew);
					f.Close();

					return new FileInfo(fullpath);
				}
			});
		}
		/// <summary>
		/// Deletes a file if present; a missing file is a no-op. With sync it then polls every 100
		/// ms, up to 200 times, until the file is gone. 100 ms × 200 = 20 s, the figure in the
		/// timeout message.
		/// </summary>
		protected override async Task DeleteFileImplAsync(string relativePath, bool sync)
		{
			var file = await GetFileInternal(relativePath, false, false);
			if (file != null)
			{
				file.Delete();

				if (sync)
				{
					var waitTime = TimeSpan.FromMilliseconds(100);
					const int retryLimit = 200;

					for (int i = 0; i < retryLimit; ++i)
					{
						// Refresh clears cached state; without it Exists would report the value
						// seen before deletion.
						file.Refresh();
						if (file.Exists)
						{
							await Task.Delay(waitTime).ConfigureAwait(false);
							continue;
						}

						return;
					}
					var timeOutInSeconds = (int)(waitTime.TotalSeconds * retryLimit);
					throw new ArgumentException("Could not delete file [ " + relativePath + " ] even after " + timeOutInSeconds + "s of waiting.", "relativePath");
				}
			}
		}

		/// <summary>
		/// Stamps the EXIF DateTime tag with the current local time in EXIF's colon-separated
		/// format. Missing files and all errors are ignored.
		/// </summary>
		public override async Task SetExifDateAsync(string relativePath)
		{
			try
			{
				var file = await GetFileInternal(relativePath, false, false);
				if (file != null && file.Exists)
				{
					string datestr = DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss");
					using (var attribute = new Android.Media.ExifInterface(file.FullName))
					{
						attribute.SetAttribute("DateTime", datestr);
						attribute.SaveAttributes();
					}
				}
			}
			catch (Exception ex) { }
		}


		/// <summary>
		/// Turns a coordinate into an EXIF rational string with hundredths of a second. For 12.5:
		/// degrees 12, fraction 0.5 × 60 = 30 minutes, remainder 0, giving "12/1,30/1,0.00/100".
		/// The casts truncate toward zero, so negative input yields negative components.
		/// </summary>
		public static string ToDMS(double coord)
		{
			double deg = coord % 1;
			int degInt = (int)coord;
			string degString = degInt.ToString();
			coord = deg * 60;

			double min = coord % 1;
			int minInt = (int)coord;
			string minString = minInt.ToString();
			coord = min * 60 * 100;
			// Seconds are multiplied by 100 to match the /100 denominator.
			string secString = coord.ToString("F2", CultureInfo.InvariantCulture);

			return string.Format(@"{0}/1,{1}/1,{2}/100", degString, minString, secString);


		}

		/// <summary>
		/// EXIF rational with thousandths of a second; the caller below passes absolute values. For
		/// 48.1374: degrees 48, then 0.1374 × 60 = 8.244, so 8 minutes, then (48.1374 − 48.1333…) ×
		/// 3 600 000 ≈ 14640, giving "48/1,8/1,14640/1000", about 14.64 s. Floor truncates, so
		/// floating error can lower the last digit by one.
		/// </summary>
		public static string ToDMS2(double coord)
		{
			int degrees = (int)Math.Floor(coord);
			int minutes = (int)Math.Floor((coord - degrees) * 60);
			long seconds = (long)Math.Floor(((coord - (degrees + minutes / 60d)) * 3600000));
			return string.Format("{0}/1,{1}/1,{2}/1000", degrees, minutes, seconds);
		}

		/// <summary>
		/// Writes the device position into the file's EXIF GPS tags. A last known fix is used if it
		/// is under 50 s old and its Accuracy is under 50. Otherwise a fresh Best-accuracy fix is
		/// requested with a 10 s timeout. Every location error is logged to gpsPic and leaves the
		/// GPS tags unwritten; other errors are logged as ExceptionTotal.
		/// </summary>
		public override async Task SetExifGeoCoordinatesAsync(string relativePath)
		{
			try
			{
				var file = await GetFileInternal(relativePath, false, false);
				if (file != null && file.Exists)
				{
					Xamarin.Essentials.Location loc=null;

					try
					{
						var sw = Stopwatch.StartNew();
						// The stopwatch times only this cached-location call; the fresh request
						// below is not part of the logged duration.
						Xamarin.Essentials.Location location = await Xamarin.Essentials.Geolocation.GetLastKnownLocationAsync();
						sw.Stop();
						if (location != null
						    && (DateTimeOffset.Now - location.Timestamp).TotalSeconds < 50
						    && location.Accuracy < 50)
						{
							loc = location;
						}
						else
						{
							// Request with a timeout
							location = await Xamarin.Essentials.Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10)));
							// May be null if no fix was obtained, and then nothing is written
							// below.
							loc = location;
						}

						LogManager.GetLogger("gpsPic").Log(LogLevel.Info, "[SetExifGeoCoordinatesAsync] UTCTime, LocationTimeStamp, Dauer, Latitude, Longitude, Accuracy: " + DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss ttt") + ", " + (loc == null ? " location is null" : loc.Timestamp.ToString("dd.MM.yyyy HH:mm:ss ttt")) + ", " + sw.ElapsedMilliseconds + "ms, " + (location == null ? " location is null" : location.Latitude.ToString()) + ", " + (location == null ? " location is null" : location.Longitude.ToString()) + ", " + (location == null ? " location is null" : location.Accuracy.ToString()));
					}
					catch (FeatureNotSupportedException fnsEx)
					{
						loc = null;
						LogManager.GetLogger("gpsPic").Error(fnsEx, "[SetExifGeoCoordinatesAsync_FeatureNotSupportedException] Error:" + fnsEx.Message);
            // Handle not supported on device exception
          	}
					catch (PermissionException pEx)
					{
						loc = null;
						LogManager.GetLogger("gpsPic").Error(pEx, "[SetExifGeoCoordinatesAsync_PermissionException] Error:" + pEx.Message);
            // Handle permission exception
          	}
					catch (UnauthorizedAccessException ex)
					{
						loc = null;
						LogManager.GetLogger("gpsPic").Error(ex, "[SetExifGeoCoordinatesAsync_UnauthorizedAccessException] Error:" + ex.Message);
						// Handle exception
					}
					catch (TaskCanceledException tcex)
					{
						loc = null;
						LogManager.GetLogger("gpsPic").Error(tcex, "[SetExifGeoCoordinatesAsync_TaskCanceledException] Error:" + tcex.Message);
						// Handle exception
					}
          catch (Exception ex)
          {
						loc = null;
						LogManager.GetLogger("gpsPic").Error(ex, "[SetExifGeoCoordinatesAsync_Exception] Error:" + ex.Message);
						// Unable to get location
          }
					if (loc != null)
					{
						using (var attribute = new Android.Media.ExifInterface(file.FullName))
						{
							// EXIF stores magnitudes; the sign is carried by the Ref tags set
							// below.
							string latAsStr = ToDMS2(Math.Abs(loc.Latitude));
							string lonAsStr = ToDMS2(Math.Abs(loc.Longitude));

							// Invariant culture keeps a point as the decimal separator; a missing
							// altitude becomes an empty tag.
							attribute.SetAttribute("GPSAltitude", loc.Altitude == null ? "" : loc.Altitude.Value.ToString(CultureInfo.InvariantCulture));
							attribute.SetAttribute("GPSLatitude", latAsStr);
							attribute.SetAttribute("GPSLongitude", lonAsStr);
							attribute.SetAttribute("GPSLatitudeRef", loc.Latitude < 0.0 ? "S" : "N");
							attribute.SetAttribute("GPSLongitudeRef", loc.Longitude < 0.0 ? "W" : "E");
							attribute.SaveAttributes();
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.GetLogger("gpsPic").Error(ex, "[SetExifGeoCoordinatesAsync_ExceptionTotal] Error:" + ex.Message);
			}
		}

		/// <summary>
		/// Writes datestr as given into EXIF DateTime, so the caller must supply EXIF format. Blank
		/// strings, missing files and errors are ignored.
		/// </summary>
		public override async Task SetExifDateAsync(string relativePath, string datestr)
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(datestr))
				{
					var file = await GetFileInternal(relativePath, false, false);
					if (file != null && file.Exists)
					{
						using (var attribute = new Android.Media.ExifInterface(file.FullName))
						{
							attribute.SetAttribute("DateTime", datestr);
							attribute.SaveAttributes();
						}
					}
				}
			}
			catch (Exception ex) { }
		}

		/// <summary>
		/// Reads the GPS tags as raw strings into a GeoCoordinateEXIF; returns null when the file
		/// is missing or reading fails. With isAbsolute false the path is resolved first, and if
		/// that finds nothing the original string is checked as given.
		/// </summary>
		public override async Task<Torbeno.GeoCoordinateEXIF> GetExifGeoCoordinatesAsync(string path, bool isAbsolute)
		{
			Torbeno.GeoCoordinateEXIF loc = null;
			try
			{
				if (!isAbsolute)
				{
					var file = await GetFileInternal(path, false, false);
					if (file != null && file.Exists)
						path = file.FullName;
				}
				if (!string.IsNullOrWhiteSpace(path))
				{
					if (System.IO.File.Exists(path))
					{
						using (var attribute = new Android.Media.ExifInterface(path))
						{
							string latAsStr	= attribute.GetAttribute("GPSLatitude");
							string lonAsStr	= attribute.GetAttribute("GPSLongitude");
							string latAsStrRef	= attribute.GetAttribute("GPSLatitudeRef");
							string lonAsStrRef	= attribute.GetAttribute("GPSLongitudeRef");
							string altAsStr	= attribute.GetAttribute("GPSAltitude");
							loc = new Torbeno.GeoCoordinateEXIF(latAsStr, lonAsStr, altAsStr, latAsStrRef, lonAsStrRef);
						}
					}
				}
			}
			catch (Exception ex) { }
			return loc;
		}

		/// <summary>
		/// Returns the first set tag among DateTimeOriginal, DateTimeDigitized and DateTime, parsed
		/// as local time. Returns null if none is set, none parses, or an error occurs.
		/// </summary>
		public override async Task<DateTime?> GetExifDateAsync(string path, bool isAbsolute) {
			DateTime? dt=null;
			try
			{
				if (!isAbsolute)
				{
					var file = await GetFileInternal(path, false, false);
					if (file != null && file.Exists)
						path = file.FullName;
				}
				if (!string.IsNullOrWhiteSpace(path))
				{
					if (System.IO.File.Exists(path))
					{
						string xdatetime = "";
						using (var attribute = new Android.Media.ExifInterface(path))
						{
							xdatetime = attribute.GetAttribute("DateTimeOriginal");
							if (string.IsNullOrWhiteSpace(xdatetime))
							 xdatetime = attribute.GetAttribute("DateTimeDigitized");
							if (string.IsNullOrWhiteSpace(xdatetime))
							xdatetime = attribute.GetAttribute("DateTime");
						}
						if (!string.IsNullOrWhiteSpace(xdatetime))
						{
							DateTimeOffset? dtoffset = null;
							DateTime dts;
							// Three shapes are tried in turn: a dashed date with microseconds, the
							// EXIF colon date without fraction, and a colon date with
							// microseconds. All are read as local time.
							if (!DateTime.TryParseExact(xdatetime, "yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal, out dts)) {
								DateTime dt2;
								if (!DateTime.TryParseExact(xdatetime, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal, out dt2)) {
									DateTime dt3;
									if (DateTime.TryParseExact(xdatetime, "yyyy:MM:dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal, out dt3)) {
										dtoffset = new DateTimeOffset(dt3);
									}
								}
								else
								{
									dtoffset = new DateTimeOffset(dt2);
								}
							}
							else
							{
								dtoffset = new DateTimeOffset(dts);
							}

							if (dtoffset.HasValue)
								return dtoffset.Value.LocalDateTime;
						}
					}
				}
			}
			catch (Exception ex) { }
			return dt;
		}

		/// <summary>
		/// Resolving the folder creates it when missing, so the recursive delete always finds a
		/// directory. The root is resolved in between so it exists afterwards. A blank path
		/// resolves to the root, so the root itself is deleted.
		/// </summary>
		public override async Task DeleteFolderAsync(string relativePath)
		{
			var folder = await GetFolder(relativePath);
			await GetFolder("");
			if (folder != null)
				folder.Delete(true);
		}

		/// <summary>
		/// Recursively deletes files whose extension contains temporaryStamp after its first
		/// character (IndexOf &gt; 0); failures on single files are ignored.
		/// </summary>
		public override async Task ClearWriteErrorsInFolderAsync(string relativePath)
		{
			var folder = await GetFolder(relativePath);
			if (folder != null)
			{
				foreach (var fi in folder.GetFiles("*", SearchOption.AllDirectories).Where(f => f.Extension.IndexOf(temporaryStamp, StringComparison.OrdinalIgnoreCase) > 0).ToList())
				{
					try
					{
						fi.Delete();
					}
					catch (Exception ex) { }
				}
			}
		}

		/// <summary>
		/// Returns true as soon as one legacy folder holds a matching file. Documents and full or
		/// low-size images match by numeric names; previews match by _size40, _size100 or _size215
		/// in the name. Each folder comes from the *_OLD path helpers with sample id 1, and
		/// resolving them creates any that are missing.
		/// </summary>
		public override async Task<bool> HasPicturesInOldFoldersAsync()
		{
			List<FileInfo> fileInfos = new List<FileInfo>();

			var path = Path.GetDirectoryName(DataSourceBase.GetFileSubpath_OLD(1, ".pdf"));
			var folder = await GetFolder(path);
			if (folder != null) {
				var fis = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList(); //  --> alle Files!
				if (fis.Count > 0)
					return true;
			}

			var path2 = Path.GetDirectoryName(DataSourceBase.GetImageSubpath_OLD(new ImageInfo(true, 1, ".png", ImageSize.Low)));
			folder = await GetFolder(path2);
			if (folder != null) {
				var fis = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList(); //--> alle Files!
				if (fis.Count > 0)
					return true;
			}

			var path3 = Path.GetDirectoryName(DataSourceBase.GetImageSubpath_OLD(new ImageInfo(false, 1, ".png", ImageSize.Low)));
			folder = await GetFolder(path3);
			if (folder != null) {
				var fis = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList(); //  --> alle Files!
				if (fis.Count > 0)
					return true;
			}

			var path4 = Path.GetDirectoryName(DataSourceBase.GetPreviewImageSubpath_OLD(new ImageInfo(false, 1, ".png", ImageSize.Low), ".png", 100));
			folder = await GetFolder(path4);
			if (folder != null)
			{
				var fis = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f => Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size40")>-1 || Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size100") > -1 || Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size215") > -1).ToList(); //  --> alle Files!
				if (fis.Count > 0)
					return true;
			}

			//weitere in anderen Jahresordnern

			var path111 = Path.GetDirectoryName(DataSourceBase.GetImageSubpath_OLD(new ImageInfo(true, 1, ".png", ImageSize.None)));
			folder = await GetFolder(path111);
			if (folder != null) {
				var fis = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList(); //--> alle Files!
				if (fis.Count > 0)
					return true;
			}


			var path112 = Path.GetDirectoryName(DataSourceBase.GetImageSubpath_OLD(new ImageInfo(false, 1, ".png", ImageSize.None)));
			folder = await GetFolder(path112);
			if (folder != null) {
				var fis = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList(); //  --> alle Files!
				if (fis.Count > 0)
					return true;
			}

			var path113 = Path.GetDirectoryName(DataSourceBase.GetPreviewImageSubpath_OLD(new ImageInfo(true, 1, ".png", ImageSize.Low), ".png", 100));
			folder = await GetFolder(path113);
			if (folder != null)
			{
				var fis = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f => Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size40") > -1 || Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size100") > -1 || Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size215") > -1).ToList(); //  --> alle Files!
				if (fis.Count > 0)
					return true;
			}

			return false;
		}


		/// <summary>
		/// Moves files from legacy folders into the current layout. The numeric id comes from the
		/// name, or for previews from the part before _sizeN. The target comes from GetFileSubpath,
		/// GetImageSubpath or GetPreviewRelativePath, and MoveFileInternalImpl overwrites any
		/// existing target. Files without a numeric id stay where they are.
		/// </summary>
		public override async Task MovePicturesFromOldFoldersToNewFoldersAsync(ZaltenexDataSource pds)
		{
			List<FileInfo> fileInfos = new List<FileInfo>();

			//die sind immer in der aktuellen Jahres-Unterstruktur
			var path = Path.GetDirectoryName(DataSourceBase.GetPreviewImageSubpath_OLD(new ImageInfo(false, 1, ".png", ImageSize.Low), ".png", 100));
			var folder = await GetFolder(path);
			if (folder != null)
			{
				fileInfos = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f => Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size40") > -1 || Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size100") > -1 || Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size215") > -1).ToList();
				foreach (var tfl in fileInfos)
				{
					if (tfl.Name.IndexOf("_size40") > -1)
					{
						// "42_size40.jpg" has prefix "42", so id 42, and moves to the size-40
						// preview path for image 42.
						var qid = MaybeToInt(tfl.Name.Substring(0, tfl.Name.IndexOf("_size40")));
						if (qid.HasValue)
						{
							// The preview target is always built with ".jpg", whatever the source
							// extension.
							var fileRelPath = new ImageInfo(false, qid.Value, ".jpg", ImageSize.None).GetPreviewRelativePath(40);
							await MoveFileInternalAsync(tfl, fileRelPath).ConfigureAwait(false);
						}
					}
					if (tfl.Name.IndexOf("_size100") > -1)
					{
						var qid = MaybeToInt(tfl.Name.Substring(0, tfl.Name.IndexOf("_size100")));
						if (qid.HasValue)
						{
							var fileRelPath = new ImageInfo(false, qid.Value, ".jpg", ImageSize.None).GetPreviewRelativePath(100);
							await MoveFileInternalAsync(tfl, fileRelPath).ConfigureAwait(false);
						}

					}
					if (tfl.Name.IndexOf("_size215") > -1)
					{
						var qid = MaybeToInt(tfl.Name.Substring(0, tfl.Name.IndexOf("_size215")));
						if (qid.HasValue)
						{
							var fileRelPath = new ImageInfo(false, qid.Value, ".jpg", ImageSize.None).GetPreviewRelativePath(215);
							await MoveFileInternalAsync(tfl, fileRelPath).ConfigureAwait(false);
						}

					}
				}
			}

			//nur im aktuellen jahr die files!
			var path3 = Path.GetDirectoryName(DataSourceBase.GetFileSubpath_OLD(1, ".pdf"));
			folder = await GetFolder(path3);
			if (folder != null)
			{
				fileInfos = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList();
				foreach (var fi in fileInfos) {
					int? qid = MaybeToInt(Path.GetFileNameWithoutExtension(fi.Name));
					if (qid.HasValue)
					{
						// Keeps the source extension: "17.pdf" gives id 17 and the target
						// GetFileSubpath(17, ".pdf").
						var relpath = DataSourceBase.GetFileSubpath(qid.Value, fi.Extension);
						await MoveFileInternalAsync(fi, relpath).ConfigureAwait(false);
					}
				}
			}

			var path4 = Path.GetDirectoryName(DataSourceBase.GetImageSubpath_OLD(new ImageInfo(true, 1, ".png", ImageSize.Low)));
			folder = await GetFolder(path4);
			if (folder != null) {
				fileInfos = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList();
				foreach (var fi in fileInfos) {
					int? qid = MaybeToInt(Path.GetFileNameWithoutExtension(fi.Name));
					if (qid.HasValue)
					{
						var relpath = DataSourceBase.GetImageSubpath(new ImageInfo(true, qid.Value, fi.Extension, ImageSize.Low));
						await MoveFileInternalAsync(fi, relpath).ConfigureAwait(false);
					}
				}
			}

			var path5 = Path.GetDirectoryName(DataSourceBase.GetImageSubpath_OLD(new ImageInfo(false, 1, ".png", ImageSize.Low)));
			folder = await GetFolder(path5);
			if (folder != null) {
				fileInfos = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList();
				foreach (var fi in fileInfos) {
					int? qid = MaybeToInt(Path.GetFileNameWithoutExtension(fi.Name));
					if (qid.HasValue)
					{
						var relpath = DataSourceBase.GetImageSubpath(new ImageInfo(false, qid.Value, fi.Extension, ImageSize.Low));
						await MoveFileInternalAsync(fi, relpath).ConfigureAwait(false);
					}
				}
			}

			var path6 = Path.GetDirectoryName(DataSourceBase.GetImageSubpath_OLD(new ImageInfo(true, 1, ".png", ImageSize.None)));
			folder = await GetFolder(path6);
			if (folder != null) {
				fileInfos = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList();
				foreach (var fi in fileInfos) {
					int? qid = MaybeToInt(Path.GetFileNameWithoutExtension(fi.Name));
					if (qid.HasValue)
					{
						var relpath = DataSourceBase.GetImageSubpath(new ImageInfo(true, qid.Value, fi.Extension, ImageSize.None));
						await MoveFileInternalAsync(fi, relpath).ConfigureAwait(false);
					}
				}
			}

			var path7 = Path.GetDirectoryName(DataSourceBase.GetImageSubpath_OLD(new ImageInfo(false, 1, ".png", ImageSize.None)));
			folder = await GetFolder(path7);
			if (folder != null) {
				fileInfos = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList();
				foreach (var fi in fileInfos) {
					int? qid = MaybeToInt(Path.GetFileNameWithoutExtension(fi.Name));
					if (qid.HasValue)
					{
						var relpath = DataSourceBase.GetImageSubpath(new ImageInfo(false, qid.Value, fi.Extension, ImageSize.None));
						await MoveFileInternalAsync(fi, relpath).ConfigureAwait(false);
					}
				}
			}

			var path8 = Path.GetDirectoryName(DataSourceBase.GetPreviewImageSubpath_OLD(new ImageInfo(true, 1, ".png", ImageSize.Low), ".png", 100));
			folder = await GetFolder(path8);
			if (folder != null)
			{
				fileInfos = folder.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f => Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size40") > -1 || Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size100") > -1 || Path.GetFileNameWithoutExtension(f.Name).IndexOf("_size215") > -1).ToList();
				foreach (var tfl in fileInfos)
				{
					if (tfl.Name.IndexOf("_size40") > -1) {
						var qid = MaybeToInt(tfl.Name.Substring(0, tfl.Name.IndexOf("_size40")));
						if (qid.HasValue) {
							var fileRelPath = new ImageInfo(true, qid.Value, ".jpg", ImageSize.None).GetPreviewRelativePath(40);
							await MoveFileInternalAsync(tfl, fileRelPath).ConfigureAwait(false);
						}
					}
					if (tfl.Name.IndexOf("_size100") > -1) {
						var qid = MaybeToInt(tfl.Name.Substring(0, tfl.Name.IndexOf("_size100")));
						if (qid.HasValue) {
							var fileRelPath = new ImageInfo(true, qid.Value, ".jpg", ImageSize.None).GetPreviewRelativePath(100);
							await MoveFileInternalAsync(tfl, fileRelPath).ConfigureAwait(false);
						}
					}
					if (tfl.Name.IndexOf("_size215") > -1) {
						var qid = MaybeToInt(tfl.Name.Substring(0, tfl.Name.IndexOf("_size215")));
						if (qid.HasValue) {
							var fileRelPath = new ImageInfo(true, qid.Value, ".jpg", ImageSize.None).GetPreviewRelativePath(215);
							await MoveFileInternalAsync(tfl, fileRelPath).ConfigureAwait(false);
						}

					}
				}
			}
		}

		/// <summary>
		/// Creates any missing 40, 100 and 215 previews. Scanning starts at the parent of each
		/// current-layout folder and walks all subfolders for numeric file names. Document files
		/// need an extension in PictureExtensions and go through WritePreviewImageForFile; image
		/// files use WritePreviewImage.
		/// </summary>
		public override async Task CheckPreviewPicsAsync(ZaltenexDataSource pds)
		{
			List<FileInfo> fileInfos=new List<FileInfo>();
			//check for the "normal" images first
			var path = Path.GetDirectoryName(DataSourceBase.GetFileSubpath(1, ".pdf"));
			var folder = await GetFolder(path);
			if (folder != null)
			{
				// Scanning Parent rather than the folder itself also covers every sibling folder
				// under it.
				fileInfos = folder.Parent.GetFiles("*", SearchOption.AllDirectories).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList();
				foreach (var fi in fileInfos) {
					int? qid = MaybeToInt(Path.GetFileNameWithoutExtension(fi.Name));
					// The extension is trimmed and lowercased before lookup, so ".JPG" matches a
					// lowercase entry.
					if (qid.HasValue && ZaltenexDataSourceBase.PictureExtensions.Contains(fi.Extension.Trim().ToLower()))
					{
						var ii = new ImageInfo(false, qid.Value, fi.Extension, ImageSize.Low);

						var fi40 = await pds.Space.ExistsAsync(ii.GetPreviewRelativePath(40));
						var fi100 = await pds.Space.ExistsAsync(ii.GetPreviewRelativePath(100));
						var fi215 = await pds.Space.ExistsAsync(ii.GetPreviewRelativePath(215));
						if (!fi40)
							await pds.WritePreviewImageForFile(ii, ".jpg", 40);
						if (!fi100)
							await pds.WritePreviewImageForFile(ii, ".jpg", 100);
						if (!fi215)
							await pds.WritePreviewImageForFile(ii, ".jpg", 215);
					}
				}
			}

			var path2 = Path.GetDirectoryName(DataSourceBase.GetImageSubpath(new ImageInfo(false, 1, ".png", ImageSize.Low)));
			folder = await GetFolder(path2);
			if (folder != null) {
				fileInfos = folder.Parent.GetFiles("*", SearchOption.AllDirectories).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList();
				foreach (var fi in fileInfos) {
					int? qid = MaybeToInt(Path.GetFileNameWithoutExtension(fi.Name));
					if (qid.HasValue)
					{
						var ii = new ImageInfo(false, qid.Value, fi.Extension, ImageSize.Low);
						//check exits for all three sizes (40,100,215)
						var fi215 = await pds.Space.ExistsAsync(ii.GetPreviewRelativePath(40));
						var fi100 = await pds.Space.ExistsAsync(ii.GetPreviewRelativePath(100));
						var ficomp = await pds.Space.ExistsAsync(ii.GetPreviewRelativePath(215));
						if (!ficomp)
							await pds.WritePreviewImage(ii, ".jpg", 215);
						if (!fi215)
							await pds.WritePreviewImage(ii, ".jpg", 40);
						if (!fi100)
							await pds.WritePreviewImage(ii, ".jpg", 100);
					}
				}
			}

			var path3 = Path.GetDirectoryName(DataSourceBase.GetImageSubpath(new ImageInfo(false, 1, ".png", ImageSize.None)));
			folder = await GetFolder(path3);
			if (folder != null) {
				fileInfos = folder.Parent.GetFiles("*", SearchOption.AllDirectories).Where(f=> MaybeToInt(Path.GetFileNameWithoutExtension(f.Name)).HasValue).ToList();
				foreach (var fi in fileInfos) {
					int? qid = MaybeToInt(Path.GetFileNameWithoutExtension(fi.Name));
					if (qid.HasValue)
					{
						var ii = new ImageInfo(false, qid.Value, fi.Extension, ImageSize.None);
						//check exits for all three sizes (40,100,215)
						var fi215 = await pds.Space.ExistsAsync(ii.GetPreviewRelativePath(40));
						var fi100 = await pds.Space.ExistsAsync(ii.GetPreviewRelativePath(100));
						var ficomp = await pds.Space.ExistsAsync(ii.GetPreviewRelativePath(215));
						if (!ficomp)
							await pds.WritePreviewImage(ii, ".jpg", 215);
						if (!fi215)
							await pds.WritePreviewImage(ii, ".jpg", 40);
						if (!fi100)
							await pds.WritePreviewImage(ii, ".jpg", 100);
					}
				}
			}
		}

		/// <summary>
		/// Copies already-formatted EXIF GPS strings into the file, skipped unless latitude and
		/// longitude are non-blank; errors are ignored. Altitude and the Ref tags are written as
		/// given.
		/// </summary>
		public override async Task SetExifGeoCoordinatesAsync(string relativePath, Torbeno.GeoCoordinateEXIF gcEXIF)
		{
			try
			{
				if (gcEXIF != null && !string.IsNullOrWhiteSpace(gcEXIF.Latitude) && !string.IsNullOrWhiteSpace(gcEXIF.Longitude)) {
					var file = await GetFileInternal(relativePath, false, false);
					if (file != null && file.Exists)
					{
						using (var attribute = new Android.Media.ExifInterface(file.FullName))
						{
							attribute.SetAttribute("GPSAltitude", gcEXIF.Altitude);
							attribute.SetAttribute("GPSLatitude", gcEXIF.Latitude);
							attribute.SetAttribute("GPSLongitude", gcEXIF.Longitude);
							attribute.SetAttribute("GPSLatitudeRef", gcEXIF.LatitudeRef);
							attribute.SetAttribute("GPSLongitudeRef", gcEXIF.LongitudeRef);
							attribute.SaveAttributes();
						}
					}
				}
			}
			catch (Exception ex) { }
		}

		/// <summary>
		/// Parses with the current culture: "42" gives 42, " 7 " gives 7, "-3" gives -3, and "12a"
		/// or "" give null. Used to pick out id-named files.
		/// </summary>
		public static int? MaybeToInt(string s) {
			int i;
			if (Int32.TryParse(s, out i))
				return i;
			return null;
		}

		/// <summary>
		/// Recursively deletes files not named in preserveFileNames. Names are lowercased before
		/// lookup, so the set must hold lowercase names. Folders are kept, and failures on single
		/// files are ignored.
		/// </summary>
		public override async Task DeleteAllFilesInFolderAsync(string relativeFolderPath, HashSet<string> preserveFileNames)
		{
			var folder = await GetFolder(relativeFolderPath);
			if (folder != null)
			{
				foreach (var fi in folder.GetFiles("*", SearchOption.AllDirectories).Where(f => !preserveFileNames.Contains(f.Name.ToLower())).ToList())
				{
					try
					{
						fi.Delete();
					}
					catch (System.Exception ex) { }
				}
			}
		}

		/// <summary>
		/// Ensures the root exists, then deletes the given folder and its contents; null is a
		/// no-op.
		/// </summary>
		public async Task DeleteFolderAsync(System.IO.DirectoryInfo folder)
		{
			await GetFolder("");
			if (folder != null)
				folder.Delete(true);
		}
		/// <summary>
		/// Moves a file into a folder under its own name; the source must exist or
		/// FileNotFoundException is thrown.
		/// </summary>
		protected override async Task MoveFileImplAsync(string relativePath1, string relativeFolderPath2)
		{
			var file1 = await GetFileInternal(relativePath1, false, true).ConfigureAwait(false);

			var folder2 = GetFolderInternal(relativeFolderPath2);
			var checkpath1 = Path.Combine(folder2.FullName, file1.Name);
			// GetFileFolder creates the folder it resolves, so the existence check passes whenever
			// resolution succeeds. That folder is then removed recursively, ignoring errors, and
			// the move recreates the target folder.
			var folder1 = GetFileFolder(checkpath1);
			if (folder1 != null && folder1.Exists)
			{
				try
				{
					folder1.Delete(true);
				}
				catch (Exception ex) { }
			}
			// Relative target, which MoveFileInternalImpl resolves again.
			string targetFilePath = Path.Combine(relativeFolderPath2, file1.Name);
			await MoveFileInternalAsync(file1, targetFilePath).ConfigureAwait(false);
		}

		/// <summary>
		/// Moves and renames, with relativePath2 as the full target file path; the source must
		/// exist.
		/// </summary>
		protected override async Task MoveFile2ImplAsync(string relativePath1, string relativePath2)
		{
			var file1 = await GetFileInternal(relativePath1, false, true).ConfigureAwait(false);

			// Resolving the target folder creates it before the move.
			var folder2 = GetFileFolder(relativePath2);
			await MoveFileInternalAsync(file1, relativePath2).ConfigureAwait(false);
		}
		/// <summary>
		/// Moves file1 into folder2 under its own name, passing an absolute target path.
		/// </summary>
		Task MoveFileInternalAsync(DirectoryInfo folder2, FileInfo file1)
		{
			string targetFilePath = Path.Combine(folder2.FullName, file1.Name);
			return MoveFileInternalAsync(file1, targetFilePath);
		}


		/// <summary>
		/// Runs the move on a pool thread.
		/// </summary>
		Task MoveFileInternalAsync(FileInfo file1, string targetFilePath)
		{
			return Task.Run(() =>
			{
				MoveFileInternalImpl(file1, targetFilePath);
			});
		}

		/// <summary>
		/// Resolves targetFilePath under the root, creating its folder, deletes any file already
		/// there and moves file1 onto it; afterwards file1 points at the new location.
		/// </summary>
		void MoveFileInternalImpl(FileInfo file1, string targetFilePath)
		{
			var folder2 = GetFileFolder(targetFilePath);
			var checkpath = Path.Combine(folder2.FullName, Path.GetFileName(ConvertRelativePathForUNIX(targetFilePath)));
			var file2 = new FileInfo(ConvertRelativePathForUNIX(checkpath));

			//We need to remove the existing file before otherwise MoveTo will raise an exception
			if (file2.Exists)
				file2.Delete();

			file1.MoveTo(file2.FullName);
			file1.Refresh();
			file2.Refresh();
		}

		/// <summary>
		/// Opens an existing database file for read-write without the create flag, throwing
		/// FileNotFoundException if it is absent. FullMutex serialises use of the connection across
		/// threads, and the third argument makes sqlite-net store DateTime values as ticks.
		/// </summary>
		public async Task<IDatabase> OpenDatabaseAsync(string relativePath)
		{
			var file = await GetFileInternal(relativePath, false, true);

			var flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex;
			var dbConnection = new SQLiteConnection(file.FullName, flags, true);
			return new DatabaseWP8(dbConnection);
		}

		/// <summary>
		/// A FileInfo is never null, so the stream is always opened for reading; a missing file
		/// surfaces as the exception from File.OpenRead.
		/// </summary>
		public async Task<Stream> GetFileStreamAsync(string absolutePath)
		{
			var file = new FileInfo(absolutePath);
			if (file != null)
				return await OpenStreamAsync(file, false);
			return null;
		}

		/// <summary>
		/// With toWrite the file is opened for writing, created if missing and truncated.
		/// </summary>
		public async Task<Stream> GetFileStreamAsync(string absolutePath, bool toWrite)
		{
			var file = new FileInfo(absolutePath);
			if (file != null || toWrite)
				return await OpenStreamAsync(file, toWrite);
			return null;
		}

		/// <summary>
		/// Relative variant; returns null only when the file is missing and neither createIfMissing
		/// nor throwOnMissing is set.
		/// </summary>
		protected override async Task<Stream> GetFileStreamAsync(string relativePath, bool write, bool createIfMissing, bool throwOnMissing)
		{
			var file = await GetFileInternal(relativePath, createIfMissing, throwOnMissing);
			if (file != null)
				return await OpenStreamAsync(file, write);
			return null;
		}

		/// <summary>
		/// The caller owns the returned FileStream and must dispose it. Write mode truncates to
		/// zero length, so shorter new content leaves no tail of the old file.
		/// </summary>
		Task<Stream> OpenStreamAsync(FileInfo file, bool write)
		{
			return Task.Run(() =>
			{
				if (write)
				{
					FileStream stream = System.IO.File.OpenWrite(file.FullName);

					stream.SetLength(0);
					stream.Seek(0, SeekOrigin.Begin);

					return (Stream)stream;
				}
				else
				{
					FileStream stream = System.IO.File.OpenRead(file.FullName);
					stream.Seek(0, SeekOrigin.Begin);
					return (Stream)stream;
				}
			});
		}

		/// <summary>
		/// Length in bytes, or null for a missing file.
		/// </summary>
		public override async Task<ulong?> GetFileSizeAsync(string relativePath)
		{
			var file = await GetFileInternal(relativePath, false, false);
			if (file != null)
			{
				var size = (ulong)file.Length;
				return size;
			}
			return null;
		}

		public override async Task<FileInfo> GetFileInfoAsync(string relativePath)
		{
			return await GetFileInternal(relativePath, false, false);
		}

		public override async Task<string> GetAbsoluteFilePathAsync(string relativePath)
		{
			return await GetAbsoluteFilePathInternal(relativePath);
		}

		/// <summary>
		/// Local creation time, or null for a missing file.
		/// </summary>
		public override async Task<DateTime?> GetFileCreatedDateAsync(string relativePath)
		{
			var file = await GetFileInternal(relativePath, false, false);
			if (file != null)
			{
				return file.CreationTime;
			}
			return null;
		}

		/// <summary>
		/// Recursive walk returning root-relative paths with forward slashes. prefix is null at the
		/// top level, so root files come back as bare names and nested ones as "a/b/name".
		/// GetFilesAsync and GetFoldersAsync skip dot-prefixed entries, and exclusions match exact
		/// names at any depth.
		/// </summary>
		protected async Task<ICollection<string>> GetAllRelativeFilePathsInternalAsync(DirectoryInfo folder, string relativePath, ISet<string> folderNameExclusions, List<string> fileNameExclusions)
		{
			relativePath = ConvertRelativePathForUNIX(relativePath);
			var files = await GetFilesAsync(folder);
			var folders = await GetFoldersAsync(folder);

			// null + name concatenates to name, which is why the root call passes null rather than
			// "".
			string prefix = (relativePath != null) ? relativePath + "/" : null;
			List<string> relativeFilePaths = files.Where(f => !fileNameExclusions.Contains(f.Name)).Select(f => prefix + f.Name).ToList();
			foreach (var subfolder in folders.Where(d => !folderNameExclusions.Contains(d.Name)))
			{
				var rfp = await GetAllRelativeFilePathsInternalAsync(subfolder, prefix + subfolder.Name, folderNameExclusions, fileNameExclusions);
				relativeFilePaths.AddRange(rfp);
			}
			return relativeFilePaths;
		}

		/// <summary>
		/// Top-level file names only, without dot-prefixed ones; the folder is created if missing.
		/// </summary>
		public override async Task<ICollection<string>> GetAllFileNamesAsync(string relativePath)
		{
			var folder = GetFolderInternal(relativePath);
			return (await GetFilesAsync(folder)).Select(fi => fi.Name).ToList();
		}

		public override Task<ICollection<string>> GetAllRelativeFilePathsAsync(ISet<string> folderNameExclusions, List<string> fileNameExclusions)
		{
			var folder = GetFolderInternal("");
			return GetAllRelativeFilePathsInternalAsync(folder, null, folderNameExclusions, fileNameExclusions);
		}

		Task<FileInfo[]> GetFilesAsync(DirectoryInfo di)
		{
			return Task.Run(() =>
			{
				return di.GetFiles().Where(o => !o.Name.StartsWith(".")).ToArray();
			});
		}

		/// <summary>
		/// Only backslashes become slashes; null stays null, and nothing else changes.
		/// </summary>
		public static string ConvertRelativePathForUNIX(string relativePath)
		{
			if (relativePath != null)
				return relativePath.Replace('\\', '/');
			return relativePath;
		}

		Task<DirectoryInfo[]> GetFoldersAsync(DirectoryInfo di)
		{
			return Task.Run(() => di.GetDirectories().Where(o => !o.Name.StartsWith(".")).ToArray());
		}

		/// <summary>
		/// Maps each requested name to whether it exists in the folder. One name goes through
		/// Exists2Async, while several use a single listing instead of one check per name. The
		/// listing omits dot-prefixed files, so those report false there. Duplicate names in
		/// fileNames make ToDictionary throw.
		/// </summary>
		public override async Task<IDictionary<string, bool>> ExistAsync(string relativeDirectoryPath, ICollection<string> fileNames)
		{
			relativeDirectoryPath = ConvertRelativePathForUNIX(relativeDirectoryPath);
			if (fileNames.Count == 0)
				return new Dictionary<string, bool>();

			if (fileNames.Count == 1)
			{
				var fileName = fileNames.Single();
				var exists = await Exists2Async(Path.Combine(relativeDirectoryPath, fileName));
				return new Dictionary<string, bool>() { { fileName, exists } };
			}

			var folder = GetFolderInternal(relativeDirectoryPath);
			var existingFiles = await GetFilesAsync(folder);
			var existingFileNames = existingFiles.Select(f => f.Name).ToSetCaseInsensitive();
			return fileNames.ToDictionary(fn => fn, fn => existingFileNames.Contains(fn));
		}

		/// <summary>
		/// Like GetPlatformAbsoluteUri, but goes through GetFileFolder, which normalises the path
		/// parts and creates the parent folder.
		/// </summary>
		public Uri GetPlatformAbsoluteUri2(string applicationRelativePath)
		{
			applicationRelativePath = ConvertRelativePathForUNIX(applicationRelativePath);
			var folder1 = GetFileFolder(applicationRelativePath);
			var fileName = Path.GetFileName(applicationRelativePath);

			return new Uri(Path.Combine(folder1.FullName, fileName));
		}

		/// <summary>
		/// Builds the absolute file URI without creating anything. The relative path is combined as
		/// given, so a leading slash makes Path.Combine return that path alone, dropping the root.
		/// </summary>
		public Uri GetPlatformAbsoluteUri(string applicationRelativePath)
		{
			applicationRelativePath = ConvertRelativePathForUNIX(applicationRelativePath);
			string localPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			localPath = TransformPathForSDCadr(localPath, applicationRelativePath);

			string localRootPath;

			if (!string.IsNullOrEmpty(RootFolderName))
				localRootPath = Path.Combine(localPath, RootFolderName);
			else
				localRootPath = localPath;

			return new Uri(Path.Combine(localRootPath, applicationRelativePath));
		}


		public static bool externalMemoryAvailable()
		{
			return HasSDCard();
		}

		/// <summary>
		/// Free bytes on the data partition; UseNewStorageFunc selects the long getters.
		/// </summary>
		public static long getAvailableInternalMemorySize()
		{
			var path = Android.OS.Environment.DataDirectory;
			var stat = new StatFs(path.Path);
			long blockSize = UseNewStorageFunc ? stat.BlockSizeLong : stat.BlockSize;
			long availableBlocks = UseNewStorageFunc ? stat.AvailableBlocksLong : stat.AvailableBlocks;
			return availableBlocks * blockSize;
		}

		public static long getTotalInternalMemorySize()
		{
			var path = Android.OS.Environment.DataDirectory;
			var stat = new StatFs(path.Path);
			long blockSize = UseNewStorageFunc ? stat.BlockSizeLong : stat.BlockSize;
			long totalBlocks = UseNewStorageFunc ? stat.BlockCountLong : stat.BlockCount;
			return totalBlocks * blockSize;
		}

		/// <summary>
		/// Free bytes on the SD card, taken from the second external files dir, or -1 when the
		/// probe finds no card. The primary-storage path set first is replaced whenever the array
		/// is non-empty.
		/// </summary>
		public static long getAvailableExternalMemorySize()
		{
			if (externalMemoryAvailable())
			{
				string path = Android.OS.Environment.ExternalStorageDirectory.Path;
				var dirsSD = Android.App.Application.Context.GetExternalFilesDirs(null);
				if(dirsSD.Any())
					path = (dirsSD.Length > 1 && dirsSD[1] != null) ? dirsSD[1].AbsolutePath : string.Empty;

				var stat = new StatFs(path);

				long blockSize = UseNewStorageFunc ? stat.BlockSizeLong : stat.BlockSize;
				long availableBlocks = UseNewStorageFunc ? stat.AvailableBlocksLong : stat.AvailableBlocks;
				return availableBlocks * blockSize;
			}
			else {
				return -1;
			}
		}

		/// <summary>
		/// Total bytes on the SD card, or -1 when none is found.
		/// </summary>
		public static long getTotalExternalMemorySize()
		{
			if (externalMemoryAvailable())
			{
				string path = Android.OS.Environment.ExternalStorageDirectory.Path;
				var dirsSD = Android.App.Application.Context.GetExternalFilesDirs(null);
				if (dirsSD.Any())
					path = (dirsSD.Length > 1 && dirsSD[1] != null) ? dirsSD[1].AbsolutePath : string.Empty;
				var stat = new StatFs(path);

				long blockSize = UseNewStorageFunc ? stat.BlockSizeLong : stat.BlockSize;
				long totalBlocks = UseNewStorageFunc ? stat.BlockCountLong : stat.BlockCount;
				return totalBlocks * blockSize;
			}
			else {
				return -1;
			}
		}

		/// <summary>
		/// True from JellyBeanMr2 on, when StatFs offers the long getters.
		/// </summary>
		public static bool UseNewStorageFunc => Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr2;
		
		/// <summary>
		/// Picks the largest binary unit not exceeding size: 1536 gives 1.5 Kb and 1048576 gives 1
		/// Mb. Negative values, like the -1 no-card marker, fall into the first branch and print as
		/// "-1 byte".
		/// </summary>
		public static string bytesToHuman(long size)
		{
			long Kb = 1 * 1024;
			long Mb = Kb * 1024;
			long Gb = Mb * 1024;
			long Tb = Gb * 1024;
			long Pb = Tb * 1024;
			long Eb = Pb * 1024;

			if (size < Kb) return floatForm(size) + " byte";
			if (size >= Kb && size < Mb) return floatForm((double)size / Kb) + " Kb";
			if (size >= Mb && size < Gb) return floatForm((double)size / Mb) + " Mb";
			if (size >= Gb && size < Tb) return floatForm((double)size / Gb) + " Gb";
			if (size >= Tb && size < Pb) return floatForm((double)size / Tb) + " Tb";
			if (size >= Pb && size < Eb) return floatForm((double)size / Pb) + " Pb";
			if (size >= Eb) return floatForm((double)size / Eb) + " Eb";

			return "???";
		}

		/// <summary>
		/// Java DecimalFormat "#.##" prints at most two decimals, no trailing zeros and the default
		/// locale's separator: 1.5 gives "1.5" and 2.0 gives "2".
		/// </summary>
		public static string floatForm(double d)
		{
			return new Java.Text.DecimalFormat("#.##").Format(d);
		}

		/// <summary>
		/// Each call repeats the full probe, including the write test.
		/// </summary>
		public static bool HasSDCard()
		{
			return getExternalStorageSDCard() != "";
		}

		public static string HasSDCardPath()
		{
			return getExternalStorageSDCard();
		}
	}
}
