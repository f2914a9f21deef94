namespace Torbeno.Mobile
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;

    /// <summary>
    /// The files of a multipart upload (<see cref="HttpUploadRunner{TResult}"/>): where they are,
    /// how to open them and under which file name to send them.
    /// </summary>
    public class UploadPackage
    {
        private readonly IEnumerable<Uri> FileUris;
        private readonly Func<Uri, Task<Stream>> GetStream;
        private readonly Func<Uri, Task<string>> GetFileName;
        /// <summary>
        /// Sum of the file sizes, known once GetMimeParts has run; -1 before.
        /// </summary>
        private long TotalBytes = -1;

        public UploadPackage(IEnumerable<Uri> fileUris, Func<Uri, Task<Stream>> getStream, Func<Uri, Task<string>> getFileName)
        {
            FileUris = fileUris;
            GetStream = getStream;
            GetFileName = getFileName;
        }

        /// <summary>
        /// One text part per form field, then one part named "file" per file.
        /// </summary>
        public async Task<List<MimePart>> GetMimeParts(Dictionary<string, string> form)
        {
            var parts = new List<MimePart>();
            if (form != null)
            {
                foreach (var field in form)
                {
                    var part = new StringMimePart(field.Value ?? "");
                    part.Headers["Content-Disposition"] = "form-data; name=\"" + field.Key + "\"";
                    parts.Add(part);
                }
            }

            long totalBytes = 0;
            foreach (var uri in FileUris)
            {
                var part = new FileMimePart(uri, GetStream);
                part.Headers["Content-Disposition"] = "form-data; name=\"file\"; filename=\"" + await GetFileName(uri) + "\"";
                part.Headers["Content-Type"] = "application/octet-stream";
                totalBytes += await part.GetDataBytesAsync();
                parts.Add(part);
            }
            TotalBytes = totalBytes;

            return parts;
        }

        public UpProgressChangedEventArgs GetNewEventArgs(int fileNumber, long completedBytes, bool fileCompleted)
        {
            return new UpProgressChangedEventArgs(fileNumber, TotalBytes, completedBytes, fileCompleted);
        }
    }
}
