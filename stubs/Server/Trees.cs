// Stands in for the project server's record trees (snag list, site diary), its pictures and its
// photo shelf, kept in a project's folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Torbeno.Server
{
    /// <summary>
    /// A tree is trees/&lt;treeWsId&gt;/&lt;RecordName&gt;.json in the shape of the app's Tree3Info, except
    /// that each item keeps its values by field (Intern) as text: {"TreeId": 1, "Values":
    /// {"treeNum1": "1", "Char002": "1", ...}}. Dates are yyyyMMdd, images picture ids, marks
    /// RenderingInfoExt with the mark id in the item's Char049.
    /// </summary>
    public static class Trees
    {
        private static readonly HashSet<string> ImageTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "6", "Image", "SpinIndex", "SnagImageList", "Field8" };

        public static string Path(string dir, string treeWsId, string recordName)
        {
            return DataFolder.IsPlainName(treeWsId) && DataFolder.IsPlainName(recordName) ? System.IO.Path.Combine(dir, "trees", treeWsId, recordName + ".json") : null;
        }

        private static bool IsImage(JsonNode field) => ImageTypes.Contains(DataFolder.Str(field, "IType") ?? "");

        private static JsonArray Array(JsonObject o, string name)
        {
            if (o[name] is JsonArray a)
            {
                return a;
            }
            a = new JsonArray();
            o[name] = a;
            return a;
        }

        /// <summary>
        /// The tree as the app reads it: each item's values as a list in the order of the fields.
        /// </summary>
        public static JsonObject ToResponse(JsonObject tree)
        {
            var result = (JsonObject)tree.DeepClone();
            var fields = Array(result, "Fields").Select(f => DataFolder.Str(f, "Intern")).ToList();
            result["Items"] = new JsonArray(Array(tree, "Items").Select(item => (JsonNode)new JsonObject
            {
                ["TreeId"] = DataFolder.Int(item, "TreeId"),
                ["Values"] = new JsonArray(fields.Select(f => item["Values"]?[f]?.DeepClone()).ToArray())
            }).ToArray());
            return result;
        }

        private static JsonObject Answer(string status, string message) => new JsonObject { ["Status"] = status, ["Message"] = message };

        /// <summary>
        /// "upTree3ChangedItem" (UpChangesUp: TreeId, ChValues) and "upTree3NewItem" (UpNewItemUp:
        /// Item.Values in the order of its Fields). An image value naming an uploaded file part
        /// becomes a new picture, its rendering from Images kept beside it; a new item gets the next
        /// TreeId and, without a number of its own, the next treeNum1; each uploaded mark replaces
        /// the item's mark and gets the next mark id. Answers UpItemAnswer.
        /// </summary>
        public static JsonObject Upload(string dir, string treeWsId, string recordName, bool isNew, string upJson, IFormFileCollection files)
        {
            var path = Path(dir, treeWsId, recordName);
            if (path == null || !File.Exists(path))
            {
                return Answer("error", "Liste " + treeWsId + "/" + recordName + " nicht gefunden.");
            }
            JsonObject up;
            try
            {
                up = JsonNode.Parse(upJson ?? "") as JsonObject;
            }
            catch (Exception)
            {
                up = null;
            }
            if (up == null)
            {
                return Answer("error", "upJson fehlt oder ist ungültig.");
            }
            var tree = DataFolder.ReadObject(path);
            var fields = Array(tree, "Fields").OfType<JsonObject>().GroupBy(f => DataFolder.Str(f, "Intern")).ToDictionary(g => g.Key, g => g.First());
            var items = Array(tree, "Items");
            var used = new HashSet<IFormFile>();

            string Value(JsonObject field, string value)
            {
                var file = IsImage(field) ? files?.FirstOrDefault(f => f.FileName == value && !used.Contains(f)) : null;
                if (file == null)
                {
                    return value;
                }
                used.Add(file);
                var rendering = (up["Images"] as JsonArray)?.FirstOrDefault(w => DataFolder.Str(w, "TransferFileName") == value)?["RenderingInfo"];
                using (var stream = file.OpenReadStream())
                {
                    return Pictures.Save(dir, stream, System.IO.Path.GetExtension(file.FileName), rendering).ToString();
                }
            }

            JsonObject item;
            if (isNew)
            {
                if (!DataFolder.Bool(tree, "UserCanAddItems"))
                {
                    return Answer("error", "Sie dürfen in dieser Liste keine Einträge anlegen.");
                }
                var upFields = up["Fields"] as JsonArray ?? new JsonArray();
                var upValues = up["Item"]?["Values"] as JsonArray ?? new JsonArray();
                var values = new JsonObject();
                for (var i = 0; i < Math.Min(upFields.Count, upValues.Count); i++)
                {
                    var intern = DataFolder.Str(upFields[i], "Intern");
                    if (intern != null && fields.TryGetValue(intern, out var field))
                    {
                        values[intern] = Value(field, DataFolder.Text(upValues[i]));
                    }
                }
                if (fields.ContainsKey("treeNum1") && !(int.TryParse(DataFolder.Str(values, "treeNum1"), out var number) && number > 0))
                {
                    values["treeNum1"] = (items.Select(it => int.TryParse(DataFolder.Str(it["Values"], "treeNum1"), out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();
                }
                item = new JsonObject { ["TreeId"] = items.Select(it => DataFolder.Int(it, "TreeId") ?? 0).DefaultIfEmpty(0).Max() + 1, ["Values"] = values };
                items.Add(item);
            }
            else
            {
                var treeId = DataFolder.Int(up, "TreeId");
                item = items.OfType<JsonObject>().FirstOrDefault(it => DataFolder.Int(it, "TreeId") == treeId);
                if (item == null)
                {
                    return Answer("error", "Eintrag " + treeId + " nicht gefunden.");
                }
                if (!(item["Values"] is JsonObject values))
                {
                    values = new JsonObject();
                    item["Values"] = values;
                }
                foreach (var change in (up["ChValues"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var intern = DataFolder.Str(change, "Intern");
                    if (intern != null && fields.TryGetValue(intern, out var field))
                    {
                        values[intern] = Value(field, DataFolder.Str(change, "ValueNew"));
                    }
                }
            }

            foreach (var mark in (up["Marks"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var marks = Array(tree, "Marks");
                var id = DataFolder.Int(item, "TreeId");
                foreach (var old in marks.Where(m => DataFolder.Int(m, "TreeId") == id).ToList())
                {
                    marks.Remove(old);
                }
                var copy = (JsonObject)mark.DeepClone();
                var markId = marks.Select(m => DataFolder.Int(m, "ID") ?? 0).DefaultIfEmpty(0).Max() + 1;
                copy["ID"] = markId;
                copy["TreeId"] = id;
                marks.Add(copy);
                if (fields.ContainsKey("Char049"))
                {
                    item["Values"]["Char049"] = markId.ToString();
                }
            }
            DataFolder.Write(path, tree);
            return Answer("ok", "ok");
        }
    }

    /// <summary>
    /// Pictures of a project: pictures/&lt;id&gt;&lt;ext&gt;, with pictures/&lt;id&gt;.rendering.json for a
    /// plan section; ids are shared by trees and photo shelf.
    /// </summary>
    public static class Pictures
    {
        private static string Dir(string dir) => Path.Combine(dir, "pictures");

        private static IEnumerable<string> All(string dir)
        {
            return Directory.Exists(Dir(dir)) ? Directory.GetFiles(Dir(dir)) : Enumerable.Empty<string>();
        }

        public static int Save(string dir, Stream content, string extension, JsonNode rendering)
        {
            var id = All(dir).Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
            Directory.CreateDirectory(Dir(dir));
            extension = string.IsNullOrEmpty(extension) || !DataFolder.IsPlainName(extension) ? ".jpg" : extension.ToLowerInvariant();
            using (var target = File.Create(Path.Combine(Dir(dir), id + extension)))
            {
                content.CopyTo(target);
            }
            if (rendering != null)
            {
                DataFolder.Write(Path.Combine(Dir(dir), id + ".rendering.json"), rendering.DeepClone());
            }
            return id;
        }

        public static string Find(string dir, string id)
        {
            return int.TryParse(id, out var n) ? All(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == n.ToString()) : null;
        }
    }

    /// <summary>
    /// The photo shelf: shelf.json {AllItems: [PermanentAnnotatedPicture], MiscTagValues}; the
    /// members pictures can be assigned to are those of Type 1, 2 and 7.
    /// </summary>
    public static class Shelf
    {
        /// <summary>
        /// "postPictureShelfRequest": each item of the request (PictureShelfSyncRequest) whose
        /// picture was posted in this sync session as &lt;LocalPictureId&gt;&lt;PictureExtension&gt; becomes
        /// a shelf picture (once per device picture); answers the whole shelf.
        /// </summary>
        public static JsonObject Sync(string dir, string session, string upJson)
        {
            var path = Path.Combine(dir, "shelf.json");
            var shelf = DataFolder.ReadObject(path);
            if (!(shelf["AllItems"] is JsonArray all))
            {
                all = new JsonArray();
                shelf["AllItems"] = all;
            }
            JsonObject request = null;
            try
            {
                request = JsonNode.Parse(upJson ?? "") as JsonObject;
            }
            catch (Exception)
            {
            }
            foreach (var item in (request?["Items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var localId = DataFolder.Int(item, "LocalPictureId");
                var extension = DataFolder.Str(item, "PictureExtension") ?? ".jpg";
                var file = localId == null || !DataFolder.IsPlainName(localId + extension) ? null : Path.Combine(session, localId + extension);
                var deviceKey = localId + "|" + DataFolder.Str(item, "FirstAnnotatedTimestamp");
                if (file == null || !File.Exists(file) || all.Any(p => DataFolder.Str(p, "DeviceKey") == deviceKey))
                {
                    continue;
                }
                int id;
                using (var stream = File.OpenRead(file))
                {
                    id = Pictures.Save(dir, stream, extension, null);
                }
                all.Add(new JsonObject
                {
                    ["PictureFileId"] = id,
                    ["PictureExtension"] = extension,
                    ["Text"] = item["Text"]?.DeepClone(),
                    ["RoomIdentifier"] = item["RoomIdentifier"]?.DeepClone(),
                    ["LiableMemberId"] = item["LiableMemberId"]?.DeepClone(),
                    ["SelectedMiscTagValues"] = item["SelectedMiscTagValues"]?.DeepClone() ?? new JsonArray(),
                    ["Marking"] = item["Marking"]?.DeepClone(),
                    ["FirstAnnotatedTimestamp"] = item["FirstAnnotatedTimestamp"]?.DeepClone(),
                    ["DeviceKey"] = deviceKey
                });
            }
            DataFolder.Write(path, shelf);
            return new JsonObject
            {
                ["AllItems"] = all.DeepClone(),
                ["MiscTagValues"] = shelf["MiscTagValues"]?.DeepClone() ?? new JsonArray(),
                ["AnnoPicMembersInfo"] = new JsonArray(MoConnect.Members(dir).Where(u => new[] { 1, 2, 7 }.Contains(DataFolder.Int(u, "Type") ?? 0))
                    .Select(u => (JsonNode)new JsonArray(DataFolder.Str(u, "Id"), DataFolder.Str(u, "Name"))).ToArray())
            };
        }
    }
}
