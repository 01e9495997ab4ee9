/*
 * Creates the application with the injected USB service, keeps it in the static usbService field
 * that MainPage reads, and registers it as a DependencyService singleton. It also subscribes to
 * the service's attach and detach events so that each one becomes a log line on the main page.
 */
using SonicMateMobileTest.Platforms.Android.UsbSonicSenseHead;
using SonicMateMobileTest.Services;

namespace SonicMateMobileTest
{
    public partial class App : Application
    {
        public static IUSBSonicSenseHead? usbService;

        public static MainPage? MainPageInstance { get; private set; }

        public App(IUSBSonicSenseHead UsbService)
        {
            InitializeComponent();

            MainPageInstance?.AppendLog("== in APP contructor == \n");
            usbService = UsbService;
            if (usbService != null)
            {
                usbService.UsbDeviceAttached += UsbService_UsbDeviceAttached;
                usbService.UsbDeviceDetached += UsbService_UsbDeviceDetached;
                DependencyService.RegisterSingleton(usbService);
            }

            // MainPageInstance is assigned only here, so the log call above and any USB event that
            // fires before this point are dropped by the null-conditional calls.
            var page = new MainPage();
            MainPageInstance = page;
            MainPage = page;
        }

        void UsbService_UsbDeviceDetached(object? sender, UsbDeviceEventArgs e)
        {
            if (e.Device is Android.Hardware.Usb.UsbDevice device)
            {
                MainPageInstance?.AppendLog($"🔌 USB-Gerät entbunden: {device.DeviceName}");
            }
        }

        void UsbService_UsbDeviceAttached(object? sender, UsbDeviceEventArgs e)
        {
            if (e.Device is Android.Hardware.Usb.UsbDevice device)
            {
                MainPageInstance?.AppendLog($"🔌 USB-Gerät verbunden: {device.DeviceName}");
            }
        }
    }
}
