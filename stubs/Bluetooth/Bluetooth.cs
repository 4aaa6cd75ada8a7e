// Stand-in for 32feet.NET (not served), no radio: its devices are simulated phones over loopback TCP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Stubs.Radio;

namespace InTheHand.Net
{
    /// <summary>
    /// This stub's address holds no value, so Connect matches phones by object reference. In
    /// 32feet.NET, an address wraps a 48-bit value and addresses compare by that value.
    /// </summary>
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

        /// <summary>
        /// The stub lists the simulated phones now in range instead of searching over the radio as
        /// 32feet.NET does. A phone sent away is left out.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices() => SimulatedPhone.InRange();

        /// <summary>
        /// The stub links to the phone over a loopback TCP socket, not an RFCOMM channel, and hands
        /// the other end to the phone's Accept. A phone out of range gives a SocketException with
        /// HostUnreachable.
        /// </summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            var phone = SimulatedPhone.InRange().FirstOrDefault(p => p.DeviceAddress == address)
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

namespace Stubs.Radio
{
    public class SimulatedPhone : BluetoothDeviceInfo
    {
        private static readonly List<SimulatedPhone> Phones = new List<SimulatedPhone>();

        private readonly byte[] _ownerCard;
        private readonly List<TcpClient> _links = new List<TcpClient>();
        private readonly List<PhoneCall> _calls = new List<PhoneCall>();
        private int _nextIndex = 1;
        private volatile bool _inRange = true;

        public SimulatedPhone(string name, string ownerCard)
        {
            DeviceName = name;
            DeviceAddress = new BluetoothAddress();
            _ownerCard = Encoding.UTF8.GetBytes(ownerCard);
            lock (Phones) Phones.Add(this);
        }

        public string Tones { get; private set; } = "";

        internal static SimulatedPhone[] InRange()
        {
            lock (Phones) return Phones.Where(p => p._inRange).ToArray();
        }

        public void Ring(string number, string name = null)
        {
            lock (_calls) _calls.Add(new PhoneCall { Index = _nextIndex++, Status = 4, Number = number, Name = name });
        }

        public void Away()
        {
            _inRange = false;
            lock (_links) _links.ForEach(l => l.Close());
        }

        public void Back() => _inRange = true;

        internal void Accept(TcpClient link, Guid service)
        {
            lock (_links) _links.Add(link);
            var stream = link.GetStream();
            Task.Run(() =>
            {
                if (service == BluetoothService.HandsfreeAudioGateway) ServeHandsfree(stream);
                else ServePhonebook(stream);
            });
        }

        private void ServeHandsfree(NetworkStream stream)
        {
            var command = "";
            for (int c; (c = stream.ReadByte()) >= 0; command = c == '\r' ? "" : command + (char)c)
            {
                if (c != '\r') continue;
                var reply = Encoding.ASCII.GetBytes(Answer(command.Trim()));
                stream.Write(reply, 0, reply.Length);
            }
        }

        private string Answer(string command)
        {
            lock (_calls)
            {
                var active = _calls.FirstOrDefault(c => c.Status == 0);
                var incoming = _calls.FirstOrDefault(c => c.Status == 4);
                if (command == "AT+CLCC")
                    return string.Concat(_calls.Select(c => $"\r\n+CLCC: {c.Index},{(c.Outgoing ? 0 : 1)},{c.Status},0,0,\"{c.Number}\",129{(c.Name == null ? "" : $",\"{c.Name}\"")}\r\n")) + "\r\nOK\r\n";
                if (command.StartsWith("ATD") && command.EndsWith(";"))
                    _calls.Add(new PhoneCall { Index = _nextIndex++, Outgoing = true, Number = command.Substring(3, command.Length - 4) });
                else if (command == "ATA" && incoming != null)
                    incoming.Status = 0;
                else if (command == "AT+CHUP" && _calls.Count > 0)
                    _calls.RemoveAt(0);
                else if (command == "AT+CHLD=2")
                    _calls.Where(c => c.Status <= 1).ToList().ForEach(c => c.Status = 1 - c.Status);
                else if (command.StartsWith("AT+VTS=") && active != null)
                    Tones += command.Substring(7);
                else if (!new[] { "AT+BRSF=", "AT+CIND", "AT+CMER=" }.Any(command.StartsWith))
                    return "\r\nERROR\r\n";
                return "\r\nOK\r\n";
            }
        }

        private void ServePhonebook(NetworkStream stream)
        {
            var reader = new System.IO.BinaryReader(stream);
            var body = new byte[0];
            while (true)
            {
                var opcode = reader.ReadByte();
                var packet = reader.ReadBytes((reader.ReadByte() << 8 | reader.ReadByte()) - 3);

                var reply = Frame(0xA0, opcode == 0x80 ? new byte[] { 0x10, 0, 0x10, 0, 0xCB, 0, 0, 0, 1 } : new byte[0]);
                if (opcode == 0x83)
                {
                    // The owner card in 64-byte parts; other cards: Not Found.
                    if (packet.Length > 8 && packet[5] == 0x01)
                        body = Encoding.BigEndianUnicode.GetString(packet, 8, (packet[6] << 8 | packet[7]) - 5) == "telecom/pb/0.vcf" ? _ownerCard : new byte[0];
                    var part = body.Take(64).ToArray();
                    body = body.Skip(64).ToArray();
                    reply = part.Length == 0 ? Frame(0xC4, part) : Frame(body.Length > 0 ? 0x90 : 0xA0, Frame(body.Length > 0 ? 0x48 : 0x49, part));
                }

                stream.Write(reply, 0, reply.Length);
            }
        }

        private static byte[] Frame(int code, byte[] data)
        {
            return new[] { (byte)code, (byte)((data.Length + 3) >> 8), (byte)(data.Length + 3) }.Concat(data).ToArray();
        }

        private class PhoneCall
        {
            public int Index, Status;
            public bool Outgoing;
            public string Number, Name;
        }
    }
}
