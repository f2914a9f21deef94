using System;
using System.Globalization;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Reference to one picture file of a space: a photo taken on the device (IsLocalOnly) or a
    /// picture from the server (a record's photo, a rendered plan), by id, extension (with its dot)
    /// and size folder. Files lie in folders of 5000 ids each, so remote picture 12345 ".jpg" of
    /// size None is "images/remote/None/0002/12345.jpg" and its 100 px preview
    /// "images/remote/previews/0002/12345_size100.jpg".
    /// </summary>
    public class ImageInfo
    {
        private const string Local = "local";
        private const string Remote = "remote";

        public bool IsLocalOnly { get; private set; }
        public int Id { get; private set; }
        public string Extension { get; private set; }
        public ImageSize Size { get; private set; }

        public ImageInfo(bool isLocalOnly, int id, string extension, ImageSize size)
        {
            IsLocalOnly = isLocalOnly;
            Id = id;
            Extension = extension;
            Size = size;
        }

        /// <summary>
        /// Photos of the photo shelf are stored in the size folder None.
        /// </summary>
        public ImageInfo(bool isLocalOnly, int id, string extension)
            : this(isLocalOnly, id, extension, ImageSize.None)
        {
        }

        private string BaseFolder
        {
            get { return "images/" + (IsLocalOnly ? Local : Remote); }
        }

        /// <summary>
        /// floor(id / 5000) in four digits: id 12345 lies in "0002".
        /// </summary>
        private string Bucket
        {
            get { return (Id / 5000).ToString("D4", CultureInfo.InvariantCulture); }
        }

        public string GetRelativePath()
        {
            return BaseFolder + "/" + Size.ToString("G") + "/" + Bucket + "/" + Id.ToString(CultureInfo.InvariantCulture) + Extension;
        }

        /// <summary>
        /// The path before pictures were put in folders of 5000, still looked at for older files.
        /// </summary>
        public string GetRelativePath_OLD()
        {
            return BaseFolder + "/" + Size.ToString("G") + "/" + Id.ToString(CultureInfo.InvariantCulture) + Extension;
        }

        /// <summary>
        /// Previews are JPEGs of 40, 100 or 215 px, shared by all sizes of the picture.
        /// </summary>
        public string GetPreviewRelativePath(int size)
        {
            return BaseFolder + "/previews/" + Bucket + "/" + Id.ToString(CultureInfo.InvariantCulture) + "_size" + size.ToString(CultureInfo.InvariantCulture) + ".jpg";
        }

        /// <summary>
        /// The file-tree file of this id, when the picture stands for a file of the file tree.
        /// </summary>
        public string GetFileRelativePath()
        {
            return "files/" + Bucket + "/" + Id.ToString(CultureInfo.InvariantCulture) + Extension;
        }

        /// <summary>
        /// The text form records compare (TreeRecord.Equal) and keep, e.g. "local|17|.jpg|None";
        /// Parse reads it back.
        /// </summary>
        public override string ToString()
        {
            return (IsLocalOnly ? Local : Remote) + "|" + Id.ToString(CultureInfo.InvariantCulture) + "|" + Extension + "|" + Size.ToString("G");
        }

        /// <summary>
        /// Reads the form ToString writes, or a server's picture id ("123"), which stands for the
        /// server's .jpg picture of that id. Blank text and ids of 0 or less mean no picture and
        /// give null.
        /// </summary>
        public static ImageInfo Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            text = text.Trim();

            int id;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                return id > 0 ? new ImageInfo(false, id, ".jpg", ImageSize.None) : null;

            string[] parts = text.Split('|');
            if (parts.Length != 4 || (parts[0] != Local && parts[0] != Remote))
                throw new FormatException("Not a picture reference: " + text);

            return new ImageInfo(
                parts[0] == Local,
                int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture),
                parts[2],
                (ImageSize)Enum.Parse(typeof(ImageSize), parts[3]));
        }
    }
}
