/*
 * Connects diary records to the server and to local storage. It uploads changed or new tree items
 * as a JSON "upJson" parameter along with their image file paths, and fetches tree and room
 * metadata. Records are saved to and loaded from "recordsDiary.jsv" through the base class, with
 * IsValidDataAsync passed as the validator for both operations. That validator calls the server
 * for tree info when the record array is empty. The DiaryManager is created once, in the
 * constructor, from the base's Source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torbeno.Dto;
using Torbeno.Mobile.Data;

namespace Torbeno.Mobile
{
    public class DiaryDataSource : Torbeno.Mobile.Data.TreeDataSource
    {
        private readonly Torbeno.Mobile.Data.DiaryManager manager;

        public Torbeno.Mobile.Data.DiaryManager Manager
        {
            get { return manager; }
        }

        public string RecordName
        {
            get { return _recordName; }
        }
        private string _recordName = "psBaTaItem";

        /// <summary>
        /// The base constructor runs first, so Source is already available when the manager is
        /// built from Source.Space.
        /// </summary>
        public DiaryDataSource(Torbeno.Mobile.Data.ZaltenexDataSourceBase pds)
            : base(pds, "psBauTagV2b")
        {
            manager = new Torbeno.Mobile.Data.DiaryManager(Source.Space, this);
        }
        /// <summary>
        /// Image paths are resolved before anything is posted, so one missing image makes the call
        /// throw ArgumentException and no upload happens. The serialized change set goes to
        /// "upTree3ChangedItem" under RecordName.
        /// </summary>
        public async Task<Torbeno.Tree3Info.UpItemAnswer> UploadChanges(Torbeno.Tree3Info.UpChangesUp changes, IEnumerable<ImageInfo> images, Action<TaskObservables> observe)
        {
            string json = Serializer.SerializeObject(changes);

            UrlParameter parm = new UrlParameter("upJson", json);

            IEnumerable<string> paths = await GetRelativePathsAsync(Source, images);

            Torbeno.Tree3Info.UpItemAnswer tree3Info = await this.PostAsync<Torbeno.Tree3Info.UpItemAnswer>("upTree3ChangedItem", null, paths, RecordName, observe, parm);

            return tree3Info;
        }
        /// <summary>
        /// Works like UploadChanges but posts the new-item payload to "upTree3NewItem".
        /// </summary>
        public async Task<Torbeno.Tree3Info.UpItemAnswer> UploadNewRecords(Torbeno.Tree3Info.UpNewItemUp fresh, IEnumerable<ImageInfo> images, Action<TaskObservables> observe)
        {
            string json = Serializer.SerializeObject(fresh);

            UrlParameter parm =  new UrlParameter("upJson", json);

            IEnumerable<string> paths = await GetRelativePathsAsync(Source, images);

            Torbeno.Tree3Info.UpItemAnswer tree3Info = await this.PostAsync<Torbeno.Tree3Info.UpItemAnswer>("upTree3NewItem", null, paths, RecordName, observe, parm);

            return tree3Info;
        }
        /// <summary>
        /// For each image, the current relative path is tried first and GetRelativePath_OLD is the
        /// fallback. Paths keep the order of the images, and an empty sequence returns an empty
        /// list. If neither file exists, ArgumentException is thrown for that image.
        /// </summary>
        private static async Task<IEnumerable<string>> GetRelativePathsAsync(Torbeno.Mobile.Data.ZaltenexDataSourceBase source, IEnumerable<ImageInfo> images)
        {
            List<string> paths = new List<string>();
            foreach (ImageInfo ii in images)
            {
                string path = ii.GetRelativePath();
                if(!(await source.ExistsFileAsync(path)))
                {
                    string path2 = ii.GetRelativePath_OLD();
                    if (!(await source.ExistsFileAsync(path2)))
                        throw new ArgumentException(string.Format("Image could not be found for: {0}.", ii), "ii");
                    paths.Add(path2);
                }
                else
                    paths.Add(path);
            }
            return paths;
        }
        /// <summary>
        /// A WebException turns into a null result, while other exceptions still propagate. Callers
        /// must therefore treat null as "server unreachable".
        /// </summary>
        public async Task<Torbeno.Tree3Info> GetTreeInfo()
        {
            TreeRecord[] records = new TreeRecord[0];
            Torbeno.Tree3Info info;
            try
            {
                info = await this.PostAsync<Torbeno.Tree3Info>("getTree3", typeof(Torbeno.Tree3Info).Name + ".json", null, RecordName);
            }
            catch (System.Net.WebException)
            {
                info = null;
            }
            return info;
        }
        /// <summary>
        /// Does the same as the overload above but uses GetAsync, so progress can be reported to
        /// the observer. WebException again yields null.
        /// </summary>
        public async Task<Torbeno.Tree3Info> GetTreeInfo(Action<TaskObservables> observe)
        {
            TreeRecord[] records = new TreeRecord[0];
            Torbeno.Tree3Info info;
            try
            {
                info = await this.GetAsync<Torbeno.Tree3Info>("getTree3", typeof(Torbeno.Tree3Info).Name + ".json", RecordName, observe);
            }
            catch (System.Net.WebException)
            {
                info = null;
            }
            return info;
        }

        public async Task WriteRecords(Torbeno.Dto.TreeRecord[] records)
        {
            await this.WriteAsync("recordsDiary.jsv", records, IsValidDataAsync);
        }

        /// <summary>
        /// A null array is invalid and a non-empty one is valid. An empty array is valid only when
        /// the server tree info is null or has no items. For example, an empty array is rejected
        /// while the server reports three items, and accepted while offline.
        /// </summary>
        protected async Task<bool> IsValidDataAsync(Torbeno.Dto.TreeRecord[] records)
        {
            if (records == null)
                return false;
            if (records.Any())
                return true;
            Torbeno.Tree3Info info = await GetTreeInfo();
            return !(info != null && (info.Items ?? null) != null && info.Items.Any());
        }
        /// <summary>
        /// The file read falls back to an empty array. Whatever is read is then passed, together
        /// with the field list, to TreeRecordReader.GetRecords.
        /// </summary>
        public async Task<Torbeno.Dto.TreeRecord[]> ReadRecordsAsync(IList<Torbeno.Tree3Info.Field> fields)
        {
            Torbeno.Dto.TreeRecord[] records = new Torbeno.Dto.TreeRecord[0];

            {
                Torbeno.Dto.TreeRecord[] defaultRecords = new Torbeno.Dto.TreeRecord[0];
                Torbeno.Dto.TreeRecord[] readRecords = await this.ReadAsync<Torbeno.Dto.TreeRecord[]>("recordsDiary.jsv", defaultRecords, IsValidDataAsync);

                records = readRecords;
            }
            return Torbeno.Mobile.Data.TreeRecordReader.GetRecords(fields, records);
        }

        /// <summary>
        /// Unlike GetTreeInfo, a WebException here is not caught and reaches the caller.
        /// </summary>
        public Task<Torbeno.RoomInfo> GetRoomsInfo()
        {
            return this.GetAsync<Torbeno.RoomInfo>("getRoomsInfo", typeof(Torbeno.RoomInfo).Name + ".json", RecordName);
        }
    }
}
