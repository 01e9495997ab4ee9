// The start of the stand-in build, in place of Android: it starts the main looper, creates MainApplication and
// the launcher activity, MainActivity, then runs typed commands (in place of a person's hands) on the main looper.
using Android.Content;
using Android.Hardware.Usb;
using Android.OS;
using Android.Runtime;

namespace SonicMateMobileTest.Host
{
    public static class Program
    {
        const string Hint = "commands: plug FILE | unplug | type NAME TEXT | tap NAME | screen | resume | quit";

        static MainActivity activity = null!;

        /// <summary>The head that is plugged in, if any.</summary>
        internal static UsbDevice? Plugged { get; private set; }

        public static void Main()
        {
            Boot();
            string? line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                Run(line);
        }

        public static void Boot()
        {
            Looper.PrepareMainLooper();
            Looper.MainLooper.Send(_ =>
            {
                new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
                activity = new MainActivity();
                activity.PerformCreate();
                // Create and resume run back to back in one main-looper call, with no OnStart
                // between them as Android's activity lifecycle has.
                activity.PerformResume();
            }, null);
        }

        public static void Run(string line) => Looper.MainLooper.Send(_ => Execute(line.Trim().Split(' ', 3)), null);

        static void Execute(string[] words)
        {
            var usbManager = (UsbManager)Android.App.Application.Context.GetSystemService(Context.UsbService)!;
            var page = MainPage.Instance!;
            string name = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "plug" when File.Exists(name):
                    Plugged = usbManager.Attach(new SonicSenseHead(File.ReadAllBytes(name)));
                    break;
                case "unplug" when Plugged != null:
                    usbManager.Detach(Plugged);
                    Plugged = null;
                    break;
                case "type" when page.FindByName(name) is Entry entry:
                    entry.Text = words.Length > 2 ? words[2] : "";
                    break;
                case "tap" when page.FindByName(name) is Button button:
                    if (button.IsVisible && button.IsEnabled)
                        button.SendClicked();
                    else
                        Console.WriteLine($"{name} is not visible or not enabled");
                    break;
                case "screen":
                    foreach (var view in page.GetVisualTreeDescendants())
                    {
                        if (view is Label label)
                            Console.WriteLine($"{label.StyleId ?? "Label"}: {label.Text}");
                        else if (view is Entry field)
                            Console.WriteLine($"{field.StyleId}: {(string.IsNullOrEmpty(field.Text) ? field.Placeholder : field.Text)}");
                        else if (view is Button button)
                            Console.WriteLine($"{button.StyleId}: {button.Text} ({(button.IsEnabled ? "enabled" : "disabled")}, {(button.IsVisible ? "visible" : "hidden")})");
                    }
                    break;
                case "resume":
                    // The activity resumes again with no OnPause before it, which Android always
                    // calls first.
                    activity.PerformResume();
                    break;
                case "":
                    break;
                default:
                    Console.WriteLine(Hint);
                    break;
            }
        }
    }
}
