using Android.App;
using Android.OS;

namespace Xamarin2.Essentials
{
    /// <summary>
    /// The project's copy of the Essentials platform hooks: it keeps the activity it was set up
    /// with and the state of that activity.
    /// </summary>
    public static class Platform
    {
        static volatile Activity currentActivity;
        static ActivityState currentState;

        public static void Init(Activity activity, Bundle bundle)
        {
            currentActivity = activity;
            currentState = ActivityState.Created;
        }

        public static void OnResume(Activity activity = null)
        {
            if (activity != null)
                currentActivity = activity;
            currentState = ActivityState.Resumed;
        }
    }
}
