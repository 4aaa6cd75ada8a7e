/*
 * Runs the hands-free AT-command link to a phone found by name. EstablishAsync has to come first:
 * it starts the background reader that queues every non-empty line, then sends the setup commands.
 * Each command writes one line and drains that shared queue until OK, an error, a timeout or a
 * closed link, and keeps only lines carrying its own reply prefix. Because all commands read the
 * one queue, each must finish before the next is sent. The Sent and Received events expose the raw
 * traffic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Addin.Bluetooth.Device.HFP.Commands;
using Addin.Bluetooth.Device.HFP.EventArgs;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Nito.AsyncEx;

namespace Addin.Bluetooth.Device.HFP
{
    public class HfpConnection : IDisposable
    {
        private readonly BluetoothClient _client;
        private readonly AsyncProducerConsumerQueue<string> _lines = new AsyncProducerConsumerQueue<string>();

        private HfpConnection(BluetoothClient client) => _client = client;

        public event EventHandler<DataEventArgs> Sent;
        public event EventHandler<DataEventArgs> Received;

        public static HfpConnection CreateByDeviceName(string deviceName) =>
            new HfpConnection(ConnectByDeviceName(deviceName, BluetoothService.HandsfreeAudioGateway));

        /// <summary>
        /// The PBAP link uses this too. It connects to the first discovered device whose name
        /// matches exactly, and on any failure it disposes the client before rethrowing.
        /// </summary>
        internal static BluetoothClient ConnectByDeviceName(string deviceName, Guid service)
        {
            var client = new BluetoothClient();
            try
            {
                var device = client.DiscoverDevices().FirstOrDefault(d => d.DeviceName == deviceName)
                    ?? throw new IOException("Bluetooth device not found: " + deviceName);
                client.Connect(device.DeviceAddress, service);
            }
            catch
            {
                client.Dispose();
                throw;
            }

            return client;
        }

        public async Task EstablishAsync()
        {
            // The reader is started without awaiting, so it runs for the life of the link; it must
            // be running before the first command so that replies reach the queue.
            _ = ReadAsync();
            // Service-level setup; 38: three-way calling, caller id, call status.
            foreach (var command in new[] { "AT+BRSF=38", "AT+CIND=?", "AT+CIND?", "AT+CMER=3,0,0,1" })
                await SendAsync(command);
        }

        public Task DialAsync(string number) => SendAsync($"ATD{number};");
        /// <summary>
        /// Only the +CLCC lines of the reply are passed on; the OK is consumed here.
        /// </summary>
        public async Task<ClccCommand> GetCurrentCallsAsync() => new ClccCommand(await SendAsync("AT+CLCC"));
        public Task AnswerAsync() => SendAsync("ATA");
        public Task HangUpAsync() => SendAsync("AT+CHUP");
        public Task HoldAsync() => SendAsync("AT+CHLD=2");
        public Task UnholdAsync() => SendAsync("AT+CHLD=2");
        public Task SendDtmf(string symbol) => SendAsync("AT+VTS=" + symbol);

        private async Task<List<string>> SendAsync(string command)
        {
            var data = Encoding.ASCII.GetBytes(command + "\r");
            Sent?.Invoke(this, new DataEventArgs { Buffer = data });
            await _client.GetStream().WriteAsync(data, 0, data.Length);

            // Unsolicited lines (RING, +CIEV) are skipped.
            var prefix = command.StartsWith("AT+") ? command.Substring(2).Split('=', '?')[0] + ":" : "\r";
            var lines = new List<string>();
            try
            {
                // The five seconds cover the whole reply, not each line.
                using (var timeout = new CancellationTokenSource(5000))
                {
                    // This returns false once the reader has closed the queue and every line is
                    // taken, which leads to the IOException below.
                    while (await _lines.OutputAvailableAsync(timeout.Token))
                    {
                        var line = await _lines.DequeueAsync();
                        // Only a bare OK ends a command successfully; lines before it without the
                        // prefix are dropped.
                        if (line == "OK") return lines;
                        if (line == "ERROR" || line.StartsWith("+CME ERROR"))
                            throw new InvalidOperationException($"The phone refused {command}: {line}");
                        if (line.StartsWith(prefix)) lines.Add(line);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException($"The phone did not answer {command}");
            }

            throw new IOException("The link to the phone is closed");
        }

        private async Task ReadAsync()
        {
            var reader = new StreamReader(_client.GetStream(), Encoding.ASCII);
            try
            {
                for (string line; (line = await reader.ReadLineAsync()) != null;)
                {
                    if (line.Length == 0) continue;
                    Received?.Invoke(this, new DataEventArgs { Buffer = Encoding.ASCII.GetBytes(line) });
                    await _lines.EnqueueAsync(line);
                }
            }
            finally
            {
                // The queue is completed when the stream ends or a read throws, so a command that
                // is waiting stops at once instead of timing out.
                _lines.CompleteAdding();
            }
        }

        /// <summary>
        /// Closing the client also ends the background reader's stream.
        /// </summary>
        public void Dispose() => _client.Dispose();
    }
}
