/*
 * Pins down model rules the app relies on: image file paths and parsing, which file nodes a
 * subscription covers, when a wrapped response counts as an error, and how the drawing history
 * undoes and redoes a removed path. The test classes share no state.
 */
using System;
using System.Collections.Generic;
using NorroTor.Model.Drawing;
using PageFiles.Tree;
using Torbeno;
using Torbeno.Mobile;
using Xunit;

namespace TorbenoMobile.Tests
{
    public class ImageInfoTests
    {
        [Fact]
        public void PathsLieInTheFourDigitBucketOfFloorIdBy5000()
        {
            // The bucket folder is the id divided by 5000, floored and padded to four digits:
            // 12345 / 5000 gives 0002, and 4999 below gives 0000.
            var local = new ImageInfo(true, 12345, ".jpg", ImageSize.None);
            var remote = new ImageInfo(false, 4999, ".png", ImageSize.Low);

            Assert.Equal("images/local/None/0002/12345.jpg", local.GetRelativePath());
            Assert.Equal("images/local/previews/0002/12345_size100.jpg", local.GetPreviewRelativePath(100));
            Assert.Equal("images/remote/Low/0000/4999.png", remote.GetRelativePath());
            Assert.Equal("images/remote/Low/4999.png", remote.GetRelativePath_OLD());
            Assert.Equal("files/0002/12345.jpg", local.GetFileRelativePath());
        }

        [Fact]
        public void ParseReadsTheTextFormAndServerIds()
        {
            var back = ImageInfo.Parse(new ImageInfo(true, 17, ".jpg", ImageSize.P215).ToString());
            Assert.True(back.IsLocalOnly);
            Assert.Equal(17, back.Id);
            Assert.Equal(ImageSize.P215, back.Size);

            // A bare number is a server id: it parses as remote, with size None and the .jpg
            // extension, as the path below shows.
            var server = ImageInfo.Parse("123");
            Assert.False(server.IsLocalOnly);
            Assert.Equal("images/remote/None/0000/123.jpg", server.GetRelativePath());

            // Blank text and the id 0 give null rather than an image, while text that is not a
            // number throws.
            Assert.Null(ImageInfo.Parse(" "));
            Assert.Null(ImageInfo.Parse("0"));
            Assert.Throws<FormatException>(() => ImageInfo.Parse("foto.jpg"));
        }
    }

    public class FileNodeSubscriptionTests
    {
        private static FileNode File(int root, string fullName)
        {
            // Backslashes become slashes only to pick out the name; FullName keeps the backslashes
            // that the subscriptions compare against.
            return new FileNode { RootFolderId = root, Name = System.IO.Path.GetFileName(fullName.Replace('\\', '/')), FullName = fullName };
        }

        [Fact]
        public void FolderSubscriptionMatchesWhatLiesBelowItInTheSameRoot()
        {
            var folder = new FileNodeSubscription(7, "Pläne\\EG", false);

            Assert.True(folder.Matches(File(7, "Pläne\\EG\\Grundriss.pdf"), false));
            Assert.False(folder.Matches(File(8, "Pläne\\EG\\Grundriss.pdf"), false));
            // EG2 begins with the folder text but is not below it, so a match needs a whole path
            // segment.
            Assert.False(folder.Matches(File(7, "Pläne\\EG2\\Grundriss.pdf"), false));
            // With false the .dwg file below the folder does not match, with true it does.
            Assert.False(folder.Matches(File(7, "Pläne\\EG\\Grundriss.dwg"), false));
            Assert.True(folder.Matches(File(7, "Pläne\\EG\\Grundriss.dwg"), true));
        }

        [Fact]
        public void FileSubscriptionMatchesOnlyThatFile()
        {
            var file = new FileNodeSubscription(7, "Pläne\\EG.pdf", true);

            Assert.True(file.Matches(File(7, "Pläne\\EG.pdf"), false));
            Assert.False(file.Matches(File(7, "Pläne\\EG.pdf\\x.pdf"), false));
        }
    }

    public class WrappedResponseTests
    {
        [Fact]
        public void OnlyAStatusOtherThanOkIsAnError()
        {
            Assert.False(new WrappedResponse<string> { status = "ok", data = "x" }.IsErrorResponse());
            // A missing status is not an error; only a status set to something other than ok is.
            Assert.False(new WrappedResponse<string> { data = "x" }.IsErrorResponse());
            Assert.True(new WrappedResponse<string> { status = "error", msg = "Zugang verweigert" }.IsErrorResponse());
        }
    }

    // The plan view's "remove step" with undo and redo (SubsamplingScaleImageView's history).
    public class DrawingHistoryTests
    {
        [Fact]
        public void RemovedPathComesBackAtItsPlaceOnUndoAndGoesAgainOnRedo()
        {
            var a = new DrawPath();
            var b = new DrawPath();
            var c = new DrawPath();
            var paths = new List<DrawPath> { a, b, c };
            var history = new UndoRedoHistory<List<DrawPath>>(paths);

            // The memento keeps index 1 and the path, so Undo can put b back between a and c; the
            // test removes b from the list itself after Do.
            history.Do(new RemoveDrawPathMemento(paths.IndexOf(b), b));
            paths.Remove(b);
            history.Undo();
            Assert.Equal(new[] { a, b, c }, paths);
            Assert.True(history.CanRedo);

            history.Redo();
            Assert.Equal(new[] { a, c }, paths);
            Assert.True(history.CanUndo);
            Assert.False(history.CanRedo);
        }
    }
}
