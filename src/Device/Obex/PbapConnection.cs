/*
 * Reads the phone's phonebook over OBEX on the PBAP service. CreateByDeviceName connects by name
 * and sends CONNECT with the target, and it keeps the ConnectionId header from the reply.
 * GetAllOwnerVCardsAsync then fetches each owner card with GET, in as many parts as the phone
 * sends. Dispose sends DISCONNECT. Each request writes one packet and blocks for the reply on the
 * single stream, with a five-second read timeout, so the async method runs them on the thread
 * pool.
 */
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
        private static readonly byte[] PbapTarget =
            { 0x79, 0x61, 0x35, 0xF0, 0xF0, 0xC5, 0x11, 0xD8, 0x09, 0x66, 0x08, 0x00, 0x20, 0x0C, 0x9A, 0x66 };

        private readonly BluetoothClient _client;
        private readonly BinaryReader _reader;
        /// <summary>
        /// This holds the whole ConnectionId header (id byte plus four bytes) as Headers returns
        /// it, so it can be put in front of a request unchanged.
        /// </summary>
        private byte[] _connectionId;

        private PbapConnection(BluetoothClient client)
        {
            _client = client;
            _reader = new BinaryReader(client.GetStream());
            _reader.BaseStream.ReadTimeout = 5000;
        }

        public static PbapConnection CreateByDeviceName(string deviceName)
        {
            var connection = new PbapConnection(
                HFP.HfpConnection.ConnectByDeviceName(deviceName, BluetoothService.PhonebookAccessPse));

            // CONNECT to the PBAP Target; its ConnectionId goes with each request.
            var response = connection.Request(0x80, new byte[] { 0x10, 0x00, 0x10, 0x00 }.Concat(Frame(0x46, PbapTarget)));
            // A CONNECT reply has opcode, length, version, flags and a two-byte maximum packet
            // length before its headers, so they start at offset 7. Without a ConnectionId (0xCB)
            // header the link is refused and the exception names the reply code.
            connection._connectionId = Headers(response, 7).FirstOrDefault(h => h[0] == 0xCB)
                ?? throw new IOException($"The phone refused PBAP: 0x{response[0]:X2}");
            return connection;
        }

        public Task<string> GetAllOwnerVCardsAsync()
        {
            return Task.Run(() =>
            {
                var cards = "";
                // Both paths are tried in turn. Each card that ends with Success (0xA0) is
                // appended, and any other reply code skips that path without error.
                foreach (var card in new[] { "telecom/pb/0.vcf", "SIM1/telecom/pb/0.vcf" })
                {
                    var body = new List<byte>();
                    var request = _connectionId
                        .Concat(Frame(0x01, Encoding.BigEndianUnicode.GetBytes(card + "\0")))
                        .Concat(Frame(0x42, Encoding.ASCII.GetBytes("x-bt/vcard\0")));
                    byte[] response;
                    do
                    {
                        response = Request(0x83, request);
                        // Data comes from the Body (0x48) and End-of-Body (0x49) headers, each
                        // past its three bytes of id and length.
                        body.AddRange(Headers(response, 3).Where(h => h[0] == 0x48 || h[0] == 0x49).SelectMany(h => h.Skip(3)));
                        // Follow-up GETs for the same card carry only the connection id.
                        request = _connectionId;
                    }
                    while (response[0] == 0x90);

                    if (response[0] == 0xA0) cards += Encoding.UTF8.GetString(body.ToArray());
                }

                return cards;
            });
        }

        private byte[] Request(byte opcode, IEnumerable<byte> data)
        {
            var packet = Frame(opcode, data);
            _reader.BaseStream.Write(packet, 0, packet.Length);
            // The reply's opcode and two-byte length are read in argument order, then length minus
            // 3 bytes follow. The reply is framed again so that response[0] is its code and its
            // headers start at offset 3.
            return Frame(_reader.ReadByte(), _reader.ReadBytes((_reader.ReadByte() << 8 | _reader.ReadByte()) - 3));
        }

        // A packet, like a text or bytes header: code, two-byte length, data.
        private static byte[] Frame(byte code, IEnumerable<byte> data)
        {
            var bytes = data.ToArray();
            // The length counts the three leading bytes. For example, 4 data bytes give 7, sent as
            // 0x00 0x07.
            return new[] { code, (byte)((bytes.Length + 3) >> 8), (byte)(bytes.Length + 3) }.Concat(bytes).ToArray();
        }

        private static IEnumerable<byte[]> Headers(byte[] packet, int offset)
        {
            // By an id's high bits: a length follows, or 1 or 4 bytes.
            for (int i = offset, size; i < packet.Length; i += size)
            {
                // An id of 0xC0 or above has a four-byte value (5 bytes in all), and one from 0x80
                // has a single byte (2 in all). Below 0x80, the next two bytes give the whole
                // length. For example, 0x48 0x00 0x43 is a 67-byte Body header holding 64 data
                // bytes.
                size = packet[i] >= 0xC0 ? 5 : packet[i] >= 0x80 ? 2 : packet[i + 1] << 8 | packet[i + 2];
                yield return packet.Skip(i).Take(size).ToArray();
            }
        }

        public void Dispose()
        {
            try
            {
                // DISCONNECT carries the connection id. The client is closed even if this request
                // fails or times out.
                Request(0x81, _connectionId);
            }
            finally
            {
                _client.Dispose();
            }
        }
    }
}
