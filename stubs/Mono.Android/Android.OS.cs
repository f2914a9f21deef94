// Stand-in for the Android platform (Mono.Android): Android.OS (bundles, build info, looper, storage).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Java.Util;

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public interface IBinder
    {
    }

    // A bundle is a key/value map; the app only passes bundles through.
    public sealed class Bundle : Java.Lang.Object, IParcelable
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();

        internal IReadOnlyDictionary<string, object> Map => map;

        internal void Put(string key, object value) => map[key] = value;
    }

    public enum BuildVersionCodes
    {
        Base = 1,
        IceCreamSandwich = 14,
        Jellybean = 16,
        JellyBeanMr1 = 17,
        JellyBeanMr2 = 18,
        Lollipop = 21,
        LollipopMr1 = 22,
        M = 23,
        N = 24,
        NMr1 = 25,
        O = 26,
        OMr1 = 27,
        P = 28,
        Q = 29,
        R = 30,
        S = 31,
        SV2 = 32,
        Tiramisu = 33,
        UpsideDownCake = 34,
    }

    // A fixed stand-in phone on Android 13.
    public static class Build
    {
        public static string Manufacturer => "Torbeno";
        public static string Model => "Stand-in Phone";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
            public static string Release => "13";
        }
    }

    // The device data folder is $HOME (the host sets it) and is the app's own data folder; "data" in it
    // stands for Android's /data, "sdcard" for the external storage and "sdcard1" for the SD card (when it
    // is in, see Android.App.Device).
    public static class Environment
    {
        public static Java.IO.File DataDirectory => DeviceFolder("data");
        public static Java.IO.File ExternalStorageDirectory => DeviceFolder("sdcard");

        // The folder of the device data folder at the relative path, made if missing.
        internal static Java.IO.File DeviceFolder(params string[] parts)
        {
            var home = System.Environment.GetEnvironmentVariable("HOME") ?? throw new InvalidOperationException("HOME is not set: the device has no data folder");
            return Folder(System.IO.Path.Combine(home, System.IO.Path.Combine(parts)));
        }

        internal static Java.IO.File Folder(string path)
        {
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }

    // The statistics of the real file system the path is on, in blocks of 4096 bytes.
    public class StatFs : Java.Lang.Object
    {
        const int Block = 4096;
        readonly long available;
        readonly long total;

        public StatFs(string path)
        {
            var drive = new System.IO.DriveInfo(System.IO.Path.GetFullPath(path));
            available = drive.AvailableFreeSpace / Block;
            total = drive.TotalSize / Block;
        }

        public int AvailableBlocks => (int)Math.Min(available, int.MaxValue);
        public int BlockCount => (int)Math.Min(total, int.MaxValue);
        public int BlockSize => Block;
        public long AvailableBlocksLong => available;
        public long BlockCountLong => total;
        public long BlockSizeLong => Block;
    }

    // The main looper: one thread that runs posted work in order and is the UI thread.
    public sealed class Looper : Java.Lang.Object
    {
        static readonly object Lock = new object();
        static Looper mainLooper;

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        Looper(string name)
        {
            thread = new Thread(Loop) { Name = name, IsBackground = true };
            thread.Start();
        }

        public static Looper MainLooper
        {
            get
            {
                lock (Lock)
                {
                    return mainLooper ??= new Looper("main");
                }
            }
        }

        // Only the main thread has a looper here.
        internal static Looper MyLooper() => MainLooper.IsCurrentThread ? MainLooper : null;

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        internal void Enqueue(Action action) => queue.Add(action);

        internal bool IsIdle => queue.Count == 0;

        // As on Android, an exception thrown by posted work is not caught by the looper. As in
        // Xamarin.Android, awaits on the main thread continue on it.
        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                action();
            }
        }
    }

    sealed class LooperSynchronizationContext : SynchronizationContext
    {
        readonly Looper looper;

        internal LooperSynchronizationContext(Looper looper)
        {
            this.looper = looper;
        }

        public override void Post(SendOrPostCallback d, object state) => looper.Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (looper.IsCurrentThread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                looper.Enqueue(() =>
                {
                    try
                    {
                        d(state);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;

        public Handler()
            : this(Looper.MyLooper() ?? throw new InvalidOperationException("Can't create handler inside thread that has not called Looper.prepare()"))
        {
        }

        public Handler(Looper looper)
        {
            this.looper = looper;
        }

        public bool Post(Action action)
        {
            looper.Enqueue(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, delayMillis))).ContinueWith(_ => looper.Enqueue(action));
            return true;
        }
    }

    public sealed class LocaleList : Java.Lang.Object
    {
        readonly Locale[] locales;

        internal LocaleList(params Locale[] list)
        {
            locales = list;
        }

        public Locale Get(int index) => index >= 0 && index < locales.Length ? locales[index] : null;
    }

    public sealed class StrictMode : Java.Lang.Object
    {
        StrictMode()
        {
        }

        public sealed class ThreadPolicy : Java.Lang.Object
        {
            ThreadPolicy(bool permitAll)
            {
                PermitsAll = permitAll;
            }

            internal bool PermitsAll { get; }

            public sealed class Builder : Java.Lang.Object
            {
                bool permitAll;

                public Builder PermitAll()
                {
                    permitAll = true;
                    return this;
                }

                public ThreadPolicy Build() => new ThreadPolicy(permitAll);
            }
        }
    }

    public abstract class AsyncTask : Java.Lang.Object
    {
        protected abstract Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms);

        protected virtual void OnPostExecute(Java.Lang.Object result)
        {
        }
    }

    public abstract class AsyncTask<TParams, TProgress, TResult> : AsyncTask
    {
        protected abstract TResult RunInBackground(params TParams[] @params);

        protected override Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms)
        {
            return RunInBackground() as Java.Lang.Object;
        }

        protected override void OnPostExecute(Java.Lang.Object result)
        {
            OnPostExecute(result is TResult r ? r : default);
        }

        protected virtual void OnPostExecute(TResult result)
        {
        }

        // As on Android, the work runs on a pool thread and the result is posted to the main looper.
        // An exception of the work is not caught, as on Android where it ends the app.
        public AsyncTask<TParams, TProgress, TResult> Execute(params TParams[] @params)
        {
            var looper = Looper.MainLooper;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var result = DoInBackground(Array.ConvertAll(@params ?? new TParams[0], p => p as Java.Lang.Object));
                looper.Enqueue(() => OnPostExecute(result));
            });
            return this;
        }
    }
}
