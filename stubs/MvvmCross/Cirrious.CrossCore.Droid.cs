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
}

namespace Cirrious.CrossCore.Droid.Views
{
    public enum MvxIntentRequestCode
    {
        PickFromFile = 30001,
        PickFromCamera = 30002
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

    // Starts an activity for a result from the top activity and gets that result back.
    public abstract class MvxAndroidTask
    {
        protected void StartActivityForResult(int requestCode, Intent intent)
        {
            // Needs the top-activity tracker and the activities' result source.
            throw new NotImplementedException();
        }

        protected abstract void ProcessMvxIntentResult(MvxIntentResultEventArgs result);
    }
}
