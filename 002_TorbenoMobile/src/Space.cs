/*
 * Gives each combination of server host, project and user its own local storage folder and its own
 * settings. Space reaches all files through an IFileAccess whose root is that folder. It loads and
 * caches the space settings and styles from JSON under an async lock, and keeps per-file rotation
 * and IFC data in JSON dictionaries keyed by file id. JsonBackedRespository keeps entities in an
 * in-memory Store, hands out increasing ids and writes the whole store back only when
 * PersistChangesAsync is called. Space passes itself to its repositories as their file system, so
 * their JSON files land in its folder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torbeno.Mobile.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using Ignore = System.Diagnostics.DebuggerNonUserCodeAttribute;
using System.Net.Http.Handlers;
using System.IO;
using System.Collections.Concurrent;
using Torbeno.Mobile.NorroTor;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Serves as the file system, settings holder and database opener for one space. The same
    /// folder also backs the repositories built in the constructor.
    /// </summary>
    public class Space : IFileServices, IRelativeFileSystem, IDatabaseProvider
    {
        /// <summary>
        /// All file work goes through this object. The constructor and SetFileAccess root it at
        /// BaseFolderPath, so every path passed to it is relative to the space folder.
        /// </summary>
        private IFileAccess IO;

        private IUniqueIntProvider IntProvider;

        /// <summary>
        /// Each credential and project property below reads through to this object on every access.
        /// IO's root folder is fixed when it is set, so a later change to ProjectName or UserName
        /// here does not move the stored files.
        /// </summary>
        public readonly IServerSettings Settings;
        public string UserName => Settings.UserName;
        public string Password => Settings.Password;
        public bool ExternAuth => Settings.ExternAuth;

        public string ProjectName => Settings.ProjectName;
        public string ProjectNameLong => Settings.WsName;
        public string AccessKey => Settings.AccessKey;
        public string AccessToken => Settings.AccessToken;
        public string RefreshToken => Settings.RefreshToken;
        public string IdentityToken => Settings.IdentityToken;
        public bool HasOfficeCredentials => Settings.AreOfficeAccountBacked;
        public string HostBaseUrl => Settings.GetHostBaseUrl();

        /// <summary>
        /// Keeps only the host part of HostBaseUrl, without scheme, port or path. If HostBaseUrl is
        /// not an absolute URI, the Uri constructor throws, and so does every member built on
        /// HostDisplay, including BaseFolderPath and Equals.
        /// </summary>
        public string HostDisplay => (new Uri(HostBaseUrl)).Host;
        public ServerSettings OfficeSettings => Settings.OfficeSettings;
        public int? OfficeSettingsId => Settings.OfficeSettingsId;

        public IWriteableRepository<FileNodeSubscription> LastViewedFiles { get; protected set; }
        public IWriteableRepository<FileNodeSubscription> FileSubscriptions { get; protected set; }
        public IWriteableRepository<ServerSettings> ServerSettings { get; protected set; }
        public IWriteableRepository<TemporaryAnnotatedPicture> UnsyncedPictures { get; protected set; }

        public ProjectSettingsInfo ProjectSettingsInfo { get; protected set; }

        /// <summary>
        /// Store in the projectspace.
        /// </summary>
        /// <param name="psi"></param>
        public void SetProjectSettingsInfo(ProjectSettingsInfo psi)
        {
            ProjectSettingsInfo = psi;
        }

        /// <summary>
        /// Re-roots the new IO at BaseFolderPath. Without this, a swapped-in file access would
        /// resolve paths outside the space folder.
        /// </summary>
        public void SetFileAccess(IFileAccess io)
        {
            IO = io;
            IO.SetRelativeRootFolderName(BaseFolderPath);
        }

        /// <summary>
        /// File names relative to the space folder. The state and styles files are cached in memory
        /// after their first load. The rotation and IFC files are read again on every call.
        /// </summary>
        private readonly string SpaceStateFileName = "space.state.json";
        private readonly string SpaceFileRotationInfoFileName = "FileRotationInfo.json";
        private readonly string SpaceFileIfcInfoFileName = "FileIfcInfo.json";
        private readonly string SpaceStylesFileName = "space.styles.json";
        /// <summary>
        /// Guards the load-modify-save steps for the settings and styles caches. The Internal
        /// methods take no lock, so the locked public methods can call them.
        /// </summary>
        private readonly AsyncLockSlim padlock = new AsyncLockSlim();

        public Space(
            IUniqueIntProvider intProvider,
            IServerSettings settings,
            IFileAccess io,
            ITextSerializer serializer)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
            if (io == null)
            {
                throw new ArgumentNullException(nameof(io));
            }

            Settings = settings;
            // Each repository gets this Space as its IRelativeFileSystem, so its JSON file is
            // written inside the space folder.
            LastViewedFiles = new LastViewedFilesRepository(serializer, this);
            FileSubscriptions = new FileSubscriptionRepository(serializer, this);
            ServerSettings = new SettingsRepository(serializer, this);
            UnsyncedPictures = new TemporaryAnnotatedPictureRepository(serializer, this);

            IntProvider = intProvider;

            IO = io;
            IO.SetRelativeRootFolderName(BaseFolderPath);

            // Only settings with a positive Id preload the styles. The constructor blocks until
            // the styles file has been read, or created with defaults, so spaceStyles is set
            // before any color getter runs. Task.Run moves the async load onto the thread pool
            // before the wait.
            if (settings?.Id > 0)
            {
                Task.Run(async () => await GetSpaceStylesAsync()).Wait();
            }
        }

        /// <summary>
        /// Two spaces count as equal when project, user and host match, the same three values that
        /// make up BaseFolderPath. A non-Space argument falls back to reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var otherSpace = obj as Space;
            if (otherSpace == null)
                return base.Equals(obj);

            return otherSpace.ProjectName == this.ProjectName && otherSpace.UserName == this.UserName && otherSpace.HostDisplay == this.HostDisplay;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Worked example: host "h", project "P" and user "u" give "h_P_u". Any ':' in the host
        /// becomes '-' so the name can be used as a folder.
        /// </summary>
        public string BaseFolderPath => HostDisplay.Replace(":", "-") + "_" + ProjectName + "_" + UserName;

        public async Task<SpaceSettings> GetSpaceSettingsAsync()
        {
            using (await padlock.LockAsync())
            {
                var settings = await LoadSpaceSettingsInternalAsync();
                return settings;
            }
        }

        /// <summary>
        /// Loads the file only on the first call and returns the cached instance after that.
        /// Callers must hold padlock.
        /// </summary>
        private async Task<SpaceSettings> LoadSpaceSettingsInternalAsync()
        {
            if (spaceSettings == null)
            {
                var json = await ReadTextAsync(this.SpaceStateFileName);

                SpaceSettings deserialized;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        deserialized = JsonConvert.DeserializeObject<SpaceSettings>(json);
                    }
                    catch (Exception)
                    {
                        deserialized = null;
                    }
                }
                else
                {
                    deserialized = null;
                }

                // A blank file, JSON that fails to parse or a null result all become default
                // settings. These are written back at once, so the next start finds a valid file.
                if (deserialized == null)
                {
                    deserialized = new SpaceSettings();
                    await SaveSettingsInternalAsync(deserialized);
                }

                this.spaceSettings = deserialized;
            }
            // Copied from the global user settings on every load, so this value always follows the
            // global one, whatever the file holds.
            spaceSettings.FetchDrawingFormatFilesByDefault = globalUserSettings.FetchDrawingFormatFilesByDefault;
            return this.spaceSettings;
        }

        /// <summary>
        /// The lock is held across load, change and save, so overlapping modifications run one
        /// after another. The action changes the cached instance, so GetSpaceSettingsAsync returns
        /// the change at once.
        /// </summary>
        public async Task ModifySettingsAsync(Action<SpaceSettings> mod)
        {
            using (await padlock.LockAsync())
            {
                var settings = await LoadSpaceSettingsInternalAsync();
                mod(settings);
                await SaveSettingsInternalAsync(settings);
            }
        }

        private async Task SaveSettingsInternalAsync(SpaceSettings spaceSettings)
        {
            var json = JsonConvert.SerializeObject(spaceSettings, Formatting.Indented);
            await WriteTextAsync(this.SpaceStateFileName, json);
        }

        private readonly Torbeno.Mobile.Data.IUserSettings globalUserSettings;
        private Torbeno.Mobile.Data.SpaceSettings spaceSettings;
        private StylingApp spaceStyles;


        /// <summary>
        /// Same pattern as GetSpaceSettingsAsync. The first call reads space.styles.json, and later
        /// calls return the cached object.
        /// </summary>
        public async Task<StylingApp> GetSpaceStylesAsync()
        {
            using (await padlock.LockAsync())
            {
                var settings = await LoadSpaceStylesInternalAsync();
                return settings;
            }
        }

        /// <summary>
        /// Blank or unparsable styles JSON is replaced by a default StylingApp, which is saved
        /// straight away. Callers must hold padlock.
        /// </summary>
        private async Task<StylingApp> LoadSpaceStylesInternalAsync()
        {
            if (spaceStyles == null)
            {
                var json = await ReadTextAsync(this.SpaceStylesFileName);

                StylingApp deserialized;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        deserialized = JsonConvert.DeserializeObject<StylingApp>(json);
                    }
                    catch (Exception)
                    {
                        deserialized = null;
                    }
                }
                else
                {
                    deserialized = null;
                }

                if (deserialized == null)
                {
                    deserialized = new StylingApp();
                    await SaveSpaceStylesInternalAsync(deserialized);
                }

                this.spaceStyles = deserialized;
            }
            return this.spaceStyles;
        }

        /// <summary>
        /// The cache is replaced before the lock is taken, so readers see the new styles even while
        /// the write is still waiting.
        /// </summary>
        public async Task SaveSpaceStylesAsync(StylingApp spacestyles)
        {
            spaceStyles = spacestyles;
            using (await padlock.LockAsync())
            {
                await SaveSpaceStylesInternalAsync(spacestyles);
            }
        }

        private async Task SaveSpaceStylesInternalAsync(StylingApp spaceStyles)
        {
            var json = JsonConvert.SerializeObject(spaceStyles, Formatting.Indented);
            await WriteTextAsync(this.SpaceStylesFileName, json);
        }

        /// <summary>
        /// The four color getters read the cached styles directly. They expect spaceStyles to be
        /// loaded, either by the constructor or by GetSpaceStylesAsync. A blank color code falls
        /// back to a fixed hex default.
        /// </summary>
        public string GetMenuBarBackgroundColor()
        {
            if (string.IsNullOrWhiteSpace(this.spaceStyles.SecondaryColor.ColorCode))
            {
                return "#000000";
            }
            else
            {
                return this.spaceStyles.SecondaryColor.ColorCode;
            }
        }

        public string GetTabHostBackgroundColor()
        {
            if (string.IsNullOrWhiteSpace(this.spaceStyles.BarColor.ColorCode))
            {
                return "#000000";
            }
            else
            {
                return this.spaceStyles.BarColor.ColorCode;
            }
        }

        public string GetTabHostSelectedBackgroundColor()
        {
            if (string.IsNullOrWhiteSpace(this.spaceStyles.BarTextColor.ColorCode))
            {
                return "#FF9900";
            }
            else
            {
                return this.spaceStyles.BarTextColor.ColorCode;
            }
        }

        public string GetTilesBackgroundColor()
        {
            if (string.IsNullOrWhiteSpace(this.spaceStyles.PrimaryColor.ColorCode))
            {
                return "#FF9900";
            }
            else
            {
                return this.spaceStyles.PrimaryColor.ColorCode;
            }
        }

        /// <summary>
        /// Reads the whole rotation dictionary for each lookup. A missing or blank file, JSON that
        /// fails to parse, a missing key and a stored null all return null, so the caller cannot
        /// tell these cases apart.
        /// </summary>
        public async Task<int?> GetFileRotationInfoAsync(int fileId)
        {
            var json = await ReadTextAsync(this.SpaceFileRotationInfoFileName);

            Dictionary<int, int?> rotationInfo;

            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    rotationInfo = JsonConvert.DeserializeObject<Dictionary<int, int?>>(json);
                    if(rotationInfo.ContainsKey(fileId)) {
                        return rotationInfo[fileId];
                    } else {
                        return null;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Read-modify-write of the whole dictionary. Storing a null rotation keeps the key with a
        /// null value, which GetFileRotationInfoAsync then returns as null.
        /// </summary>
        public async Task SetFileRotationInfoAsync(int fileId, int? rotation)
        {
            Dictionary<int, int?> rInfo = new Dictionary<int, int?>();
            var got = await ReadTextAsync(this.SpaceFileRotationInfoFileName);

            // If the existing JSON fails to parse, rInfo stays empty, so the rewritten file holds
            // only this one entry.
            if (!string.IsNullOrWhiteSpace(got))
            {
                try
                {
                    rInfo = JsonConvert.DeserializeObject<Dictionary<int, int?>>(got);
                }
                catch (Exception)
                {
                }
            }

            // Adds the id or overwrites it, so each file id has exactly one entry.
            if (!rInfo.ContainsKey(fileId))
            {
                rInfo.Add(fileId, rotation);
            }
            else
            {
                rInfo[fileId] = rotation;
            }

            var json = JsonConvert.SerializeObject(rInfo, Formatting.Indented);

            await WriteTextAsync(this.SpaceFileRotationInfoFileName, json);
        }

        /// <summary>
        /// Works like GetFileRotationInfoAsync, but with TorbenoIfc values and their own file.
        /// Every failure and every missing entry gives null.
        /// </summary>
        public async Task<TorbenoIfc> GetFileIfcInfoAsync(int fileId)
        {
            var json = await ReadTextAsync(this.SpaceFileIfcInfoFileName);

            Dictionary<int, TorbenoIfc> rotationInfo;

            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    rotationInfo = JsonConvert.DeserializeObject<Dictionary<int, TorbenoIfc>>(json);
                    if (rotationInfo.ContainsKey(fileId))
                    {
                        return rotationInfo[fileId];
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Works like SetFileRotationInfoAsync. Unparsable existing content is dropped, and the
        /// file is written back with this entry added or replaced.
        /// </summary>
        public async Task SetFileIfcInfoAsync(int fileId, TorbenoIfc metaIfc)
        {
            Dictionary<int, TorbenoIfc> rInfo = new Dictionary<int, TorbenoIfc>();
            var got = await ReadTextAsync(this.SpaceFileIfcInfoFileName);

            if (!string.IsNullOrWhiteSpace(got))
            {
                try
                {
                    rInfo = JsonConvert.DeserializeObject<Dictionary<int, TorbenoIfc>>(got);
                }
                catch (Exception)
                {
                }
            }

            if (!rInfo.ContainsKey(fileId))
            {
                rInfo.Add(fileId, metaIfc);
            }
            else
            {
                rInfo[fileId] = metaIfc;
            }

            var json = JsonConvert.SerializeObject(rInfo, Formatting.Indented);

            await WriteTextAsync(this.SpaceFileIfcInfoFileName, json);
        }

        /// <summary>
        /// Turns backslashes into forward slashes, then lets IO build the platform URI. IO is
        /// already rooted at BaseFolderPath, so only the relative path is passed.
        /// </summary>
        public Uri GetLocalUri(string relativePath)
        {
            var normalized = relativePath.Replace('\\', '/');

            var fullPath = Path.Combine("/" + (!string.IsNullOrEmpty(BaseFolderPath) ? BaseFolderPath + "/" : ""), normalized);
            return getPlatformAbsoluteUri(normalized);
        }

        /// <summary>
        /// Builds a path under the space folder by plain string joining, without normalizing
        /// slashes. Example: "pics/a.jpg" gives "h_P_u/pics/a.jpg".
        /// </summary>
        public string GetLocalPath(string relativePath)
        {
            return (!string.IsNullOrEmpty(BaseFolderPath) ? BaseFolderPath + "/" : "") + relativePath;
        }

        private Uri getPlatformAbsoluteUri(string relativePath)
        {
            return IO.GetPlatformAbsoluteUri(relativePath);
        }

        /// <summary>
        /// Runs the IO lookup on the thread pool and unwraps the inner task, so the result is the
        /// FileInfo itself.
        /// </summary>
        private Task<FileInfo> getFileInfoAsync(string relativePath)
        {
            return Task.Run(
                    async () => await IO.GetFileInfoAsync(relativePath)
            );
        }

        /// <summary>
        /// Every member from here to the end of the class forwards to IO unchanged, except
        /// GetUniqueInteger, which asks IntProvider. All paths are relative to the space folder.
        /// </summary>
        public Task WriteTextAsync(string relativePath, string contents)
        {
            return IO.WriteTextAsync(relativePath, contents);
        }

        public Task WriteBytesAsync(string relativePath, byte[] contents)
        {
            return IO.WriteBytesAsync(relativePath, contents);
        }

        public Task WriteBytesDirectAsync(string relativePath, byte[] contents)
        {
            return IO.WriteBytesDirectAsync(relativePath, contents);
        }

        public Task WriteStreamedAsync(string relativePath, Action<Stream> streamer)
        {
            return IO.WriteStreamedAsync(relativePath, streamer);
        }

        public Task<string> ReadTextAsync(string relativePath)
        {
            return IO.ReadTextAsync(relativePath);
        }

        public Task<byte[]> ReadBytesAsync(string relativePath)
        {
            return IO.ReadBytesAsync(relativePath);
        }

        public Task EnsureFileAsync(string relativePath)
        {
            return IO.EnsureFileAsync(relativePath);
        }

        public Task CopyFileAsync(string relativePathFrom, string relativePathTo, bool overwrite)
        {
             return IO.CopyFileAsync(relativePathFrom, relativePathTo, overwrite);
        }

        public Task<bool> Exists2Async(string relativePath)
        {
            return IO.Exists2Async(relativePath);
        }

        public Task<bool> ExistsAsync(string relativePath)
        {
            return IO.ExistsAsync(relativePath);
        }

        public Task<ulong?> GetFileSizeAsync(string relativePath)
        {
            return IO.GetFileSizeAsync(relativePath);
        }

        public Task<FileInfo> GetFileInfoAsync(string relativePath)
        {
            return IO.GetFileInfoAsync(relativePath);
        }

        public Task<string> GetAbsoluteFilePathAsync(string relativePath)
        {
            return IO.GetAbsoluteFilePathAsync(relativePath);
        }

        public Task<DirectoryInfo> GetFolder(string relativePath)
        {
            return IO.GetFolder(relativePath);
        }

        public Task<DateTime?> GetFileCreatedDateAsync(string relativePath)
        {
            return IO.GetFileCreatedDateAsync(relativePath);
        }

        public Task<Stream> GetStreamAsync(string relativePath)
        {
            return IO.GetStreamAsync(relativePath);
        }

        /// <summary>
        /// Draws on the injected provider. The constructor does not null-check it, unlike settings
        /// and io.
        /// </summary>
        public Task<int> GetUniqueInteger()
        {
            return IntProvider.GetUniqueIntegerAsync();
        }

        public Task<IDictionary<string, bool>> ExistAsync(string relativeDirectoryPath, ICollection<string> fileNames)
        {
            return IO.ExistAsync(relativeDirectoryPath, fileNames);
        }

        public Task<ICollection<string>> GetAllRelativeFilePathsAsync(ISet<string> folderNameExclusions, List<string> fileNameExclusions)
        {
            return IO.GetAllRelativeFilePathsAsync(folderNameExclusions, fileNameExclusions);
        }

        public Task DeleteFileAsync(string relativePath)
        {
            return IO.DeleteFileAsync(relativePath);
        }

        public Task DeleteFile2Async(string relativePath)
        {
            return IO.DeleteFile2Async(relativePath);
        }

        public Task DeleteFile3Async(string relativePath)
        {
            return IO.DeleteFile3Async(relativePath);
        }

        public Task SetExifDateAsync(string relativePath)
        {
            return IO.SetExifDateAsync(relativePath);
        }

        public Task SetExifDateAsync(string relativePath, string datestr)
        {
            return IO.SetExifDateAsync(relativePath, datestr);
        }

        public Task<DateTime?> GetExifDateAsync(string path, bool isAbsolute)
        {
            return IO.GetExifDateAsync(path, isAbsolute);
        }

        public Task SetExifGeoCoordinatesAsync(string relativePath)
        {
            return IO.SetExifGeoCoordinatesAsync(relativePath);
        }

        public Task SetExifGeoCoordinatesAsync(string relativePath, GeoCoordinateEXIF gcEXIF)
        {
            return IO.SetExifGeoCoordinatesAsync(relativePath, gcEXIF);
        }

        public Task<GeoCoordinateEXIF> GetExifGeoCoordinatesAsync(string path, bool isAbsolute)
        {
            return IO.GetExifGeoCoordinatesAsync(path, isAbsolute);
        }

        public Task DeleteFolderAsync(string relativePath)
        {
            return IO.DeleteFolderAsync(relativePath);
        }
        public Task CheckPreviewPicsAsync(ZaltenexDataSource pds)
        {
            return IO.CheckPreviewPicsAsync(pds);
        }

        public Task ClearWriteErrorsInFolderAsync(string relativePath)
        {
            return IO.ClearWriteErrorsInFolderAsync(relativePath);
        }

        public Task<bool> HasPicturesInOldFoldersAsync()
        {

            return IO.HasPicturesInOldFoldersAsync();
        }

        public Task MovePicturesFromOldFoldersToNewFoldersAsync(ZaltenexDataSource pds)
        {
            return IO.MovePicturesFromOldFoldersToNewFoldersAsync(pds);
        }

        public Task DeleteAllFilesInFolderAsync(string relativePath, HashSet<string> preserveFileNames)
        {
            return IO.DeleteAllFilesInFolderAsync(relativePath, preserveFileNames);
        }

        public Task MoveFileAsync(string relativePath1, string relativeFolderPath2)
        {
            return IO.MoveFileAsync(relativePath1, relativeFolderPath2);
        }

        public Task MoveFile2Async(string relativePath1, string relativePath2)
        {
            return IO.MoveFile2Async(relativePath1, relativePath2);
        }

        public Task<IDatabase> OpenDatabaseAsync(string relativePath)
        {
            return IO.OpenDatabaseAsync(relativePath);
        }

        public Task<ICollection<string>> GetAllFileNamesAsync(string relativePath)
        {
            return IO.GetAllFileNamesAsync(relativePath);
        }
    }
    /// <summary>
    /// Pairs the sent and received HTTP progress streams of one transfer.
    /// </summary>
    public class TaskObservables
    {
        public IObservable<HttpProgressEventArgs> Sent { get; protected set; }
        public IObservable<HttpProgressEventArgs> Received { get; protected set; }

        public TaskObservables(IObservable<HttpProgressEventArgs> sent, IObservable<HttpProgressEventArgs> received)
        {
            this.Received = received;
            this.Sent = sent;
        }
    }
    /// <summary>
    /// Keeps entities of one type in a Store loaded once from a JSON file. Inserts, deletes and
    /// reads change only the in-memory store under Lock, and nothing reaches disk until
    /// PersistChangesAsync.
    /// </summary>
    public abstract class JsonBackedRespository<T> : IWriteableRepository<T> where T : IIdentifyable
    {
        private readonly IRelativeFileSystem IO;
        
        private Store<T> _Store;
        private readonly ITextSerializer Serializer;
        private readonly string FileName;
        /// <summary>
        /// Guards both the one-time assignment of _Store and every read or write of its Objects.
        /// </summary>
        private readonly object Lock = new object();

        public JsonBackedRespository(ITextSerializer serializer, IRelativeFileSystem io)
        {
            IO = io;
            Serializer = serializer;
        }

        public JsonBackedRespository(ITextSerializer serializer, IRelativeFileSystem io, string fileName)
        {
            this.IO = io;
            this.Serializer = serializer;
            this.FileName = fileName;
        }

        /// <summary>
        /// Worked example: T = FileNodeSubscription without a file name gives
        /// "FileNodeSubscriptions.json", and the name "LastViewedFiles" gives
        /// "LastViewedFiles.json".
        /// </summary>
        public string GetFileName()
        {
            var fileName = $"{typeof(T).Name}s.json";
            if (!string.IsNullOrWhiteSpace(this.FileName))
            {
                fileName = $"{FileName}.json";
            }
            return fileName;
        }

        /// <summary>
        /// The file is read outside the lock. If two first calls overlap, only the first to reach
        /// the lock sets _Store, and the other's result is discarded. A null result from the
        /// serializer becomes an empty store.
        /// </summary>
        protected async Task<Store<T>> GetStoreAsync()
        {
            if (_Store == null)
            {
                Store<T> deserialized;
                try
                {
                    var json = await IO.ReadTextAsync(GetFileName()).ConfigureAwait(false);
                    deserialized = Serializer.DeserializeObject<Store<T>>(json);
                }
                catch (FileNotFoundException)
                {
                    deserialized = null;
                }

                lock (Lock)
                {
                    if (_Store == null)
                    {
                        _Store = deserialized ?? new Store<T>();
                    }
                }
            }

            return _Store;
        }

        /// <summary>
        /// Removes the entity by its Id from memory only. An unknown Id is ignored.
        /// PersistChangesAsync is needed to keep the removal.
        /// </summary>
        public async Task DeleteAsync(T entity)
        {
            var store = await GetStoreAsync().ConfigureAwait(false);

            lock (Lock)
            {
                store.Objects.Remove(entity.Id);
            }
        }

        public virtual Task<int> InsertAsync(T entity)
        {
           return InsertAsync(entity, false);
        }

        /// <summary>
        /// Assigns the next id and overwrites entity.Id with it. A null entity throws before the
        /// store is loaded.
        /// </summary>
        protected async Task<int> InsertAsync(T entity, bool requireUniqueness)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");

            var store = await GetStoreAsync().ConfigureAwait(false);

            lock (Lock)
            {

                // The uniqueness check runs before the id counter moves. A rejected entity leaves
                // CurrentMaxId and the store unchanged. A type without IEquatable<T> throws as
                // soon as uniqueness is requested.
                if (requireUniqueness){
                    var tentity = entity as IEquatable<T>;
                    if (tentity == null)
                        throw new ArgumentException("The entity type must implement IEquatable<> if uniqueness is required", "entity");

                    var contained = store.Objects.Values.Any(
                        o => o.Equals(tentity)
                    );

                    if (contained)
                        throw new ArgumentException("Entity values must be unique", "entity");
                }

                // Ids only grow and are not reused after a delete. Example: with CurrentMaxId 3,
                // removing id 3 and inserting again gives id 4.
                store.CurrentMaxId += 1;
                var id = store.CurrentMaxId;

                store.Objects.Add(id, entity);
                entity.Id = id;

                return id;
            }
        }

        /// <summary>
        /// Copies the values into a new list under the lock, so later inserts or deletes do not
        /// change the returned list.
        /// </summary>
        public async Task<IList<T>> GetAllAsync()
        {
            var store = await GetStoreAsync().ConfigureAwait(false);

            lock (Lock)
            {
                return store.Objects.Select(
                    i => i.Value
                ).ToList();
            }
        }

        /// <summary>
        /// Serializes the whole in-memory store, including entities that were never inserted in
        /// this session, and writes it to GetFileName() in the space folder.
        /// </summary>
        public async Task PersistChangesAsync()
        {
            var json = Serializer.SerializeObject((await GetStoreAsync().ConfigureAwait(false)));
            await IO.WriteTextAsync(GetFileName(), json).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The persisted shape of a repository: the last id handed out plus the entities keyed by id.
    /// </summary>
    public class Store<T>
    {
        public int CurrentMaxId = 0;

        private Dictionary<int, T> _Objects;

        /// <summary>
        /// Created on first access, so Objects is never null, even after a store was deserialized
        /// without any objects.
        /// </summary>
        public Dictionary<int, T> Objects
        {
            get
            {
                if (_Objects == null)
                {
                    _Objects = new Dictionary<int, T>();
                }

                return _Objects;
            }
        }

    }
    /// <summary>
    /// Uses the default file name. typeof(T).Name of the nested Change type is "Change", so the
    /// file is "Changes.json".
    /// </summary>
    public class SnagChangeRepository : JsonBackedRespository<Tree3Info.Change>, ISnagChangeRepository
    {
        public SnagChangeRepository(ITextSerializer serializer, Space space) : base(serializer, space)
        {
        }
    }

    public class TemporarySnag : IIdentifyable
    {
        public TemporarySnag()
        {
        }

        public int Id { get; set; }
    }
    /// <summary>
    /// Stored as "LastViewedFiles.json" in the space folder.
    /// </summary>
    public class LastViewedFilesRepository : JsonBackedRespository<FileNodeSubscription>, IFileSubscriptionRepository
    {
        public LastViewedFilesRepository(ITextSerializer serializer, Space space) : base(serializer, space, "LastViewedFiles")
        {
        }

        /// <summary>
        /// Always requires uniqueness, so the same subscription is not recorded twice. This relies
        /// on FileNodeSubscription implementing IEquatable&lt;FileNodeSubscription&gt;; otherwise
        /// every insert throws ArgumentException.
        /// </summary>
        public override Task<int> InsertAsync(FileNodeSubscription entity)
        {
            return base.InsertAsync(entity, true);
        }
    }
}
