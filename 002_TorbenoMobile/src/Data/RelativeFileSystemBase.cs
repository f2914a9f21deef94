using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Torbeno.Mobile.Data
{
    /// <summary>
    /// The platform-neutral part of the file layer. Paths are relative to the root folder set
    /// through SetRelativeRootFolderName; the platform class resolves them and opens the streams.
    /// Writes go to a temporary file next to the target (the name plus temporaryStamp) and replace
    /// the target only once complete, so a failed write leaves the old file and a temporary one,
    /// which ClearWriteErrorsInFolderAsync removes. Only the Direct variant writes in place.
    /// </summary>
    public abstract class RelativeFileSystemBase : IRelativeFileSystem, IDirectFileSystemAccess, IHostDatabase
    {
        /// <summary>
        /// Appended to the full file name, so it becomes part of the extension (".json~tmp") and
        /// never starts right at the dot.
        /// </summary>
        protected const string temporaryStamp = "~tmp";

        protected string RootFolderName { get; private set; }

        public static string GetTemporaryPath(string relativePath)
        {
            return relativePath + temporaryStamp;
        }

        public void SetRelativeRootFolderName(string name)
        {
            RootFolderName = name;
        }

        public IDatabase GetDatabase()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Opens the file at the relative path for reading or (truncated) writing. A missing file is
        /// created if createIfMissing, else throws if throwOnMissing, else gives null.
        /// </summary>
        protected abstract Task<Stream> GetFileStreamAsync(string relativePath, bool write, bool createIfMissing, bool throwOnMissing);
        protected abstract Task DeleteFileImplAsync(string relativePath, bool sync);
        protected abstract Task MoveFileImplAsync(string relativePath1, string relativeFolderPath2);
        protected abstract Task MoveFile2ImplAsync(string relativePath1, string relativePath2);

        public Task WriteTextAsync(string relativePath, string contents)
        {
            var bytes = Encoding.UTF8.GetBytes(contents ?? "");
            return WriteStreamedAsync(relativePath, stream => stream.Write(bytes, 0, bytes.Length));
        }

        /// <summary>
        /// A missing file gives null.
        /// </summary>
        public async Task<string> ReadTextAsync(string relativePath)
        {
            using (var stream = await GetFileStreamAsync(relativePath, false, false, false).ConfigureAwait(false))
            {
                if (stream == null)
                    return null;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return await reader.ReadToEndAsync().ConfigureAwait(false);
                }
            }
        }

        public async Task<bool> ExistsAsync(string relativePath)
        {
            return await GetFileInfoAsync(relativePath).ConfigureAwait(false) != null;
        }

        public async Task<bool> Exists2Async(string relativePath)
        {
            return File.Exists(await GetAbsoluteFilePathAsync(relativePath).ConfigureAwait(false));
        }

        /// <summary>
        /// A missing file gives null.
        /// </summary>
        public Task<Stream> GetStreamAsync(string relativePath)
        {
            return GetFileStreamAsync(relativePath, false, false, false);
        }

        public Task WriteBytesAsync(string relativePath, byte[] contents)
        {
            return WriteStreamedAsync(relativePath, stream => stream.Write(contents, 0, contents.Length));
        }

        public async Task WriteBytesDirectAsync(string relativePath, byte[] contents)
        {
            using (var stream = await GetFileStreamAsync(relativePath, true, true, false).ConfigureAwait(false))
            {
                stream.Write(contents, 0, contents.Length);
            }
        }

        public async Task WriteStreamedAsync(string relativePath, Action<Stream> streamer)
        {
            var temporaryPath = GetTemporaryPath(relativePath);
            using (var stream = await GetFileStreamAsync(temporaryPath, true, true, false).ConfigureAwait(false))
            {
                streamer(stream);
            }
            await MoveFile2ImplAsync(temporaryPath, relativePath).ConfigureAwait(false);
        }

        /// <summary>
        /// A missing file gives null.
        /// </summary>
        public async Task<byte[]> ReadBytesAsync(string relativePath)
        {
            using (var stream = await GetFileStreamAsync(relativePath, false, false, false).ConfigureAwait(false))
            {
                if (stream == null)
                    return null;
                using (var memory = new MemoryStream())
                {
                    await stream.CopyToAsync(memory).ConfigureAwait(false);
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// Throws FileNotFoundException when the file is not there.
        /// </summary>
        public async Task EnsureFileAsync(string relativePath)
        {
            if (await GetFileInfoAsync(relativePath).ConfigureAwait(false) == null)
                throw new FileNotFoundException("File does not exists at [ " + relativePath + " ].", relativePath);
        }

        /// <summary>
        /// A missing source throws FileNotFoundException; an existing target throws IOException
        /// unless overwrite is set.
        /// </summary>
        public async Task CopyFileAsync(string relativePathFrom, string relativePathTo, bool overwrite)
        {
            if (!overwrite && await ExistsAsync(relativePathTo).ConfigureAwait(false))
                throw new IOException("File already exists at [ " + relativePathTo + " ].");

            var temporaryPath = GetTemporaryPath(relativePathTo);
            using (var source = await GetFileStreamAsync(relativePathFrom, false, false, true).ConfigureAwait(false))
            using (var target = await GetFileStreamAsync(temporaryPath, true, true, false).ConfigureAwait(false))
            {
                await source.CopyToAsync(target).ConfigureAwait(false);
            }
            await MoveFile2ImplAsync(temporaryPath, relativePathTo).ConfigureAwait(false);
        }

        public Task DeleteFileAsync(string relativePath)
        {
            return DeleteFileImplAsync(relativePath, false);
        }

        /// <summary>
        /// Returns only once the file is gone, so a following existence check sees it deleted.
        /// </summary>
        public Task DeleteFile2Async(string relativePath)
        {
            return DeleteFileImplAsync(relativePath, true);
        }

        /// <summary>
        /// Waits for the file to be gone, like DeleteFile2Async.
        /// </summary>
        public Task DeleteFile3Async(string relativePath)
        {
            return DeleteFileImplAsync(relativePath, true);
        }

        public Task MoveFileAsync(string relativePath1, string relativeFolderPath2)
        {
            return MoveFileImplAsync(relativePath1, relativeFolderPath2);
        }

        public Task MoveFile2Async(string relativePath1, string relativePath2)
        {
            return MoveFile2ImplAsync(relativePath1, relativePath2);
        }

        public abstract Task<IDictionary<string, bool>> ExistAsync(string relativeDirectoryPath, ICollection<string> fileNames);
        public abstract Task<ulong?> GetFileSizeAsync(string relativePath);
        public abstract Task<FileInfo> GetFileInfoAsync(string relativePath);
        public abstract Task<string> GetAbsoluteFilePathAsync(string relativePath);
        public abstract Task<DirectoryInfo> GetFolder(string relativePath);
        public abstract Task<DateTime?> GetFileCreatedDateAsync(string relativePath);
        public abstract Task<ICollection<string>> GetAllRelativeFilePathsAsync(ISet<string> folderNameExclusions, List<string> fileNameExclusions);
        public abstract Task<ICollection<string>> GetAllFileNamesAsync(string relativePath);
        public abstract Task DeleteFolderAsync(string relativePath);
        public abstract Task ClearWriteErrorsInFolderAsync(string relativePath);
        public abstract Task<bool> HasPicturesInOldFoldersAsync();
        public abstract Task MovePicturesFromOldFoldersToNewFoldersAsync(ZaltenexDataSource pds);
        public abstract Task CheckPreviewPicsAsync(ZaltenexDataSource pds);
        public abstract Task DeleteAllFilesInFolderAsync(string relativePath, HashSet<string> preserveFileNames);
        public abstract Task SetExifDateAsync(string relativePath);
        public abstract Task SetExifDateAsync(string relativePath, string datestr);
        public abstract Task<DateTime?> GetExifDateAsync(string path, bool isAbsolute);
        public abstract Task SetExifGeoCoordinatesAsync(string relativePath);
        public abstract Task SetExifGeoCoordinatesAsync(string relativePath, GeoCoordinateEXIF gcEXIF);
        public abstract Task<GeoCoordinateEXIF> GetExifGeoCoordinatesAsync(string path, bool isAbsolute);
    }
}
