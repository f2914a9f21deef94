/*
 * Declares async file operations addressed by relative paths: text, byte and stream reads and
 * writes, existence and size checks, copying, moving and deleting files and folders, listing
 * paths, and reading and writing EXIF date and GPS data. Several members handle picture folders
 * and preview pictures for a ZaltenexDataSource. Only GetExifDateAsync and
 * GetExifGeoCoordinatesAsync can take an absolute path, which they select with their isAbsolute
 * flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Torbeno.Mobile
{
	public interface IRelativeFileSystem
	{
		Task WriteTextAsync(string relativePath, string contents);
        Task<string> ReadTextAsync(string relativePath);
		Task<bool> ExistsAsync(string relativePath);
        Task<bool> Exists2Async(string relativePath);
        /// <summary>
        /// Checks several names in one directory with a single call and returns a string-to-bool
        /// map, so callers need only one await.
        /// </summary>
        Task<IDictionary<string, bool>> ExistAsync(string relativeDirectoryPath, ICollection<string> fileNames);
        /// <summary>
        /// The result is a ulong?, so the size can come back as null.
        /// </summary>
        Task<ulong?> GetFileSizeAsync(string relativePath);
        Task<FileInfo> GetFileInfoAsync(string relativePath);
        Task<string> GetAbsoluteFilePathAsync(string relativePath);
        Task<DirectoryInfo> GetFolder(string relativePath);
        Task<DateTime?> GetFileCreatedDateAsync(string relativePath);
		Task<Stream> GetStreamAsync(string relativePath);
		Task WriteBytesAsync(string relativePath, byte[] contents);
        Task WriteBytesDirectAsync(string relativePath, byte[] contents);
        /// <summary>
        /// Rather than taking a finished buffer, this method hands a Stream to the caller's
        /// callback to write into.
        /// </summary>
        Task WriteStreamedAsync(string relativePath, Action<Stream> streamer);
		Task<byte[]> ReadBytesAsync(string relativePath);
		Task EnsureFileAsync(string relativePath);
        Task CopyFileAsync(string relativePathFrom, string relativePathTo, bool overwrite);
        Task<ICollection<string>> GetAllRelativeFilePathsAsync(ISet<string> folderNameExclusions, List<string> fileNameExclusions);
        Task<ICollection<string>> GetAllFileNamesAsync(string relativePath);
        Task DeleteFileAsync(string relativePath);
        Task DeleteFile2Async(string relativePath);
        Task DeleteFile3Async(string relativePath);
        Task DeleteFolderAsync(string relativePath);
        Task ClearWriteErrorsInFolderAsync(string relativePath);
        Task<bool> HasPicturesInOldFoldersAsync();
        Task MovePicturesFromOldFoldersToNewFoldersAsync(Torbeno.Mobile.Data.ZaltenexDataSource pds);
        Task CheckPreviewPicsAsync(Torbeno.Mobile.Data.ZaltenexDataSource pds);
        Task DeleteAllFilesInFolderAsync(string relativePath, HashSet<string> preserveFileNames);
        Task MoveFileAsync(string relativePath1, string relativeFolderPath2);
        Task MoveFile2Async(string relativePath1, string relativePath2);
        Task SetExifDateAsync(string relativePath);
        Task SetExifDateAsync(string relativePath, string datestr);
		Task<DateTime?> GetExifDateAsync(string path, bool isAbsolute);
		Task SetExifGeoCoordinatesAsync(string relativePath);
        Task SetExifGeoCoordinatesAsync(string relativePath, GeoCoordinateEXIF gcEXIF);
		Task<GeoCoordinateEXIF> GetExifGeoCoordinatesAsync(string path, bool isAbsolute);
	}
}
