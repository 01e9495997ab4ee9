/*
 * Makes the USB service, resolved through DependencyService, re-scan for its device whenever the
 * activity resumes or Android broadcasts a USB attach. Both paths call ForceRecheck, and the
 * null-conditional call skips the re-scan when no service is registered.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.OS;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Hosting;
using SonicMateMobileTest.Services;

namespace SonicMateMobileTest
{
    /// <summary>
    /// Listing these configuration changes keeps Android from recreating the activity on rotation,
    /// density or UI-mode changes, and SingleTop reuses an instance already on top.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme",
     MainLauncher = true,
     LaunchMode = LaunchMode.SingleTop,
     ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density,
     ScreenOrientation = ScreenOrientation.Portrait,
     Exported = true)]
    public class MainActivity : MauiAppCompatActivity
    {
        protected override void OnResume()
        {
            base.OnResume();

            var usbService = DependencyService.Get<IUSBSonicSenseHead>();
            usbService?.ForceRecheck();
        }
    }
    /// <summary>
    /// Exported so the system can deliver the attach broadcast; the metadata names the resource
    /// Android reads alongside that action.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new[] { Android.Hardware.Usb.UsbManager.ActionUsbDeviceAttached })]
    [MetaData(Android.Hardware.Usb.UsbManager.ActionUsbDeviceAttached, Resource = "@xml/device_filter")]
    public class UsbAttachReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            var usbService = DependencyService.Get<IUSBSonicSenseHead>();
            usbService?.ForceRecheck();
        }
    }
}
