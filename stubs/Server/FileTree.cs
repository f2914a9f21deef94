// Stands in for the project server's file tree (plans and documents), kept in a project's folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;

namespace Torbeno.Server
{
    /// <summary>
    /// filetree.json holds the folders and files as the app's PageFiles.Tree nodes do (Directories
    /// and Files lists; folders: Id, Name, ForceSync, FolderType; files: Id, Name, Date, Status,
    /// StatusColor, Comment, and optionally Rotation and Ifc for getFileTreeFileInfo). A file's
    /// content lies below files/ at its path of names (files/Pläne/EG/EG.pdf); beside it may lie a
    /// rendering of it (EG.pdf.png, shown instead of the original) and a model (X.ifc.wexbim).
    /// </summary>
    public static class FileTree
    {
        public sealed class Entry
        {
            public JsonObject Node;
            public string Path;
            public string FullName;
        }

        private static JsonObject Read(string dir) => DataFolder.ReadObject(Path.Combine(dir, "filetree.json"));

        private static IEnumerable<JsonObject> List(JsonNode node, string name) => (node[name] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

        private static string Content(string dir, string fullName) => DataFolder.Below(Path.Combine(dir, "files"), fullName.Replace('\\', Path.DirectorySeparatorChar));

        /// <summary>
        /// "fileTree": the root node with RootFolderId (the top-level folder) on every node and each
        /// file's Size, and its Date when filetree.json gives none, from the file's content.
        /// </summary>
        public static JsonObject ToResponse(string dir)
        {
            var tree = Read(dir);
            JsonObject Convert(JsonObject node, bool isDirectory, int rootFolderId, string fullName)
            {
                var copy = (JsonObject)node.DeepClone();
                copy["RootFolderId"] = rootFolderId;
                if (isDirectory)
                {
                    copy["Directories"] = new JsonArray(List(node, "Directories").Select(d => (JsonNode)Convert(d, true, rootFolderId == 0 ? DataFolder.Int(d, "Id") ?? 0 : rootFolderId, Join(fullName, d))).ToArray());
                    copy["Files"] = new JsonArray(List(node, "Files").Select(f => (JsonNode)Convert(f, false, rootFolderId, Join(fullName, f))).ToArray());
                }
                else
                {
                    var content = Content(dir, fullName);
                    var exists = content != null && File.Exists(content);
                    copy["Size"] = exists ? new FileInfo(content).Length : (long?)null;
                    if (copy["Date"] == null && exists)
                    {
                        copy["Date"] = File.GetLastWriteTimeUtc(content);
                    }
                }
                return copy;
            }
            var root = Convert(tree, true, 0, "");
            root["Id"] = DataFolder.Int(tree, "Id") ?? 0;
            root["Name"] = DataFolder.Str(tree, "Name") ?? "";
            return root;
        }

        private static string Join(string fullName, JsonNode child)
        {
            var name = DataFolder.Str(child, "Name") ?? "";
            return fullName == "" ? name : fullName + "\\" + name;
        }

        /// <summary>
        /// The file with this id, with the path of its content, or null.
        /// </summary>
        public static Entry Find(string dir, string id)
        {
            if (!int.TryParse(id, out var fileId))
            {
                return null;
            }
            Entry Search(JsonObject folder, string fullName)
            {
                foreach (var file in List(folder, "Files"))
                {
                    if (DataFolder.Int(file, "Id") == fileId)
                    {
                        var name = Join(fullName, file);
                        var path = Content(dir, name);
                        return path == null ? null : new Entry { Node = file, Path = path, FullName = name };
                    }
                }
                return List(folder, "Directories").Select(d => Search(d, Join(fullName, d))).FirstOrDefault(e => e != null);
            }
            return Search(Read(dir), "");
        }

        /// <summary>
        /// "getFileCurrentStatus": the file's current state as an HTML table and its CSS.
        /// </summary>
        public static JsonObject CurrentStatus(Entry entry)
        {
            string Row(string head, string value) => "<tr><th>" + head + "</th><td>" + WebUtility.HtmlEncode(value ?? "") + "</td></tr>";
            var date = DataFolder.Str(entry.Node, "Date") ?? (File.Exists(entry.Path) ? File.GetLastWriteTimeUtc(entry.Path).ToString("yyyy-MM-dd") : "");
            return new JsonObject
            {
                ["PlanHistoryHtml"] = "<table class=\"planhistory\">" + Row("Datei", entry.FullName) + Row("Datum", date)
                    + Row("Status", DataFolder.Str(entry.Node, "Status")) + Row("Kommentar", DataFolder.Str(entry.Node, "Comment")) + "</table>",
                ["PlanHistoryCss"] = ".planhistory { border-collapse: collapse; } .planhistory th, .planhistory td { text-align: left; padding: 2px 6px; }"
            };
        }
    }
}
