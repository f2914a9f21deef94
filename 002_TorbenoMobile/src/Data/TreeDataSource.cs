/*
 * Wraps a ZaltenexDataSourceBase for one tree identifier and also keeps versioned local copies of
 * data files. Remote calls get paths prefixed with the identifier (and optionally a record name)
 * plus RecordName/treeWsId parameters before being passed to Source. WriteAsync and ReadAsync
 * share a static lock and a "_writeflag" marker file: a write moves the current file to a
 * timestamped backup before writing, and a read restores from those backups when the main file is
 * missing or fails validation. Backups are pruned by a throttled background trim.
 * VersionedFileName builds and parses the backup names "<base>__yyyy-MM-dd___HH-mm-ss-fff_bak".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cirrious.CrossCore;
using Torbeno.Interface;
using Torbeno.Interface.Data;
using Torbeno.Mobile.NorroTor;

namespace Torbeno.Mobile.Data
{
    public class TreeDataSource
    {
        /// <summary>
        /// Static, so it is shared by every instance; it is set while a trim runs and checked both
        /// before and after taking s_backupTrimLock, so a second trim returns at once instead of
        /// queueing behind the first.
        /// </summary>
        private static bool s_backupTrimFlag;

        /// <summary>
        /// Static lock serialising every WriteAsync and ReadAsync across all instances, so a read
        /// never runs between a write's flag creation and the flag's deletion.
        /// </summary>
        private static readonly AsyncLockSlim s_lock = new AsyncLockSlim();
        /// <summary>
        /// Held during trimming and during the restore step in ReadInternalAsync, so a backup
        /// chosen for restore cannot be moved away or deleted by a trim at the same time.
        /// </summary>
        private static readonly AsyncLockSlim s_backupTrimLock = new AsyncLockSlim();

        private readonly string identifier;
        private readonly ZaltenexDataSourceBase source;

        private string Identifier
        {
            get { return identifier; }
        }

        public ZaltenexDataSourceBase Source
        {
            get { return source; }
        }

        /// <summary>
        /// Per instance, unlike the static flag; it starts a year in the past so the first write on
        /// a new instance passes the 30-second throttle.
        /// </summary>
        private DateTime _timestampLastBackupTrim = DateTime.UtcNow.AddYears(-1);

        protected ITextSerializer Serializer = new JsonSerializerWP7();
        /// <summary>
        /// Used for every file write and read in this class.
        /// </summary>
        protected ITextSerializer TypeSerializer = new TextSerializer();

        public TreeDataSource(ZaltenexDataSourceBase pds, string identifier)
        {
            source = pds;
            this.identifier = identifier;
        }
        public async Task<WrappedResponse<List<HoursBankHolyRow>>> GetBankHolidays()
        {
            return  await  Source.GetBankHolidays();
        }

        // ReSharper disable once MemberCanBePrivate.Global
        protected Task<T> PostAsync<T>(string mode, string relativePath, IEnumerable<string> filePaths, string recordName, Action<TaskObservables> observe = null, params UrlParameter[] parameters)
        {
            // The path is prefixed by GetRelativePath and the parameter list is built by
            // GetParameters, so the identifier and record name reach both the path and the query.
            return Source.PostAsync<T>(mode, GetRelativePath(relativePath, recordName), filePaths, observe, GetParameters(recordName, parameters));
        }

        // ReSharper disable once MemberCanBePrivate.Global
        protected Task<T> GetAsync<T>(string mode, string relativePath, string recordName, Action<TaskObservables> observe = null, params UrlParameter[] parameters)
        {
            return Source.GetAsync<T>(mode, GetRelativePath(relativePath, recordName), observe, GetParameters(recordName, parameters));
        }

        protected Task EnsureFileAsync(string mode, string relativePath, string recordName, Action<TaskObservables> observe, params UrlParameter[] parameters)
        {
            // Unlike GetAsync and PostAsync, relativePath is passed through without the identifier
            // or record prefix; recordName only reaches the parameters.
            return Source.EnsureFileAsync(mode, relativePath, observe, GetParameters(recordName, parameters));
        }

        protected Task<bool> ExistsImageAsync(int fileId)
        {
            var imageInfo = GetStandardImageInfo(fileId);
            return Source.ExistsImageAsync(imageInfo);
        }

        public static ImageInfo GetStandardImageInfo(int fileId)
        {
            // Every image here is treated as a ".jpg" with ImageSize.None.
            return DataSourceBase.GetStandardImageInfo(fileId, ".jpg", ImageSize.None);
        }

        public Task<IDictionary<int, bool>> ExistImagesAsync(IList<int> fileIds)
        {
            // One ImageInfo per id, in the order of fileIds.
            var imageInfos = fileIds.Select(id => GetStandardImageInfo(id)).ToList();
            return Source.ExistImagesAsync(imageInfos);
        }

        protected async Task WriteAsync<T>(string relativePath, T data, Func<T, Task<bool>> isValidFuncAsync)
        {
            // Order matters: the flag is written first and deleted last, so if the process stops
            // anywhere in between, the next ReadAsync finds the flag and renames the possibly
            // partial file as an orphan.
            using (await s_lock.LockAsync())
            {
                var relativePathNorm = FileSystemAndroid.ConvertRelativePathForUNIX(GetRelativePath(relativePath, null));
                var writeFlagFilePath = GetWriteFlagFilePath(relativePathNorm);
                await Source.Space.WriteTextAsync(writeFlagFilePath, "1");
                // The backup name takes the current UTC time to the millisecond, so it sorts after
                // every earlier backup of the same file.
                var vfn = VersionedFileName.Create(System.IO.Path.GetFileName(relativePathNorm), DateTime.UtcNow);
                if (await Source.Space.Exists2Async(relativePathNorm))
                {
                    // Moving rather than copying frees the main path for the new content and keeps
                    // the previous version as the newest backup in the same directory.
                    await Source.Space.MoveFile2Async(relativePathNorm, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(relativePathNorm), vfn.FileName));
                }
                await Source.Space.WriteStreamedAsync(relativePathNorm, stream => TypeSerializer.SerializeObjectToStream(data, stream));
                // If no size is reported for the new file, the write fails only when the validator
                // accepts the data; the throw skips deleting the flag, so the next read treats the
                // write as interrupted.
                if (!(await Source.Space.GetFileSizeAsync(relativePathNorm)).HasValue)
                {
                    if (await isValidFuncAsync(data))
                    {
                        throw new ArgumentException("Failed to write data to [ " + relativePath + " ].", "relativePath");
                    }
                }

                await Source.Space.DeleteFile2Async(writeFlagFilePath);
                // Not awaited: the trim continues after WriteAsync releases s_lock and is guarded
                // only by s_backupTrimLock.
                TrimBackupsAsyncVoid(relativePathNorm);
            }
        }

        /// <summary>
        /// async void so the caller does not wait; errors from the trim itself are caught in
        /// TrimBackupsAsync.
        /// </summary>
        private async void TrimBackupsAsyncVoid(string relativePath2)
        {
            await TrimBackupsAsync(relativePath2);
        }

        private async Task TrimBackupsAsync(string relativePath2)
        {
            if (s_backupTrimFlag)
            {
                return;
            }
            // Unlocked fast path: at most one trim per instance every 30 seconds.
            if (_timestampLastBackupTrim.AddSeconds(30) > DateTime.UtcNow)
            {
                return;
            }

            using (await s_backupTrimLock.LockAsync())
            {
                // Rechecked under the lock, because another trim may have finished while this call
                // waited.
                if (s_backupTrimFlag)
                {
                    return;
                }
                if (_timestampLastBackupTrim.AddSeconds(30) > DateTime.UtcNow)
                {
                    return;
                }
                s_backupTrimFlag = true;
                try
                {
                    await TrimBackupsImplAsync(relativePath2);
                    // The timestamp is updated only on success, so a failed trim is retried on the
                    // next write without waiting 30 seconds.
                    _timestampLastBackupTrim = DateTime.UtcNow;
                }
                catch (Exception)
                {
                }
                finally
                {
                    s_backupTrimFlag = false;
                }
            }
        }

        private async Task TrimBackupsImplAsync(string relativePath2)
        {
            // Newest first, so Skip(n) in the rules below keeps the n newest of each set.
            var versions = (await GetFileVersionsAsync(relativePath2)).OrderByDescending(vfn => vfn.TimestampUtc).ToList();
            if (versions.Any())
            {
                var nowUtc = DateTime.UtcNow;
                var nowDate = nowUtc.Date;

                var todayDay = nowDate;
                var yesterDay = nowDate.AddDays(-1);
                // Sets are by UTC calendar day: today, yesterday, before yesterday, and older than
                // five days; the last is a subset of the before-yesterday set.
                var tooOldDay = nowDate.AddDays(-5);

                var first5Today = versions.Where(vfn => vfn.TimestampUtc.Date == todayDay).ToList();
                var first5Yesterday = versions.Where(vfn => vfn.TimestampUtc.Date == yesterDay).ToList();
                var afterYesterday = versions.Where(vfn => vfn.TimestampUtc.Date < yesterDay).ToList();
                var tooOldOnes = versions.Where(vfn => vfn.TimestampUtc.Date < tooOldDay).ToList();
                var filesToDelete = new List<string>();
                // Today, the five newest are kept; older ones are grouped into half-hour slots and
                // only the newest in each slot survives. Math.Round uses banker's rounding, so
                // minutes 0 to 30 give key Hour and 31 to 59 give Hour + 0.5; for example 14:10
                // and 14:25 share key 14, while 14:45 gets 14.5.
                filesToDelete.AddRange(first5Today.Skip(5).GroupBy(vfn => vfn.TimestampUtc.Hour + (Math.Round(vfn.TimestampUtc.Minute/60.0) * 0.5)).SelectMany(gg => gg.OrderByDescending(vfn2 => vfn2.TimestampUtc).Skip(1).Select(vfn2 => vfn2.FileName)));
                // Yesterday, everything beyond the five newest is deleted outright.
                filesToDelete.AddRange(first5Yesterday.Skip(5).Select(vfn2 => vfn2.FileName));
                // Before yesterday, one backup per day (the newest) is kept.
                filesToDelete.AddRange(afterYesterday.GroupBy(vfn => vfn.TimestampUtc.Date).SelectMany(gg => gg.OrderByDescending(vfn2 => vfn2.TimestampUtc).Skip(1).Select(vfn2 => vfn2.FileName)));
                // Of backups older than five days, only the three newest overall are kept.
                filesToDelete.AddRange(tooOldOnes.OrderByDescending(vfn2 => vfn2.TimestampUtc).Skip(3).Select(vfn => vfn.FileName));
                string relativeDirectoryPath = System.IO.Path.GetDirectoryName(relativePath2);
                var deletionTargetDirectoryPath = System.IO.Path.Combine(relativeDirectoryPath, "deletetemp");
                foreach(var fileName in filesToDelete)
                {
                    var relativeFilePathToDelete = System.IO.Path.Combine(relativeDirectoryPath, fileName);
                    var toDeletePathTarget = System.IO.Path.Combine(deletionTargetDirectoryPath, fileName);
                    // Each file is first moved into a "deletetemp" subdirectory beside it and then
                    // deleted from there.
                    await Source.Space.MoveFileAsync(relativeFilePathToDelete, deletionTargetDirectoryPath);
                    await Source.Space.DeleteFile3Async(toDeletePathTarget);
                }
            }
        }

        protected async Task<T> ReadAsync<T>(string relativePath, T defaultValue, Func<T, Task<bool>> isValidFuncAsync)
            where T : class
        {
            using (await s_lock.LockAsync())
            {
                var relativePathNorm = FileSystemAndroid.ConvertRelativePathForUNIX(GetRelativePath(relativePath, null));
                var relativeDirectoryPath = System.IO.Path.GetDirectoryName(relativePathNorm);
                var writeFlagFilePath = GetWriteFlagFilePath(relativePathNorm);
                // A leftover flag means an earlier write never finished; the current file is
                // renamed with "_orphan", and because the name pattern must end in "_bak" it is
                // never picked up as a backup.
                if (await Source.Space.Exists2Async(writeFlagFilePath))
                {
                    if (await Source.Space.Exists2Async(relativePathNorm))
                    {
                        var vfn = VersionedFileName.Create(System.IO.Path.GetFileName(relativePathNorm), DateTime.UtcNow);
                        await Source.Space.MoveFile2Async(relativePathNorm, System.IO.Path.Combine(relativeDirectoryPath, vfn.FileName + "_orphan"));
                    }
                    await Source.Space.DeleteFile2Async(writeFlagFilePath);
                }
                var result = await ReadInternalAsync(relativePathNorm, isValidFuncAsync, 0);
                // A null result means nothing readable was found, so the caller's default is
                // returned.
                return result ?? defaultValue;
            }
        }

        /// <summary>
        /// Recovery is recursive. When the main file is missing, the backup at position `level` (0
        /// = newest) is copied into its place. An unreadable main file is renamed with
        /// "_unreadable" and the next older backup is tried. At most six backups are tried (levels 0
        /// to 5).
        /// </summary>
        private async Task<T> ReadInternalAsync<T>(string relativePath, Func<T, Task<bool>> isValidFuncAsync, int level)
            where T : class
        {
            string relativeDirectoryPath = System.IO.Path.GetDirectoryName(relativePath);
            var restored = false;
            if (!(await Source.Space.Exists2Async(relativePath)))
            {
                using (await s_backupTrimLock.LockAsync())
                {
                    // Backups sorted newest first; Skip(level) picks the level-th newest, and null
                    // when there are not that many.
                    var lastArtifact = (await GetFileVersionsAsync(relativePath)).OrderByDescending(vfn2 => vfn2.TimestampUtc).Skip(level).FirstOrDefault();
                    if (lastArtifact != null)
                    {
                        var fn = System.IO.Path.Combine(relativeDirectoryPath, lastArtifact.FileName);
                        // Copy with overwrite, not move, so the backup stays in place and the
                        // level counter must skip past it on the next attempt.
                        await Source.Space.CopyFileAsync(fn, relativePath, true);
                        restored = true;
                    }
                }
            }
            T result = null;
            if ((await Source.Space.Exists2Async(relativePath)))
            {
                bool isInvalid;
                using (System.IO.Stream textStream = await Source.Space.GetStreamAsync(relativePath).ConfigureAwait(false))
                {
                    try
                    {
                        result = await TypeSerializer.DeserializeObjectAsync<T>(textStream);
                        // Without a validator only a null result counts as invalid; any
                        // deserialisation exception also counts as invalid.
                        isInvalid = isValidFuncAsync != null ? !await isValidFuncAsync(result) : result == null;
                    }
                    catch (Exception)
                    {
                        isInvalid = true;
                    }
                }
                if (isInvalid)
                {
                    var vfn = VersionedFileName.Create(System.IO.Path.GetFileName(relativePath), System.DateTime.UtcNow);
                    // The "_unreadable" suffix breaks the "_bak" pattern, so the bad file is never
                    // offered again as a backup.
                    await Source.Space.MoveFile2Async(relativePath, System.IO.Path.Combine(relativeDirectoryPath, vfn.FileName + "_unreadable"));
                    if (level == 5)
                    {
                        result = null;
                    }
                    else
                    {
                        // Level rises only when the bad file was itself a restored backup. A
                        // corrupt original is retried at level 0 (the newest backup); if that copy
                        // is also bad, level 1 restores the second newest, and so on.
                        result = await ReadInternalAsync(relativePath, isValidFuncAsync, restored ? level + 1 : level);
                    }
                }
            }
            return result;
        }

        private static string GetWriteFlagFilePath(string relativePath)
        {
            return relativePath + "_writeflag";
        }

        /// <summary>
        /// Only names that parse as versioned names and whose base equals this file's name are
        /// returned, so Parse cannot throw here.
        /// </summary>
        private async Task<List<VersionedFileName>> GetFileVersionsAsync(string relativePath)
        {
            var parentDirectory = System.IO.Path.GetDirectoryName(relativePath);
            var filesInDirectory = await Source.Space.GetAllFileNamesAsync(parentDirectory);
            var baseName = System.IO.Path.GetFileName(relativePath);

            return filesInDirectory.Where(fn => VersionedFileName.IsMatchingVersionedFileName(baseName, fn)).Select(VersionedFileName.Parse).ToList();
        }

        protected async Task<string> ZipBakFilesAsync(string relativePath)
        {
            var fName = System.IO.Path.GetFileName(relativePath);
            // The path is prefixed and converted like WriteAsync's, then made absolute so
            // System.IO can enumerate the folder directly.
            var folderInfo = await Source.Space.GetFolder(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(FileSystemAndroid.ConvertRelativePathForUNIX(GetRelativePath(relativePath, null)))));
            var zipFilePath = "";
            if (folderInfo != null)
            {
                try
                {
                    var zipFileFName = System.IO.Path.GetFileNameWithoutExtension(fName);
                    // The archive goes beside the data file, named after it without extension plus
                    // ".zip"; an existing archive is deleted first so it is rebuilt from scratch.
                    var zipFilePathInner = System.IO.Path.Combine(folderInfo.FullName, zipFileFName + ".zip");
                    var fi = new FileInfo(zipFilePathInner);
                    if (fi.Exists)
                    {
                        fi.Delete();
                    }
                    // The wildcard matches the backup names that VersionedFileName.Create produces
                    // for this file.
                    var files = folderInfo.GetFiles(fName + "__*_bak").ToList();
                    if (files.Count > 0)
                    {
                        using (var zipArchive = ZipFile.Open(zipFilePathInner, ZipArchiveMode.Create))
                        {
                            foreach (var f in files.Select(f => f.FullName))
                            {
                                zipArchive.CreateEntryFromFile(f, System.IO.Path.GetFileName(f), CompressionLevel.Optimal);
                            }
                        }
                        zipFilePath = zipFilePathInner;
                    }
                }
                catch (Exception)
                {
                }
            }
            // Empty when the folder is not found, when there are no backups, or when any step
            // throws.
            return zipFilePath;
        }

        protected UrlParameter[] GetParameters(string recordName, UrlParameter[] parameters)
        {
            var list = new List<UrlParameter>();
            if (recordName != null)
            {
                list.Add(new UrlParameter("RecordName", recordName));
            }
            list.Add(new UrlParameter("treeWsId", Identifier));
            // RecordName (if any) and treeWsId come first; Union then appends the caller's
            // parameters, dropping any that compare equal to one already in the list.
            return list.Union(parameters).ToArray();
        }

        protected string GetRelativePath(string relativePath, string recordName)
        {
            if (relativePath == null)
            {
                return null;
            }
            var directoryName = relativePath;
            // For example identifier "T1", record "R" and path "a.json" give "T1\R\a.json", and
            // without a record "T1\a.json"; a null path stays null.
            return Identifier + "\\" + (recordName != null ? (recordName + "\\") : null) + directoryName;
        }

        public Task EnsureImageAsync(int fileId)
        {
            // The image path is not prefixed by the identifier (see EnsureFileAsync); the file is
            // requested by its id.
            return EnsureFileAsync("getTree3PicFile2", Source.GetImageSubPath(GetStandardImageInfo(fileId)), null, null, new UrlParameter("fileId", fileId.ToString()));
        }

        public Task EnsureImageAsync(int fileId, string recordName)
        {
            // Same as the overload above, but recordName is added as a RecordName parameter.
            return EnsureFileAsync("getTree3PicFile2", Source.GetImageSubPath(GetStandardImageInfo(fileId)), recordName, null, new UrlParameter("fileId", fileId.ToString()));
        }
    }

    public class VersionedFileName
    {
        private const string TimestampFormat = "yyyy-MM-dd___HH-mm-ss-fff";

        /// <summary>
        /// Group 1 is the base name and group 2 the timestamp; the "_bak" anchor at the end
        /// excludes names carrying "_orphan" or "_unreadable".
        /// </summary>
        private const string FileNamePattern = @"^(.*)__([0-9]{4}-[0-9]{2}-[0-9]{2}___[0-9]{2}-[0-9]{2}-[0-9]{2}-[0-9]{3})_bak$";

        private static readonly Regex s_rexFileName =
            new Regex(FileNamePattern, RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public VersionedFileName(string fileName, string baseName, DateTime timestampUtc)
        {
            // Any timestamp that is not of Kind Utc is rejected, so Create must be given a UTC
            // value such as DateTime.UtcNow.
            if (timestampUtc.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Must be UTC timestamp.", "timestampUtc");
            }
            TimestampUtc = timestampUtc;
            FileName = fileName;
            BaseName = baseName;
        }

        public DateTime TimestampUtc { get; }

        public string FileName { get; }

        public string BaseName { get; }

        public static bool IsMatchingVersionedFileName(string baseName, string fileName)
        {
            var vvn = ParseOrNull(fileName);
            if (vvn == null)
            {
                return false;
            }
            // The pattern ignores case, but this base-name comparison is ordinal and
            // case-sensitive.
            return baseName == vvn.BaseName;
        }

        public static VersionedFileName Parse(string fileName)
        {
            var vvn = ParseOrNull(fileName);
            if (vvn == null)
            {
                // Unlike IsMatchingVersionedFileName, a non-matching name throws here rather than
                // returning false.
                throw new ArgumentException("Not a valid versioned file name " + fileName + ".", "fileName");
            }
            return vvn;
        }

        private static VersionedFileName ParseOrNull(string fileName)
        {
            var m = s_rexFileName.Match(fileName);
            VersionedFileName result;
            if (m.Success)
            {
                var baseName = m.Groups[1].Value;
                // SpecifyKind marks the parsed value as Utc so the constructor's check accepts it.
                var timestampUtc = DateTime.SpecifyKind(((DateTime.ParseExact(m.Groups[2].Value, TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal))), DateTimeKind.Utc);
                result = new VersionedFileName(fileName, baseName, timestampUtc);
            }
            else
            {
                result = null;
            }
            return result;
        }

        public static VersionedFileName Create(string baseName, DateTime timestampUtc)
        {
            return
                new VersionedFileName(baseName + "__" + timestampUtc.ToString(TimestampFormat, CultureInfo.InvariantCulture) + "_bak"
                    , baseName, timestampUtc);
        }
    }
}
