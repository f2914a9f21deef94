// Stand-in for EmbedIO (embedded web server): the module that serves files from a folder.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EmbedIO.Files
{
    public class FileModule : IRequestModule
    {
        /// <summary>
        /// Only these extensions get a content type here, and any other file is sent as
        /// application/octet-stream, whereas EmbedIO maps a far longer list of extensions.
        /// </summary>
        static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" },
            { ".htm", "text/html" },
            { ".js", "application/javascript" },
            { ".css", "text/css" },
            { ".png", "image/png" },
            { ".svg", "image/svg+xml" },
            { ".json", "application/json" },
        };

        readonly string baseRoute;
        readonly string fileSystemPath;
        readonly bool isImmutable;
        bool contentCaching = true;

        internal FileModule(string baseRoute, string fileSystemPath, bool isImmutable)
        {
            this.baseRoute = baseRoute;
            this.fileSystemPath = fileSystemPath;
            this.isImmutable = isImmutable;
        }

        // Files are read from disk on every request; nothing is kept in memory either way.
        public FileModule WithContentCaching(bool value)
        {
            contentCaching = value;
            return this;
        }

        async Task<bool> IRequestModule.HandleAsync(ListenerHttpContext context)
        {
            string method = context.Request.HttpMethod;
            if ((method != "GET" && method != "HEAD") || !context.IsUnder(baseRoute, out string rest))
            {
                return false;
            }
            if (string.IsNullOrEmpty(fileSystemPath))
            {
                return false;
            }
            string root = System.IO.Path.GetFullPath(fileSystemPath).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, rest.TrimStart('/')));
            // A path that names a folder is not served and falls through to a 404, whereas
            // EmbedIO's file module answers it with the folder's default document (index.html).
            if (!full.StartsWith(root, StringComparison.Ordinal) || !System.IO.File.Exists(full))
            {
                return false;
            }

            var response = context.ListenerResponse.Listener;
            response.ContentType = ContentTypes.TryGetValue(System.IO.Path.GetExtension(full), out string type) ? type : "application/octet-stream";
            if (isImmutable)
            {
                response.AddHeader("Cache-Control", "public, max-age=31536000, immutable");
            }
            using (var file = new System.IO.FileStream(full, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 81920, true))
            {
                response.ContentLength64 = file.Length;
                var output = context.OpenResponseStream();
                if (method == "GET")
                {
                    await file.CopyToAsync(output).ConfigureAwait(false);
                }
            }
            return true;
        }
    }
}
