/*
 * Combines direct file system access, the host database, database opening and the relative file
 * system into one contract, and adds platform URIs, SD card detection, an app directory list, log
 * and NLog file paths, NLog ZIP deletion, and streams opened by absolute path.
 */
using System;
using System.Threading.Tasks;
using Torbeno.Mobile.NorroTor;
using System.Net.Http;
using System.IO;
using System.Collections.Generic;

namespace Torbeno.Mobile
{
    public interface IFileAccess : IDirectFileSystemAccess, IHostDatabase, IDatabaseProvider, IRelativeFileSystem
    {
        Uri GetPlatformAbsoluteUri(string applicationRelativePath);
        bool ExternalStorageSDCardExists();
        void MakeAppDirList();
        List<string> GetLogFilesPaths();
        List<AppPathInfo> GetNLogFilesPaths();
        void DeleteNLogZIPs();
        Task<Stream> GetFileStreamAsync(string absolutePath);
        /// <summary>
        /// The toWrite overload lets a caller ask for the stream in write mode.
        /// </summary>
        Task<Stream> GetFileStreamAsync(string absolutePath, bool toWrite);
    }
}
