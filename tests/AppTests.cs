/*
 * Drives the whole app through the host's typed commands and checks what it shows, saves and
 * passes on. One BootedApp fixture boots it with a temporary storage folder and a file of ramp
 * samples. Each test then plugs the simulated head, types into and taps page elements by name, and
 * checks the log label, the saved files or the USB service. A test reads only the log text written
 * after it starts, by noting the log's length first. The tests unplug the head they plug, because
 * the booted app and its static state are shared and one test expects no head at its start.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Maui.Controls;
using SonicMateMobileTest.Host;
using SonicMateMobileTest.Services;
using Xunit;

namespace SonicMateMobileTest.Tests
{
    /// <summary>The app booted once as the start boots it, with a head's ramp of samples in a file and
    /// EXTERNAL_STORAGE in a temporary folder. The app's state is static, so its tests share it in turn.</summary>
    public sealed class BootedApp
    {
        /// <summary>
        /// The ramp holds samples 0 to 999, so the file has 2000 bytes; the head repeats it, so 999
        /// is followed by 0.
        /// </summary>
        public const int RampLength = 1000;

        public BootedApp()
        {
            Storage = Directory.CreateTempSubdirectory().FullName;
            // This is set before Program.Boot so that the Documents folder resolves inside this
            // temporary folder, where the WAV test looks under Documents/SonicMate.
            Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", Storage);
            RampFile = Path.Combine(Storage, "ramp.raw");
            // Each sample is written as two bytes in BitConverter's byte order, the same order
            // AssertRampRun reads them back in.
            File.WriteAllBytes(RampFile, Enumerable.Range(0, RampLength).SelectMany(i => BitConverter.GetBytes((short)i)).ToArray());
            Program.Boot();
        }

        public string Storage { get; }

        public string RampFile { get; }
    }

    public class AppTests : IClassFixture<BootedApp>
    {
        readonly BootedApp app;

        public AppTests(BootedApp app) { this.app = app; }

        /// <summary>
        /// Null label text counts as empty, so its length is always a valid starting offset for
        /// slicing the log.
        /// </summary>
        static string Log => MainPage.Instance!.FindByName<Label>("LogOutput").Text ?? "";

        /// <summary>
        /// Polls every 50 ms and fails the test with "timed out" once the deadline passes without
        /// the condition holding.
        /// </summary>
        static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>The bytes are whole samples of the ramp, each one after the one before.</summary>
        static void AssertRampRun(byte[] pcm)
        {
            // More than 1000 bytes means more than 500 samples, and an even length means no half
            // sample.
            Assert.True(pcm.Length > 1000 && pcm.Length % 2 == 0, $"{pcm.Length} bytes");
            for (int i = 2; i < pcm.Length; i += 2)
                Assert.Equal((BitConverter.ToInt16(pcm, i - 2) + 1) % BootedApp.RampLength, BitConverter.ToInt16(pcm, i));
        }

        [Fact]
        public void MeasurementIsSavedAsWavAndCommentFile()
        {
            int from = Log.Length;
            Program.Run($"plug {app.RampFile}");
            // Waits for the service to report the head ready, so the later start does not hit the
            // not-ready timeout.
            WaitUntil(() => App.usbService!.IsUsbReady());
            Program.Run("type EntryAbleiterName K12");
            Program.Run("type EntryEingangTemp 120");
            Program.Run("type AbleiterTemp 95");
            Program.Run("type EntryNachTemp 40");
            Program.Run("type CommentEntry Ableiter dicht");
            Program.Run("tap BtnStartMeasurement");
            // At 192000 samples a second, one second of measuring should give about 384000 bytes.
            Thread.Sleep(1000);
            Program.Run("tap BtnStopMeasurement");
            Program.Run("unplug");

            string log = Log[from..];
            string wav = Regex.Match(log, "💾 WAV-Datei gespeichert: (.*)").Groups[1].Value;
            string folder = Path.Combine(app.Storage, "Documents", "SonicMate");
            // The file name joins the four typed values, K12, TIN120, TAB95 and TOU40, with a date
            // and time stamp.
            Assert.Matches($@"^{Regex.Escape(folder)}/K12_TIN120_TAB95_TOU40_\d{{4}}-\d\d-\d\d_\d\d-\d\d-\d\d\.wav$", wav);
            byte[] bytes = File.ReadAllBytes(wav);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
            // The RIFF size counts everything after its first 8 bytes.
            Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(bytes, 8, 8));
            // The expected values are a 16-byte fmt chunk, PCM format 1, one channel, 192000 Hz, a
            // byte rate of 192000 × 1 × 2 = 384000, a block align of 2 and 16 bits per sample.
            Assert.Equal([16, 1, 1, 192000, 384000, 2, 16],
                new[] { BitConverter.ToInt32(bytes, 16), BitConverter.ToInt16(bytes, 20), BitConverter.ToInt16(bytes, 22),
                        BitConverter.ToInt32(bytes, 24), BitConverter.ToInt32(bytes, 28), BitConverter.ToInt16(bytes, 32), BitConverter.ToInt16(bytes, 34) });
            Assert.Equal("data", Encoding.ASCII.GetString(bytes, 36, 4));
            // The data size is the whole file less its 44-byte header, so the samples start at
            // byte 44.
            Assert.Equal(bytes.Length - 44, BitConverter.ToInt32(bytes, 40));
            AssertRampRun(bytes[44..]);

            string txt = Path.ChangeExtension(wav, ".txt");
            // The comment file takes the WAV's name with .txt and holds exactly the typed comment.
            Assert.Equal("Ableiter dicht", File.ReadAllText(txt));
            Assert.Contains("📝 Kommentar-Datei gespeichert: " + txt, log);
        }

        [Fact]
        public void MeasurementAfterThePageAppearsAgainHoldsItsSamples()
        {
            int from = Log.Length;
            Program.Run($"plug {app.RampFile}");
            WaitUntil(() => App.usbService!.IsUsbReady());
            // The head streams for a while first, so a second StartMonitoring call meets a
            // connection that is already open.
            Thread.Sleep(1500);
            // The page appears again while the head is open: OnAppearing starts monitoring once more.
            Android.OS.Looper.MainLooper.Send(_ => App.usbService!.StartMonitoring(), null);
            Program.Run("tap BtnStartMeasurement");
            Thread.Sleep(500);
            Program.Run("tap BtnStopMeasurement");
            Program.Run("unplug");

            string wav = Regex.Match(Log[from..], "💾 WAV-Datei gespeichert: (.*)").Groups[1].Value;
            // 192000 × 2 / 10 = 38400 bytes is 0.1 s of samples; 500 ms of measuring should give
            // well over that.
            Assert.True(File.Exists(wav) && new FileInfo(wav).Length - 44 > 192000 * 2 / 10, "less than 0.1 s of samples");
        }

        [Fact]
        public void StartWithoutHeadTimesOutAndLeavesStartUsable()
        {
            int from = Log.Length;
            Program.Run("tap BtnStartMeasurement");
            // Without a head, start must report the not-ready timeout and must not log that the
            // measurement started.
            WaitUntil(() => Log[from..].Contains("⚠️ USB nicht bereit (Timeout)!"));
            Assert.DoesNotContain("▶️ Messung gestartet", Log[from..]);

            Program.Run($"plug {app.RampFile}");
            // After the head is plugged, the same button must start a measurement, so the timeout
            // cannot have left it unusable.
            Program.Run("tap BtnStartMeasurement");
            WaitUntil(() => Log[from..].Contains("▶️ Messung gestartet"));
            Program.Run("tap BtnStopMeasurement");
            Program.Run("unplug");
        }

        [Fact]
        public void PluggingAndUnpluggingTheHeadIsLogged()
        {
            int from = Log.Length;
            Program.Run($"plug {app.RampFile}");
            // The log names the device by this DeviceName, so the checks below use it.
            string name = Program.Plugged!.DeviceName;
            WaitUntil(() => Log[from..].Contains("🔌 USB-Gerät verbunden: " + name) && App.usbService!.IsUsbReady());
            Program.Run("unplug");
            WaitUntil(() => Log[from..].Contains("🔌 USB-Gerät entbunden: " + name));
        }

        [Fact]
        public void UsbDataReceivedHandsOnTheStreamedBytes()
        {
            var received = new List<byte>();
            EventHandler<UsbDataReceivedEventArgs> handler = (_, e) => { lock (received) received.AddRange(e.Data); };
            App.usbService!.UsbDataReceived += handler;
            Program.Run($"plug {app.RampFile}");
            // The handler is removed before unplugging, so the checked bytes come only from the
            // live stream.
            WaitUntil(() => { lock (received) return received.Count > 10000; });
            App.usbService.UsbDataReceived -= handler;
            Program.Run("unplug");
            // The lock is taken because the handler adds bytes from another thread.
            lock (received) AssertRampRun(received.ToArray());
        }

        [Fact]
        public void SendDataReachesTheHead()
        {
            Program.Run($"plug {app.RampFile}");
            var head = (SonicSenseHead)Program.Plugged!.Peripheral;
            WaitUntil(() => App.usbService!.IsUsbReady());
            // The three bytes must reach the head's OUT endpoint unchanged and in order.
            App.usbService!.SendData([0x53, 0x4D, 0x0A]);
            Program.Run("unplug");
            Assert.Equal([0x53, 0x4D, 0x0A], head.Received);
        }

        [Fact]
        public void ResumeRechecksTheAppsService()
        {
            var service = App.usbService!;
            // With monitoring stopped, the plug goes unnoticed and the service stays not ready
            // until the resume below.
            Android.OS.Looper.MainLooper.Send(_ => service.StopMonitoring(), null);
            Thread.Sleep(1000);
            Program.Run($"plug {app.RampFile}");
            Thread.Sleep(1000);
            Assert.False(service.IsUsbReady());

            try
            {
                Program.Run("resume");
                WaitUntil(service.IsUsbReady);
            }
            finally
            {
                // Monitoring is started again and the head unplugged even when the test fails, so
                // later tests find a monitored service and no head.
                Android.OS.Looper.MainLooper.Send(_ => service.StartMonitoring(), null);
                Program.Run("unplug");
            }
        }
    }
}
