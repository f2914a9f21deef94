using System;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Upload progress of a multipart request, the counterpart of
    /// <see cref="DownProgressChangedEventArgs"/>. Bytes count the file parts only.
    /// </summary>
    public class UpProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// True when the total size of the files is not known (TotalBytes == -1).
        /// </summary>
        public bool ProgressNotKnown
        {
            get
            {
                return TotalBytes == -1;
            }
        }
        /// <summary>
        /// Bytes of all files sent so far.
        /// </summary>
        public Int64 CompletedBytes { get; protected set; }
        /// <summary>
        /// Bytes of all files together, -1 if unknown.
        /// </summary>
        public Int64 TotalBytes { get; protected set; }
        /// <summary>
        /// Number (from 1) of the file being sent.
        /// </summary>
        public int FileNumber { get; protected set; }
        /// <summary>
        /// True on the report that completes the file FileNumber.
        /// </summary>
        public bool FileCompleted { get; protected set; }
        /// <summary>
        /// [0;100], or -1 when the total size is not known.
        /// </summary>
        public int CompletedPercents
        {
            get
            {
                if (ProgressNotKnown)
                    return -1;
                else
                    return (int) Math.Floor((double) (100 * CompletedBytes) / TotalBytes);
            }
        }

        public UpProgressChangedEventArgs(int fileNumber, Int64 totalBytes, Int64 completedBytes, bool fileCompleted)
        {
            this.FileNumber = fileNumber;
            this.TotalBytes = totalBytes;
            this.CompletedBytes = completedBytes;
            this.FileCompleted = fileCompleted;
        }
    }
}
