// Stands in for the phone: the Xamarin.Forms platform services that a platform's Forms.Init sets
// up, with one main thread that runs what the app posts to it, one thing at a time.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    public class Platform : IPlatformServices, ISystemResourcesProvider
    {
        private static readonly BlockingCollection<Action> _mainQueue = new BlockingCollection<Action>();
        private static Thread _mainThread;

        /// <summary>
        /// What Forms.Init does on a phone: the platform services, the system resources and the
        /// main thread.
        /// </summary>
        public static void Init()
        {
            if (_mainThread != null)
            {
                return;
            }
            _mainThread = new Thread(() =>
            {
                foreach (Action action in _mainQueue.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true, Name = "main" };
            _mainThread.Start();
            Device.PlatformServices = new Platform();
            DependencyService.Register<ISystemResourcesProvider, Platform>();
        }

        /// <summary>
        /// Runs an action on the main thread and waits for it, as a touch on the screen would run.
        /// </summary>
        public static void Run(Action action)
        {
            if (Thread.CurrentThread == _mainThread)
            {
                action();
                return;
            }
            var done = new TaskCompletionSource<bool>();
            _mainQueue.Add(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            done.Task.GetAwaiter().GetResult();
        }

        public bool IsInvokeRequired => Thread.CurrentThread != _mainThread;

        public string RuntimePlatform => "Phone";

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action)
        {
            _mainQueue.Add(action);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
            }), null, interval, interval);
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            // A text screen has one size of type.
            return 14;
        }

        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }

        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Color GetNamedColor(string name) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
        public void QuitApplication() => throw new NotSupportedException();
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
    }
}
