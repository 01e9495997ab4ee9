// Stand-in for MAUI's Android layer: MauiApplication and MauiAppCompatActivity, the main looper that MainThread
// and DispatcherProvider post to, and the runtime permission prompt, which the user answers "allow".
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;

namespace Android.OS
{
    /// <summary>The main looper: one thread that runs queued work in turn, and its SynchronizationContext.</summary>
    public sealed class Looper : SynchronizationContext, IDispatcher, IDispatcherProvider
    {
        readonly BlockingCollection<Action> queue = new();
        readonly Thread thread;

        Looper() { thread = new Thread(Loop) { IsBackground = true, Name = "main" }; }

        public static Looper MainLooper { get; private set; } = null!;

        public static void PrepareMainLooper()
        {
            MainLooper = new Looper();
            DispatcherProvider.SetCurrent(MainLooper);
            MainLooper.thread.Start();
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var work in queue.GetConsumingEnumerable())
                work();
        }

        public bool IsDispatchRequired => Thread.CurrentThread != thread;

        public bool Dispatch(Action action)
        {
            queue.Add(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        /// <summary>
        /// Any timer request throws here, while MAUI's dispatchers create working timers.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException("The main looper has no timers.");

        public IDispatcher GetForCurrentThread() => this;

        public override void Post(SendOrPostCallback callback, object? state) => Dispatch(() => callback(state));

        /// <summary>Runs the callback on the main looper and waits for it.</summary>
        public override void Send(SendOrPostCallback callback, object? state)
        {
            if (!IsDispatchRequired)
            {
                callback(state);
                return;
            }
            var done = new TaskCompletionSource();
            Dispatch(() =>
            {
                try { callback(state); done.SetResult(); }
                catch (Exception e) { done.SetException(e); }
            });
            done.Task.GetAwaiter().GetResult();
        }
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Java.Lang.Object, IPlatformApplication
    {
        /// <summary>
        /// The handle and ownership are ignored here; in MAUI they bind the object to its Java
        /// peer.
        /// </summary>
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
        {
        }

        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; private set; } = null!;

        public IApplication Application => Services.GetRequiredService<IApplication>();

        public virtual void OnCreate()
        {
            Services = CreateMauiApp().Services;
            IPlatformApplication.Current = this;
        }
    }

    public class MauiAppCompatActivity : Java.Lang.Object
    {
        /// <summary>Creates the app's window and sets it going, so its page appears.</summary>
        protected virtual void OnCreate()
        {
            var platformApplication = IPlatformApplication.Current!;
            var window = platformApplication.Application.CreateWindow(new ActivationState(new MauiContext(platformApplication.Services)));
            window.Created();
            window.Activated();
        }

        protected virtual void OnResume()
        {
        }

        internal void PerformCreate() => OnCreate();

        internal void PerformResume() => OnResume();
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>The runtime permission prompt; the user allows.</summary>
    public static class Permissions
    {
        public class StorageRead
        {
        }

        /// <summary>
        /// Granted comes back at once for every permission type, with no prompt; in MAUI the result
        /// follows the user's answer and the platform, and it can be Denied.
        /// </summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() => Task.FromResult(PermissionStatus.Granted);
    }
}
