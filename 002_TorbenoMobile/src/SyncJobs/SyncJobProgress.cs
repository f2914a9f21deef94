using System;

namespace Torbeno.Mobile.SyncJobs
{
    /// <summary>
    /// The progress (0 to 1) and message streams of one sync job, read-only for subscribers.
    /// </summary>
    public class SyncJobProgress
    {
        public IObservable<double> Progress { get; private set; }
        public IObservable<string> UserMessages { get; private set; }
        public IObservable<string> ConsoleMessages { get; private set; }

        public SyncJobProgress(IObservable<double> progress, IObservable<string> userMessages, IObservable<string> consoleMessages)
        {
            Progress = progress;
            UserMessages = userMessages;
            ConsoleMessages = consoleMessages;
        }
    }
}
