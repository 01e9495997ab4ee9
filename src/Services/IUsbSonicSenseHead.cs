/*
 * Contract for a USB device service: subscribe to attach, detach and data events, start
 * monitoring, then bracket captures with StartRecording and StopRecording, which returns the
 * captured bytes.
 */
using System;
namespace SonicMateMobileTest.Services
{
    public interface IUSBSonicSenseHead
    {
        event EventHandler<UsbDeviceEventArgs> UsbDeviceAttached;
        event EventHandler<UsbDeviceEventArgs> UsbDeviceDetached;
        event EventHandler<UsbDataReceivedEventArgs> UsbDataReceived;

        void StartMonitoring();
        void StopMonitoring();

        void SendData(byte[] data);

        void StartRecording();
        byte[] StopRecording();

        bool IsUsbReady();
        void ForceRecheck(); 
    }
}
