#if ANDROID
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using Android.Runtime;
using SonicMateMobileTest.Services;
using SonicMateMobileTest.Platforms.Android.UsbSonicSenseHead;
using Microsoft.Maui.ApplicationModel;

namespace SonicMateMobileTest.Services
{
    public class UsbDeviceEventArgs : EventArgs
    {
        public object Device { get; set; }
    }

    public class UsbDataReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; set; }
    }
}

namespace SonicMateMobileTest.Platforms.Android.UsbSonicSenseHead
{
    public class UsbSonicSenseHead : Java.Lang.Object, SonicMateMobileTest.Services.IUSBSonicSenseHead
    {
        public event EventHandler<UsbDeviceEventArgs> UsbDeviceAttached;
        public event EventHandler<UsbDeviceEventArgs> UsbDeviceDetached;
        public event EventHandler<UsbDataReceivedEventArgs> UsbDataReceived;

        private readonly List<byte> decodeBuffer = new();
        private MemoryStream _recordingBuffer = new MemoryStream();
        private bool _readLoopRunning = false;
        private bool _permissionRequested = false;
        private const int HEADER_SIZE = 11;


        private const int VendorId = 12346;
        private const int ProductId = 4097;

        private UsbManager? _usbManager;
        private UsbDevice? _usbDevice;
        private UsbDeviceConnection? _connection;
        private UsbEndpoint? _inEndpoint;
        private UsbEndpoint? _outEndpoint;
        private CancellationTokenSource? _cts;
        private CancellationTokenSource? _readCts;
        private BroadcastReceiver? _usbReceiver;
        private PendingIntent? _permissionIntent;

        private const string ACTION_USB_PERMISSION = "com.example.USB_PERMISSION";

        private bool _usbReady = false;
        private bool _isRecording = false;
        public int Address { get; }

        private const int FRAME_PAYLOAD_SIZE = 2048;
        private const int FRAME_TOTAL_SIZE = 2057;
        private const uint MAGIC = 2864434397;
        public UsbSonicSenseHead()
        {
            _usbManager = (UsbManager)global::Android.App.Application.Context.GetSystemService(Context.UsbService);
            _permissionIntent = PendingIntent.GetBroadcast(global::Android.App.Application.Context, 0, new Intent(ACTION_USB_PERMISSION), PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
        }

        public void StartMonitoring()
        {
            if (_usbReceiver != null)
            {
                try { global::Android.App.Application.Context.UnregisterReceiver(_usbReceiver); } catch { }
                _usbReceiver = null;
            }

            var filter = new IntentFilter();
            filter.AddAction(UsbManager.ActionUsbDeviceAttached);
            filter.AddAction(UsbManager.ActionUsbDeviceDetached);
            filter.AddAction(ACTION_USB_PERMISSION);

            _usbReceiver = new UsbBroadcastReceiver(this);

            global::Android.App.Application.Context.RegisterReceiver(_usbReceiver, filter, ReceiverFlags.NotExported);

            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            Task.Run(() => MonitorDevices(_cts.Token));
        }

        private async Task MonitorDevices(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                CheckAndOpenExistingDevice();
                await Task.Delay(1000, token);
            }
        }

        private void CheckAndOpenExistingDevice()
        {
            lock (this)
            {
                if (_usbDevice != null && _connection != null && _usbReady)
                {
                    return;
                }

                foreach (UsbDevice d in _usbManager.DeviceList.Values)
                {
                    if (d.VendorId == VendorId && d.ProductId == ProductId)
                    {
                        if (_usbManager.HasPermission(d))
                        {
                            OpenDevice(d);
                            return;
                        }
                        else if (!_permissionRequested)
                        {
                            _permissionRequested = true;
                            RequestPermission(d);
                            return;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

        public void StopMonitoring()
        {
            _cts?.Cancel();
            _readCts?.Cancel();
            _usbReady = false;
            _isRecording = false;
            lock (_recordingBuffer)
            {
                _recordingBuffer.Dispose();
                _recordingBuffer = new MemoryStream();
            }
            _connection?.Close();
            _connection = null;
            _usbDevice = null;
            _permissionRequested = false;

            if (_usbReceiver != null)
            {
                try
                {
                    global::Android.App.Application.Context.UnregisterReceiver(_usbReceiver);
                }
                catch { }
                _usbReceiver = null;
            }
        }

        public void ForceRecheck()
        {
            CheckAndOpenExistingDevice();
        }

        public void StartRecording()
        {
            int attempts = 50; 
            while (!_usbReady && attempts-- > 0)
            {
                Thread.Sleep(100);
            }

            if (!_usbReady)
            {
                StartMonitoring();
                return;
            }

            lock (decodeBuffer)
            {
                decodeBuffer.Clear();
            }

            lock (_recordingBuffer)
            {
                _recordingBuffer.Dispose();
                _recordingBuffer = new MemoryStream();
            }

            // Только после этого включаем запись
            _isRecording = true;
        }


        public byte[] StopRecording()
        {
            _isRecording = false;

            lock (_recordingBuffer)
            {
                return _recordingBuffer.ToArray();
            }
        }



        private void RequestPermission(UsbDevice device)
        {
            if (!_usbManager.HasPermission(device))
                _usbManager.RequestPermission(device, _permissionIntent);
            else
                OpenDevice(device);
        }

        private void OpenDevice(UsbDevice device)
        {
            _usbReady = false;

            _usbDevice = device;
            _connection = _usbManager.OpenDevice(device);

            if (_connection == null)
                return;

            // Находим CDC Data интерфейс
            UsbInterface selectedInterface = null;
            _inEndpoint = null;
            _outEndpoint = null;

            for (int i = 0; i < device.InterfaceCount; i++)
            {
                var iface = device.GetInterface(i);

                if (iface.InterfaceClass == UsbClass.CdcData)
                {
                    for (int j = 0; j < iface.EndpointCount; j++)
                    {
                        var ep = iface.GetEndpoint(j);
                        if (ep.Type == UsbAddressing.XferBulk)
                        {
                            if (ep.Direction == UsbAddressing.In) _inEndpoint = ep;
                            if (ep.Direction == UsbAddressing.Out) _outEndpoint = ep;

                            selectedInterface = iface;
                        }
                    }
                }
            }

            if (selectedInterface == null || _inEndpoint == null)
            {
                _connection?.Close(); _connection = null;
                return;
            }

            // Захватываем интерфейс
            bool claimed = _connection.ClaimInterface(selectedInterface, true);

            if (!claimed)
            {
                _connection?.Close(); _connection = null;
                return;
            }

            SetControlLineState(true, true);

            SetLineCoding(115200, 1, 0, 8);

            // Запускаем асинхронный чтение
            CancellationToken token;
            lock (this)
            {
                _readCts?.Cancel();
                _readCts = new CancellationTokenSource();
                token = _readCts.Token;
            }
            Task.Run(async () =>
            {
                await ReadDataLoop(token);
            });
            UsbDeviceAttached?.Invoke(this, new UsbDeviceEventArgs { Device = device });
        }

        private async Task ReadDataLoop(CancellationToken token)
        {
            byte[] readBuffer = new byte[4096];
            List<byte> decodeBuffer = new List<byte>();

            int totalSamples = 0;
            int guiUpdateCounter = 0;

            _usbReady = true;

            while (!token.IsCancellationRequested)
            {
                int numBytesRead = _connection?.BulkTransfer(_inEndpoint, readBuffer, readBuffer.Length, 100) ?? -1;
                if (numBytesRead <= 0)
                {
                    await Task.Delay(1);
                    continue;
                }

                // Скопировать в локальный массив перед использованием
                byte[] localBuffer = new byte[numBytesRead];
                Array.Copy(readBuffer, 0, localBuffer, 0, numBytesRead);
                UsbDataReceived?.Invoke(this, new UsbDataReceivedEventArgs { Data = localBuffer });

                decodeBuffer.AddRange(localBuffer);

                while (decodeBuffer.Count >= 2)
                {
                    var sample = BitConverter.ToInt16(decodeBuffer.ToArray(), 0);
                    decodeBuffer.RemoveRange(0, 2);

                    if (_isRecording)
                    {
                        lock (_recordingBuffer)
                        {
                            _recordingBuffer.WriteByte((byte)(sample & 0xFF));
                            _recordingBuffer.WriteByte((byte)((sample >> 8) & 0xFF));

                            totalSamples++;
                            guiUpdateCounter++;

                            if (guiUpdateCounter >= 100)
                            {
                                guiUpdateCounter = 0;
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    if (MainPage.Instance != null)
                                        MainPage.Instance.SamplesReceived = totalSamples;
                                });
                            }
                        }
                    }
                }
            }
        }





        private void SetControlLineState(bool rts, bool dtr)
        {
            int value = (rts ? 0x02 : 0x00) | (dtr ? 0x01 : 0x00);
            _connection.ControlTransfer(
                (UsbAddressing)0x21,
                0x22,
                value,
                0,
                null,
                0,
                1000
            );
        }

        private void SetLineCoding(int baud, byte stopBits, byte parity, byte dataBits)
        {
            byte[] data = new byte[7];
            data[0] = (byte)(baud & 0xFF);
            data[1] = (byte)((baud >> 8) & 0xFF);
            data[2] = (byte)((baud >> 16) & 0xFF);
            data[3] = (byte)((baud >> 24) & 0xFF);
            data[4] = stopBits;
            data[5] = parity;
            data[6] = dataBits;

            _connection.ControlTransfer(
                (UsbAddressing)0x21,
                0x20,
                0,
                0,
                data,
                7,
                1000
            );
        }


        public bool IsUsbReady() => _usbReady;


        public void SendData(byte[] data)
        {
            if (_connection != null && _outEndpoint != null)
            {
                _connection.BulkTransfer(_outEndpoint, data, data.Length, 1000);
            }
        }

        private void CloseDevice()
        {
            _readCts?.Cancel();

            _connection?.Close();
            _connection = null;
            _usbDevice = null;
            _usbReady = false;

            _permissionRequested = false;
        }

        private class UsbBroadcastReceiver : BroadcastReceiver
        {
            private UsbSonicSenseHead _service;
            public UsbBroadcastReceiver(UsbSonicSenseHead service) { _service = service; }

            public override void OnReceive(Context context, Intent intent)
            {
                UsbDevice device = (UsbDevice)intent.GetParcelableExtra(UsbManager.ExtraDevice);
                if (device == null) return;

                if (intent.Action == UsbManager.ActionUsbDeviceAttached)
                {
                    if (device.VendorId == VendorId && device.ProductId == ProductId)
                    {
                        _service.CheckAndOpenExistingDevice();
                    }
                }
                else if (intent.Action == ACTION_USB_PERMISSION)
                {
                    _service._permissionRequested = false;

                    bool granted = intent.GetBooleanExtra(UsbManager.ExtraPermissionGranted, false);
                    if (granted || _service._usbManager.HasPermission(device))
                    {
                        _service.OpenDevice(device);
                    }
                    else
                    {
                        return;
                    }
                }
                else if (intent.Action == UsbManager.ActionUsbDeviceDetached)
                {
                    if (device.VendorId == VendorId && device.ProductId == ProductId)
                    {
                        _service.CloseDevice();
                        _service.UsbDeviceDetached?.Invoke(_service, new UsbDeviceEventArgs { Device = device });

                        Task.Run(async () =>
                        {
                            await Task.Delay(500);
                            _service.CheckAndOpenExistingDevice();
                        });
                    }
                }
            }
        }
    }
}
#endif // ANDROID
