namespace Xamarin2.Essentials
{
    /// <summary>
    /// Represents the current state of an Android activity.
    /// </summary>
    public enum ActivityState
    {
        /// <summary>
        /// Corresponds to OnCreate.
        /// </summary>
        Created = 0,

        /// <summary>
        /// Corresponds to OnResume.
        /// </summary>
        Resumed = 1,

        /// <summary>
        /// Corresponds to OnPause.
        /// </summary>
        Paused = 2,

        /// <summary>
        /// Corresponds to OnDestroy.
        /// </summary>
        Destroyed = 3,

        /// <summary>
        /// Corresponds to OnSaveInstanceState.
        /// </summary>
        SaveInstanceState = 4,

        /// <summary>
        /// Corresponds to OnStart.
        /// </summary>
        Started = 5,

        /// <summary>
        /// Corresponds to OnStop.
        /// </summary>
        Stopped = 6
    }
}
