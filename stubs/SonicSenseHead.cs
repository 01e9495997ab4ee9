// Stand-in for the SonicSense head, the USB CDC measuring head: once DTR is set, its bulk IN endpoint streams the
// raw 16-bit mono PCM it was given, again and again, paced at 192000 samples a second.
using System.Diagnostics;
using Android.Hardware.Usb;

namespace SonicMateMobileTest.Host
{
    public class SonicSenseHead : IUsbPeripheral
    {
        const int SampleRate = 192000;
        const int SetControlLineState = 0x22;

        readonly byte[] pcm;
        readonly UsbEndpoint bulkIn = new(0x81, UsbAddressing.XferBulk);
        readonly UsbEndpoint bulkOut = new(0x01, UsbAddressing.XferBulk);
        readonly Stopwatch streaming = new();
        long sent;

        public SonicSenseHead(byte[] pcm)
        {
            this.pcm = pcm;
            Interfaces = [new UsbInterface(UsbClass.Comm, new UsbEndpoint(0x82, UsbAddressing.XferInterrupt)), new UsbInterface(UsbClass.CdcData, bulkIn, bulkOut)];
        }

        public int VendorId => 12346;

        public int ProductId => 4097;

        public UsbInterface[] Interfaces { get; }

        /// <summary>What the OUT endpoint took.</summary>
        public List<byte> Received { get; } = new();

        public int ControlTransfer(int requestType, int request, int value, int index, byte[]? buffer, int length)
        {
            lock (streaming)
            {
                if (request == SetControlLineState && (value & 1) == 0)
                    streaming.Reset();
                else if (request == SetControlLineState && !streaming.IsRunning)
                {
                    sent = 0;
                    streaming.Start();
                }
            }
            return length;
        }

        public int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int length, int timeout)
        {
            if (endpoint == bulkOut)
            {
                lock (Received) Received.AddRange(buffer.Take(length));
                return length;
            }
            // A timeout of 0 gives -1 at once when no samples are due, whereas Android's
            // UsbDeviceConnection.BulkTransfer treats 0 as waiting without limit.
            var deadline = Environment.TickCount64 + timeout;
            while (true)
            {
                lock (streaming)
                {
                    long due = streaming.Elapsed.Ticks * SampleRate / TimeSpan.TicksPerSecond * 2 - sent;
                    int count = (int)Math.Min(due, length & ~1);
                    if (count > 0)
                    {
                        for (int i = 0; i < count; i++)
                            buffer[i] = pcm[(sent + i) % pcm.Length];
                        sent += count;
                        return count;
                    }
                }
                if (Environment.TickCount64 >= deadline)
                    return -1;
                Thread.Sleep(1);
            }
        }
    }
}
