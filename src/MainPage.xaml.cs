/*
 * Drives a measurement screen that works with the static App.usbService. On appearing, it requests
 * storage read permission and starts USB monitoring. A start tap waits for the USB channel and
 * then begins recording, and a stop tap writes the returned bytes as a 192 kHz 16-bit mono WAV
 * file plus a text file holding the comment. A half-second timer turns SamplesReceived into
 * elapsed time, and isMeasuring keeps start and stop calls paired.
 */
using Microsoft.Maui.ApplicationModel;
using SonicMateMobileTest.Platforms.Android.UsbSonicSenseHead;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace SonicMateMobileTest
{
    public partial class MainPage : ContentPage
    {
        bool isMeasuring = false;
        System.Timers.Timer? timer;
        string? currentLogFilePath;

        public static MainPage? Instance { get; private set; }

        public int SamplesReceived { get; internal set; } = 0;
        private float _lastTemperature;
        public float LastTemperature
        {
            get => _lastTemperature;
            set
            {
                _lastTemperature = value;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                });
            }
        }

        public MainPage()
        {
            InitializeComponent();
            MainPage.Instance = this;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            AppendLog("🟢 MainPage.OnAppearing gestartet");
            var status = await Permissions.RequestAsync<Permissions.StorageRead>();
            AppendLog($"📂 Storage Read Permission: {status}");
            App.usbService?.StartMonitoring();
        }

        /// <summary>
        /// Can be called from any thread, since the append and the scroll are queued on the main
        /// thread; the scroll is not awaited.
        /// </summary>
        public void AppendLog(string text)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                LogOutput.Text += text + "\n";
                LogScroll.ScrollToAsync(LogOutput, ScrollToPosition.End, true);
            });
        }

        public void EnableMeasurementButton()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                BtnStartMeasurement.IsEnabled = true;
            });
        }

        void OnConnectClicked(object sender, EventArgs e)
        {
        }

        async void OnStartMeasurementClicked(object sender, EventArgs e)
        {
            // isMeasuring is set before the awaits below, so a second tap during the USB wait
            // returns here instead of starting a second recording.
            if (isMeasuring) return;
            isMeasuring = true;
            SamplesReceived = 0;

            // Readiness is only checked when the service is UsbSonicSenseHead; other
            // implementations go straight to recording.
            if (App.usbService is UsbSonicSenseHead usbDevice)
            {
                // 📌 KORREKTE PRÜFUNG: Ist der USB-Kanal bereit?
                int retryCount = 20;
                // Allows up to 20 waits of 300 ms, about 6 seconds in all. The check after the
                // loop decides, because the loop also ends when the retries run out.
                while (!usbDevice.IsUsbReady() && retryCount-- > 0)
                {
                    await Task.Delay(300); // Warte bis der USB-Kanal bereit ist
                }

                if (!usbDevice.IsUsbReady())
                {
                    AppendLog("⚠️ USB nicht bereit (Timeout)!");
                    isMeasuring = false;
                    return;
                }

            }

            App.usbService?.StartRecording();

            BtnStartMeasurement.IsEnabled = false;
            BtnStopMeasurement.IsVisible = true;

            // Elapsed fires on a pool thread every 500 ms, which is why UpdateTimer marshals its
            // label change to the main thread.
            timer = new System.Timers.Timer(500);
            timer.Elapsed += UpdateTimer;
            timer.Start();

            AppendLog("▶️ Messung gestartet");
        }

        void OnStopMeasurementClicked(object sender, EventArgs e)
        {
            if (!isMeasuring) return;

            isMeasuring = false;
            timer?.Stop();

            BtnStartMeasurement.IsEnabled = true;
            BtnStopMeasurement.IsVisible = false;

            // Recording is stopped in every case; a null or empty result only skips writing the
            // files.
            byte[]? audioData = App.usbService?.StopRecording();

            if (audioData != null && audioData.Length > 0)
            {
                string dateTimePart = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                // The ?? replaces only a null Text. An empty field gives an empty segment, so a
                // blank name yields a file name starting with "_TIN".
                string ableiter = EntryAbleiterName.Text?.Trim() ?? "NoName";
                string tempIn = EntryEingangTemp.Text?.Trim() ?? "NA";
                string tempAb = AbleiterTemp.Text?.Trim() ?? "NA";
                string tempOut = EntryNachTemp.Text?.Trim() ?? "NA";

                string baseFilename = $"{ableiter}_TIN{tempIn}_TAB{tempAb}_TOU{tempOut}_{dateTimePart}";

                string? extStorage = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDocuments)?.AbsolutePath;
                // Files go into a SonicMate folder under the public Documents directory, and
                // CreateDirectory does nothing if that folder already exists.
                string folder = Path.Combine(extStorage!, "SonicMate");
                Directory.CreateDirectory(folder);

                string wavPath = Path.Combine(folder, baseFilename + ".wav");
                string txtPath = Path.Combine(folder, baseFilename + ".txt");

                SaveAsWav(wavPath, audioData, 192000);
                AppendLog("💾 WAV-Datei gespeichert: " + wavPath);

                string comment = CommentEntry.Text?.Trim() ?? "";
                File.WriteAllText(txtPath, comment);
                AppendLog("📝 Kommentar-Datei gespeichert: " + txtPath);
            }
            else
            {
                AppendLog("⚠️ Keine Daten für WAV-Datei vorhanden.");
            }
        }

        private void UpdateTimer(object? sender, ElapsedEventArgs e)
        {
            // Counts 192000 samples per second, the same rate written into the WAV header, so
            // 384000 samples gives 2 s and is shown as 00:02.
            double seconds = SamplesReceived / 192000.0;
            TimeSpan ts = TimeSpan.FromSeconds(seconds);

            MainThread.BeginInvokeOnMainThread(() =>
            {
                TimerLabel.Text = $"Aufnahmezeit: {ts:mm\\:ss}";
            });
        }

        private void SaveAsWav(string path, byte[] audioData, int sampleRate)
        {
            // Two bytes per sample, so 192000 Hz gives 384000 bytes per second.
            int byteRate = sampleRate * 2; // 16-bit Mono
            // The RIFF size covers everything after its own 8-byte header: 4 bytes for "WAVE", 24
            // for the fmt chunk and 8 for the data header, which makes 36, plus the audio bytes.
            int fileSize = audioData.Length + 36;

            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (BinaryWriter writer = new BinaryWriter(fs))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(fileSize);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16); // PCM Header Länge
                writer.Write((short)1); // PCM Format
                writer.Write((short)1); // 1 Kanal (Mono)
                writer.Write(sampleRate);
                writer.Write(byteRate);
                writer.Write((short)2); // Block Align (2 Byte pro Sample)
                writer.Write((short)16); // Bits per Sample
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(audioData.Length);
                writer.Write(audioData);
            }
        }
    }
}
