// Stand-in for Android's USB host API (Android.Hardware.Usb): the devices plugged into the host, their permission,
// and connections that pass each transfer on to the peripheral on the far end of the cable.
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Hardware.Usb
{
    public enum UsbClass { Comm = 2, CdcData = 10 }

    public enum UsbAddressing { Out = 0, XferBulk = 2, XferInterrupt = 3, In = 128 }

    /// <summary>The device on the far end of the cable.</summary>
    public interface IUsbPeripheral
    {
        int VendorId { get; }
        int ProductId { get; }
        UsbInterface[] Interfaces { get; }
        int ControlTransfer(int requestType, int request, int value, int index, byte[]? buffer, int length);
        int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int length, int timeout);
    }

    public class UsbEndpoint : Java.Lang.Object
    {
        readonly int address;

        internal UsbEndpoint(int address, UsbAddressing type) { this.address = address; Type = type; }

        public UsbAddressing Type { get; }

        public UsbAddressing Direction => (UsbAddressing)(address & (int)UsbAddressing.In);
    }

    public class UsbInterface : Java.Lang.Object
    {
        readonly UsbEndpoint[] endpoints;

        internal UsbInterface(UsbClass interfaceClass, params UsbEndpoint[] endpoints) { InterfaceClass = interfaceClass; this.endpoints = endpoints; }

        public UsbClass InterfaceClass { get; }

        public int EndpointCount => endpoints.Length;

        public UsbEndpoint GetEndpoint(int index) => endpoints[index];
    }

    public class UsbDevice : Java.Lang.Object
    {
        internal UsbDevice(string deviceName, IUsbPeripheral peripheral) { DeviceName = deviceName; Peripheral = peripheral; }

        internal IUsbPeripheral Peripheral { get; }

        internal bool Unplugged { get; set; }

        public string DeviceName { get; }

        public int VendorId => Peripheral.VendorId;

        public int ProductId => Peripheral.ProductId;

        public int InterfaceCount => Peripheral.Interfaces.Length;

        public UsbInterface GetInterface(int index) => Peripheral.Interfaces[index];
    }

    public class UsbDeviceConnection : Java.Lang.Object
    {
        readonly UsbDevice device;
        bool closed;

        internal UsbDeviceConnection(UsbDevice device) { this.device = device; }

        bool Gone => closed || device.Unplugged;

        /// <summary>
        /// The interface and the force flag are ignored, so any claim succeeds while the connection
        /// is open and the device plugged; on Android force detaches a kernel driver, and a claim
        /// can fail.
        /// </summary>
        public bool ClaimInterface(UsbInterface? intf, bool force) => !Gone;

        /// <summary>
        /// The timeout is not passed on and the peripheral answers at once, whereas an Android
        /// control transfer can give -1 when its timeout runs out.
        /// </summary>
        public int ControlTransfer(UsbAddressing requestType, int request, int value, int index, byte[]? buffer, int length, int timeout) =>
            Gone ? -1 : device.Peripheral.ControlTransfer((int)requestType, request, value, index, buffer, length);

        public int BulkTransfer(UsbEndpoint? endpoint, byte[]? buffer, int length, int timeout) =>
            Gone ? -1 : device.Peripheral.BulkTransfer(endpoint!, buffer!, length, timeout);

        public void Close() => closed = true;
    }

    public class UsbManager : Java.Lang.Object
    {
        public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
        public const string ExtraDevice = "device";
        public const string ExtraPermissionGranted = "permission";

        readonly Dictionary<string, UsbDevice> devices = new();
        readonly HashSet<UsbDevice> permitted = new();
        int nextAddress = 2;

        public IDictionary<string, UsbDevice> DeviceList
        {
            get { lock (devices) return new Dictionary<string, UsbDevice>(devices); }
        }

        public bool HasPermission(UsbDevice? device)
        {
            lock (devices) return permitted.Contains(device!);
        }

        /// <summary>The permission dialog, answered "allow" once the main looper has done the work before it.</summary>
        public void RequestPermission(UsbDevice? device, PendingIntent? pendingIntent) => Looper.MainLooper.Post(_ =>
        {
            lock (devices) permitted.Add(device!);
            Android.App.Application.Context.SendBroadcast(new Intent(pendingIntent!.Intent.Action).PutExtra(ExtraDevice, device).PutExtra(ExtraPermissionGranted, true));
        }, null);

        public UsbDeviceConnection? OpenDevice(UsbDevice? device) => HasPermission(device) ? new UsbDeviceConnection(device!) : null;

        /// <summary>The cable is plugged in.</summary>
        internal UsbDevice Attach(IUsbPeripheral peripheral)
        {
            var device = new UsbDevice($"/dev/bus/usb/001/{nextAddress++:D3}", peripheral);
            lock (devices) devices[device.DeviceName] = device;
            Android.App.Application.Context.SendBroadcast(new Intent(ActionUsbDeviceAttached).PutExtra(ExtraDevice, device));
            return device;
        }

        /// <summary>The cable is pulled out: the device is gone and its permission with it.</summary>
        internal void Detach(UsbDevice device)
        {
            device.Unplugged = true;
            lock (devices)
            {
                devices.Remove(device.DeviceName);
                permitted.Remove(device);
            }
            Android.App.Application.Context.SendBroadcast(new Intent(ActionUsbDeviceDetached).PutExtra(ExtraDevice, device));
        }
    }
}
