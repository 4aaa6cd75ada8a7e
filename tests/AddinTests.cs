using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Addin.Bluetooth.Device;
using Addin.Bluetooth.Device.HFP.Commands;
using Addin.Bluetooth.Device.Utilities;
using Example;
using Xunit;

namespace Addin.Bluetooth.Tests
{
    public class AddinTests : IDisposable
    {
        private const string Call1 = "ready: True\n1: Connected Outgoind  <100> [Hangup, Hold]";
        private readonly Session _session = new Session(Guid.NewGuid().ToString());

        public void Dispose() => _session.Addin.Unload().Wait();

        private Task<string> Run(string line) => _session.RunAsync(line);

        private async Task Until(string line, string expected)
        {
            string output;
            for (var i = 0; (output = await Run(line)) != expected && i < 200; i++) await Task.Delay(50);
            Assert.Equal(expected, output);
        }

        private async Task ConnectAsync(string dial = null)
        {
            await _session.Addin.Load(_session.Cfg);
            await Until("calls", "ready: True");
            if (dial != null) Assert.Equal("call 1", await Run("dial " + dial));
        }

        [Fact]
        public async Task LoadAddsTheDeviceOnlyWhenEnabledAndReloadReplacesIt()
        {
            var host = _session.Host;
            await _session.Addin.Load(_session.Cfg.Replace("true", "false"));
            Assert.Empty(host.Devices);
            await _session.Addin.Load(_session.Cfg);
            var first = host.Devices.Single();
            await _session.Addin.Load("");
            Assert.Same(first, host.Devices.Single());
            await _session.Addin.Load(_session.Cfg.Replace(_session.Phone.Name, "Other"));
            Assert.NotSame(first, host.Devices.Single());
        }

        [Fact]
        public async Task UnloadRemovesTheDeviceAndDropsItsLink()
        {
            await ConnectAsync();
            var device = _session.Host.Devices[0];
            await _session.Addin.Unload();
            Assert.False(_session.Host.Devices.Any() || device.IsReady);
        }

        [Fact]
        public async Task ConfigControlSavesAndReloadsTheAddin()
        {
            var control = (ConfigControl)_session.Addin.CreateConfigControl();
            control.LoadConfig(_session.Cfg.Replace(_session.Phone.Name, "Old"));
            control.Controls.OfType<TextBox>().Single().Text = _session.Phone.Name;
            Assert.Equal(_session.Cfg, await control.SaveConfig());
            Assert.Equal(_session.Phone.Name, ((BluetoothDevice)_session.Host.Devices.Single()).DeviceName);
        }

        [Fact]
        public async Task ConnectSetsUpTheLinkAndLogsItsTraffic()
        {
            var log = new StringWriter();
            Trace.Listeners.Add(new TextWriterTraceListener(log));
            await ConnectAsync();
            Assert.Contains("Write: AT+CMER=3,0,0,1", log.ToString());
        }

        [Fact]
        public async Task OwnerCardGivesTheNameAndFirstNumber()
        {
            await ConnectAsync();
            await Until("owner", "owner: Alice Owner <+15550100>");
        }

        [Fact]
        public async Task IncomingCallIsListedAndClearedWhenThePhoneHasNone()
        {
            await ConnectAsync();
            _session.Phone.Ring("+15557777", " Bob ");
            await Until("calls", "ready: True\n1: ConnectingDest Incoming Bob <+15557777> [Hangup]");
            await Run("hangup");
            await Until("calls", "ready: True");
        }

        [Fact]
        public async Task DialReturnsTheNewCall()
        {
            await ConnectAsync("100");
            Assert.Equal(Call1, await Run("calls"));
        }

        [Fact]
        public async Task AnswerConnectsTheRingingCall()
        {
            await ConnectAsync();
            await Run("ring 100");
            Assert.Equal("done", await Run("answer"));
            await Until("calls", "ready: True\n1: Connected Incoming  <100> [Hangup, Hold]");
            await Assert.ThrowsAsync<InvalidOperationException>(() => Run("answer"));
        }

        [Fact]
        public async Task HangupRemovesOnlyThatCall()
        {
            await ConnectAsync("100");
            await Run("ring 200");
            Assert.Equal("done", await Run("hangup 1"));
            await Until("calls", "ready: True\n2: ConnectingDest Incoming  <200> [Hangup]");
        }

        [Fact]
        public async Task HoldAndUnhold()
        {
            await ConnectAsync("100");
            await Run("hold");
            await Until("calls", "ready: True\n1: Held Outgoind  <100> [Hangup, Unhold]");
            await Run("unhold");
            await Until("calls", Call1);
        }

        [Fact]
        public async Task DigitsGoInOrderOnConnectedCallsOnly()
        {
            await ConnectAsync("100");
            Assert.Equal("the phone has had the tones 12#*", await Run("dtmf 12#*"));
            await Run("hold");
            await Until("calls", "ready: True\n1: Held Outgoind  <100> [Hangup, Unhold]");
            await Assert.ThrowsAsync<InvalidOperationException>(() => Run("dtmf 3"));
        }

        [Fact]
        public async Task LostLinkIsDroppedAndReconnected()
        {
            await ConnectAsync("100");
            await Run("away");
            await Until("calls", "ready: False");
            await Run("back");
            await Until("calls", Call1);
        }

        [Fact]
        public void ClccEntriesParseWithAndWithoutNumberAndName()
        {
            var clcc = new ClccCommand(new[] { "+CLCC: 1,0,0,0,0,\"5\",129,\"Doe, J\"", "+CLCC: 2,1,5,0,0", "+CLCC: 3,1,6,0,0,\"7\",129" });
            Assert.Equal("[1 out Active 5 \"Doe, J\"; 2 in Waiting  ; 3 in CallHeld 7 ]", clcc.ToString());
        }

        [Fact]
        public void VCardParserGivesNullForABrokenCard()
        {
            var cards = new vCardParser("BEGIN:VCARD\nFN:Bob\nEND:VCARD BEGIN:VCARD\nFN Bob\nEND:VCARD").GetVCards().ToList();
            Assert.Equal("Bob", cards[0].Item2.FormattedName);
            Assert.Null(cards[1].Item2);
        }
    }
}
