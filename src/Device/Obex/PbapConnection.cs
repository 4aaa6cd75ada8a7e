using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace Addin.Bluetooth.Device.Obex
{
    public class PbapConnection : IDisposable
    {
        private const byte Get = 0x83, Continue = 0x90, ConnectionId = 0xCB;

        private static readonly byte[] PbapTarget =
            { 0x79, 0x61, 0x35, 0xF0, 0xF0, 0xC5, 0x11, 0xD8, 0x09, 0x66, 0x08, 0x00, 0x20, 0x0C, 0x9A, 0x66 };

        private readonly BluetoothClient _client;
        private readonly Stream _stream;
        private readonly BinaryReader _reader;
        private byte[] _connectionId;

        private PbapConnection(BluetoothClient client)
        {
            _client = client;
            _stream = client.GetStream();
            _stream.ReadTimeout = 5000;
            _reader = new BinaryReader(_stream);
        }

        public static PbapConnection CreateByDeviceName(string deviceName)
        {
            var connection = new PbapConnection(
                HFP.HfpConnection.ConnectByDeviceName(deviceName, BluetoothService.PhonebookAccessPse));

            // CONNECT: OBEX 1.0, no flags, packets up to 4 KB, and the PBAP Target header.
            var response = connection.Request(0x80, new byte[] { 0x10, 0x00, 0x10, 0x00 }.Concat(Frame(0x46, PbapTarget)));
            var id = Headers(response.Item2, 4).FirstOrDefault(h => h.Item1 == ConnectionId)
                ?? throw new IOException($"The phone refused the phonebook session (0x{response.Item1:X2})");
            connection._connectionId = new[] { ConnectionId }.Concat(id.Item2).ToArray();
            return connection;
        }

        public Task<string> GetAllOwnerVCardsAsync()
        {
            return Task.Run(() =>
            {
                var cards = new StringBuilder();
                foreach (var card in new[] { "telecom/pb/0.vcf", "SIM1/telecom/pb/0.vcf" })
                {
                    // GET with Name (0x01) and Type (0x42); Body (0x48) and End-of-Body (0x49) carry the card.
                    var body = new List<byte>();
                    var request = _connectionId
                        .Concat(Frame(0x01, Encoding.BigEndianUnicode.GetBytes(card + "\0")))
                        .Concat(Frame(0x42, Encoding.ASCII.GetBytes("x-bt/vcard\0")));
                    Tuple<byte, byte[]> response;
                    do
                    {
                        response = Request(Get, request);
                        body.AddRange(Headers(response.Item2, 0).Where(h => h.Item1 == 0x48 || h.Item1 == 0x49).SelectMany(h => h.Item2));
                        request = _connectionId;
                    }
                    while (response.Item1 == Continue);

                    if (response.Item1 == 0xA0) cards.Append(Encoding.UTF8.GetString(body.ToArray()));
                }

                return cards.ToString();
            });
        }

        private Tuple<byte, byte[]> Request(byte opcode, IEnumerable<byte> data)
        {
            var packet = Frame(opcode, data);
            _stream.Write(packet, 0, packet.Length);
            var code = _reader.ReadByte();
            return Tuple.Create(code, _reader.ReadBytes((_reader.ReadByte() << 8 | _reader.ReadByte()) - 3));
        }

        // A packet, like a header of text or bytes, is its code, its whole length in two bytes, then its data.
        private static byte[] Frame(byte code, IEnumerable<byte> data)
        {
            var bytes = data.ToArray();
            return new[] { code, (byte)((bytes.Length + 3) >> 8), (byte)(bytes.Length + 3) }.Concat(bytes).ToArray();
        }

        private static IEnumerable<Tuple<byte, byte[]>> Headers(byte[] data, int offset)
        {
            while (offset < data.Length)
            {
                // The two high bits of the id give the form: text or bytes with a length, one byte, or four bytes.
                var id = data[offset];
                var size = id >= 0xC0 ? 5 : id >= 0x80 ? 2 : data[offset + 1] << 8 | data[offset + 2];
                var start = id >= 0x80 ? 1 : 3;
                yield return Tuple.Create(id, data.Skip(offset + start).Take(size - start).ToArray());
                offset += size;
            }
        }

        public void Dispose()
        {
            try
            {
                Request(0x81, _connectionId);
            }
            finally
            {
                _client.Dispose();
            }
        }
    }
}
