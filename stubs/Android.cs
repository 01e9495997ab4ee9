// Stand-in for Android, the host: the Java and Android types that src/ calls, with only the members it uses.
// The app's one Context keeps its receivers and runs each broadcast on the main looper (Maui.cs).
using System.Reflection;
using Android.Hardware.Usb;
using Android.OS;

namespace Java.Lang
{
    public class Object
    {
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string path;

        public File(string path) { this.path = path; }

        public string AbsolutePath => Path.GetFullPath(path);
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }
}

namespace Android.OS
{
    public static class Environment
    {
        public const string DirectoryDocuments = "Documents";

        /// <summary>The folder <paramref name="type"/> under the storage root: EXTERNAL_STORAGE, or ./sdcard when it is unset.</summary>
        public static Java.IO.File? GetExternalStoragePublicDirectory(string? type) =>
            new(Path.Combine(System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE") ?? Path.Combine(Directory.GetCurrentDirectory(), "sdcard"), type!));
    }
}

namespace Android.App
{
    public static class Application
    {
        public static Android.Content.Context Context { get; } = new();
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 67108864, UpdateCurrent = 134217728 }

    public class PendingIntent : Java.Lang.Object
    {
        internal Android.Content.Intent Intent { get; private init; } = null!;

        /// <summary>
        /// The context, request code and flags are ignored and only the intent is kept; Android
        /// uses the request code and flags to tell pending intents apart and to decide whether
        /// their extras can change.
        /// </summary>
        public static PendingIntent? GetBroadcast(Android.Content.Context? context, int requestCode, Android.Content.Intent intent, PendingIntentFlags flags) =>
            new() { Intent = intent };
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        public string[] Actions { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) { }

        public string? Resource { get; set; }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { SingleTop = 1 }

    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048, Density = 4096 }

    public enum ScreenOrientation { Portrait = 1 }
}

namespace Android.Content
{
    [Flags]
    public enum ReceiverFlags { NotExported = 4 }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal List<string> Actions { get; } = new();

        public void AddAction(string action) => Actions.Add(action);
    }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, object?> extras = new();

        public Intent(string? action) { Action = action; }

        public string? Action { get; }

        public Intent PutExtra(string name, Java.Lang.Object? value) { extras[name] = value; return this; }

        public Intent PutExtra(string name, bool value) { extras[name] = value; return this; }

        public Java.Lang.Object? GetParcelableExtra(string name) => extras.GetValueOrDefault(name) as Java.Lang.Object;

        public bool GetBooleanExtra(string name, bool defaultValue) => extras.GetValueOrDefault(name) as bool? ?? defaultValue;
    }

    public class Context : Java.Lang.Object
    {
        public const string UsbService = "usb";

        readonly UsbManager usbManager = new();
        readonly Dictionary<BroadcastReceiver, List<string>> receivers = new();

        /// <summary>
        /// Only the usb name gives a service and any other name gives null, whereas Android returns
        /// a manager for each of its documented service names.
        /// </summary>
        public Java.Lang.Object? GetSystemService(string name) => name == UsbService ? usbManager : null;

        public void RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter, ReceiverFlags flags)
        {
            // The flags are ignored, so NotExported does not keep other apps' broadcasts away as
            // it does on Android.
            lock (receivers) receivers[receiver!] = filter!.Actions;
        }

        public void UnregisterReceiver(BroadcastReceiver? receiver)
        {
            lock (receivers) receivers.Remove(receiver!);
        }

        /// <summary>Runs OnReceive on the main looper for each registered receiver whose filter names the action,
        /// and for each [BroadcastReceiver] class of the app whose [IntentFilter] names it.</summary>
        public void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (receivers) targets = receivers.Where(r => r.Value.Contains(intent.Action!)).Select(r => r.Key).ToList();
            // Manifest receivers are found by reflection, and their Enabled setting is not
            // checked, while Android never runs a receiver declared disabled.
            targets.AddRange(typeof(Context).Assembly.GetTypes()
                .Where(t => t.IsDefined(typeof(BroadcastReceiverAttribute)) &&
                            t.GetCustomAttributes<Android.App.IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)))
                .Select(t => (BroadcastReceiver)Activator.CreateInstance(t)!));
            foreach (var receiver in targets)
                Looper.MainLooper.Post(_ => receiver.OnReceive(this, intent), null);
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
    }
}
