// Stand-in for 32feet.NET (InTheHand.Net), which is not served: there is no radio here. The devices
// found are the simulated phones in range, and each link is a loopback TCP socket pair to one of them.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Stubs.Radio;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid HandsfreeAudioGateway = new Guid("0000111F-0000-1000-8000-00805F9B34FB");
        public static readonly Guid PhonebookAccessPse = new Guid("0000112F-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothAddress DeviceAddress { get; internal set; }
        public string DeviceName { get; internal set; }
    }

    public class BluetoothClient : IDisposable
    {
        private TcpClient _link;

        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            return SimulatedPhone.InRange().Select(p => new BluetoothDeviceInfo { DeviceAddress = p.Address, DeviceName = p.Name }).ToArray();
        }

        public void Connect(BluetoothAddress address, Guid service)
        {
            var phone = SimulatedPhone.InRange().FirstOrDefault(p => p.Address == address)
                ?? throw new SocketException((int)SocketError.HostUnreachable);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _link = new TcpClient();
            _link.Connect((IPEndPoint)listener.LocalEndpoint);
            phone.Accept(listener.AcceptTcpClient(), service);
            listener.Stop();
        }

        public NetworkStream GetStream() => _link.GetStream();

        public void Dispose() => _link?.Close();
    }
}
