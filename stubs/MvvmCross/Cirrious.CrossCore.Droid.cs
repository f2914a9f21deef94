// Stand-in for MvvmCross 3 (Cirrious.CrossCore.Droid): Android globals, the top-activity tracker and activity-result tasks.
using System;
using Android.App;
using Android.Content;

namespace Cirrious.CrossCore.Droid
{
    public interface IMvxAndroidGlobals
    {
        Context ApplicationContext { get; }
    }
}

namespace Cirrious.CrossCore.Droid.Platform
{
    public interface IMvxAndroidCurrentTopActivity
    {
        Activity Activity { get; }
    }

    // The activity created or resumed last; the Mvx activities report to it.
    internal sealed class MvxAndroidCurrentTopActivity : IMvxAndroidCurrentTopActivity
    {
        public static readonly MvxAndroidCurrentTopActivity Instance = new MvxAndroidCurrentTopActivity();

        private volatile Activity _activity;

        public Activity Activity
        {
            get { return _activity; }
        }

        public void OnCreateOrResume(Activity activity)
        {
            _activity = activity;
        }
    }
}

namespace Cirrious.CrossCore.Droid.Views
{
    public enum MvxIntentRequestCode
    {
        PickFromFile = 30001
    }

    public class MvxIntentResultEventArgs : EventArgs
    {
        public MvxIntentResultEventArgs(int requestCode, Result resultCode, Intent data)
        {
            RequestCode = requestCode;
            ResultCode = resultCode;
            Data = data;
        }

        public int RequestCode { get; private set; }
        public Result ResultCode { get; private set; }
        public Intent Data { get; private set; }
    }

    // The activity results of all Mvx activities, in one place.
    internal static class MvxIntentResultSource
    {
        public static event EventHandler<MvxIntentResultEventArgs> Result;

        public static void OnResult(MvxIntentResultEventArgs result)
        {
            var handler = Result;
            if (handler != null)
                handler(null, result);
        }
    }

    // Starts an activity for a result from the top activity and gets that result back once.
    public abstract class MvxAndroidTask
    {
        protected void StartActivityForResult(int requestCode, Intent intent)
        {
            MvxIntentResultSource.Result += OnMvxIntentResultReceived;
            Mvx.Resolve<Platform.IMvxAndroidCurrentTopActivity>().Activity.StartActivityForResult(intent, requestCode);
        }

        private void OnMvxIntentResultReceived(object sender, MvxIntentResultEventArgs e)
        {
            MvxIntentResultSource.Result -= OnMvxIntentResultReceived;
            ProcessMvxIntentResult(e);
        }

        protected abstract void ProcessMvxIntentResult(MvxIntentResultEventArgs result);
    }
}
