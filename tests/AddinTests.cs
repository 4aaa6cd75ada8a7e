using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Addin.Bluetooth.Device;
using Addin.Bluetooth.Device.HFP.Commands;
using Addin.Bluetooth.Device.HFP.Common;
using Addin.Bluetooth.Device.Utilities;
using Stubs.Radio;
using UC.AddinHost;
using UC.Common.Core;
using UC.Common.Device.Features;
using Xunit;

namespace Addin.Bluetooth.Tests
{
    public class AddinTests : IAsyncLifetime
    {
        private readonly AddinHost _host = new AddinHost();
        private readonly BluetoothAddin _addin;
        private readonly SimulatedPhone _phone = new SimulatedPhone(Guid.NewGuid().ToString(),
            "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Alice Owner\r\nTEL;TYPE=CELL:+15550100\r\nTEL:+15550199\r\nEND:VCARD\r\n");

        public AddinTests()
        {
            _addin = new BluetoothAddin(_host);
        }

        public Task InitializeAsync() => Task.CompletedTask;

        public Task DisposeAsync() => _addin.Unload();

        private static string Cfg(bool enabled, string name)
        {
            return new BluetoothAddin.Configuration { Enabled = enabled, DeviceName = name }.Save();
        }

        private async Task<TelephonyFeature<BluetoothDevice>> ConnectAsync()
        {
            await _addin.Load(Cfg(true, _phone.Name));
            var device = _host.Devices.Single();
            await Until(() => device.IsReady);
            return (TelephonyFeature<BluetoothDevice>)device.GetFeature(FeatureType.Telephony);
        }

        private static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
            Assert.True(condition());
        }

        [Fact]
        public async Task LoadAddsTheDeviceOnlyWhenEnabledAndReloadReplacesIt()
        {
            await _addin.Load(Cfg(false, _phone.Name));
            Assert.Empty(_host.Devices);
            await _addin.Load(Cfg(true, _phone.Name));
            var first = _host.Devices.Single();
            await _addin.Load("");
            Assert.Same(first, _host.Devices.Single());
            await _addin.Load(Cfg(true, "Other"));
            Assert.NotSame(first, _host.Devices.Single());
        }

        [Fact]
        public async Task UnloadRemovesTheDeviceAndDropsItsLink()
        {
            await ConnectAsync();
            var device = _host.Devices.Single();
            await _addin.Unload();
            Assert.Empty(_host.Devices);
            Assert.False(device.IsReady);
        }

        [Fact]
        public async Task ConfigControlSavesAndReloadsTheAddin()
        {
            var control = (ConfigControl)_addin.CreateConfigControl();
            control.LoadConfig(Cfg(true, "Old"));
            Assert.True(control.Controls.OfType<CheckBox>().Single().Checked);
            control.Controls.OfType<TextBox>().Single().Text = _phone.Name;
            Assert.Equal(Cfg(true, _phone.Name), await control.SaveConfig());
            Assert.Equal(_phone.Name, ((BluetoothDevice)_host.Devices.Single()).DeviceName);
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
            var device = _host.Devices.Single();
            await Until(() => device.OwnerContactExt != null);
            Assert.Equal("Alice Owner <+15550100>", device.OwnerContactExt.ToString());
        }

        [Fact]
        public async Task IncomingCallIsListedAndClearedWhenThePhoneHasNone()
        {
            var feature = await ConnectAsync();
            _phone.Ring("+15557777", " Bob ");
            await Until(() => feature.CallHub.Calls.Length == 1);
            var call = feature.CallHub.Calls[0];
            Assert.Equal(CallState.ConnectingDest, call.CallState);
            Assert.Equal(CallDirection.Incoming, call.Info.Direction);
            Assert.Equal("Bob <+15557777>", call.Info.Caller.ToString());
            Assert.Equal(CallAction.Hangup, call.Actions);
            await feature.Hangup(call);
            await Until(() => feature.CallHub.Calls.Length == 0);
        }

        [Fact]
        public async Task DialSendsTheNumberAndReturnsTheCall()
        {
            var feature = await ConnectAsync();
            var call = await feature.MakeCallAsync(new PreparedNumber("5551234"), null);
            Assert.Equal(CallState.Connected, call.CallState);
            Assert.Equal(CallDirection.Outgoind, call.Info.Direction);
            Assert.Equal("5551234", call.Info.Called.Number);
        }

        [Fact]
        public async Task AnswerConnectsTheRingingCall()
        {
            var feature = await ConnectAsync();
            _phone.Ring("+15557777");
            await Until(() => feature.CallHub.Calls.Length == 1);
            var call = feature.CallHub.Calls[0];
            await feature.Answer(call, null);
            await Until(() => call.CallState == CallState.Connected);
            // Nothing rings any more, so the phone answers ERROR.
            await Assert.ThrowsAsync<InvalidOperationException>(() => feature.Answer(call, null));
        }

        [Fact]
        public async Task HangupRemovesOnlyThatCall()
        {
            var feature = await ConnectAsync();
            var dialed = await feature.MakeCallAsync(new PreparedNumber("100"), null);
            _phone.Ring("200");
            await Until(() => feature.CallHub.Calls.Length == 2);
            await feature.Hangup(dialed);
            await Until(() => feature.CallHub.Calls.Length == 1 && feature.CallHub.Calls[0].Id != dialed.Id);
        }

        [Fact]
        public async Task HoldAndUnhold()
        {
            var feature = await ConnectAsync();
            var call = await feature.MakeCallAsync(new PreparedNumber("100"), null);
            await feature.Hold(call);
            await Until(() => call.CallState == CallState.Held);
            await feature.Unhold(call);
            await Until(() => call.CallState == CallState.Connected);
        }

        [Fact]
        public async Task DigitsGoInOrderOnConnectedCallsOnly()
        {
            var feature = await ConnectAsync();
            var call = await feature.MakeCallAsync(new PreparedNumber("100"), null);
            await feature.SendDigits(call, "12#*");
            Assert.Equal("12#*", _phone.Tones);
            await feature.Hold(call);
            await Until(() => call.CallState == CallState.Held);
            await Assert.ThrowsAsync<InvalidOperationException>(() => feature.SendDigits(call, "3"));
        }

        [Fact]
        public async Task LostLinkIsDroppedAndReconnected()
        {
            var feature = await ConnectAsync();
            var device = _host.Devices.Single();
            await feature.MakeCallAsync(new PreparedNumber("100"), null);
            _phone.Away();
            await Until(() => !device.IsReady && feature.CallHub.Calls.Length == 0);
            _phone.Back();
            await Until(() => device.IsReady && feature.CallHub.Calls.Length == 1);
        }

        [Fact]
        public void ClccEntriesParseWithAndWithoutNumberAndName()
        {
            var entries = new ClccCommand(new[]
            {
                "+CLCC: 1,0,0,0,0,\"555\",129,\"Doe, John\"", "+CLCC: 2,1,5,0,0", "+CLCC: 3,1,6,0,0,\"777\",129"
            }).Entries;
            Assert.Equal(new[] { 1, 2, 3 }, entries.Select(e => e.Index));
            Assert.Equal(new[] { true, false, false }, entries.Select(e => e.IsOutgoing));
            Assert.Equal(new[] { CallStatus.Active, CallStatus.Waiting, CallStatus.CallHeld }, entries.Select(e => e.Status).ToArray());
            Assert.Equal(new[] { "555", null, "777" }, entries.Select(e => e.Number));
            Assert.Equal(new[] { "\"Doe, John\"", null, null }, entries.Select(e => e.Name));
        }

        [Fact]
        public void VCardParserGivesNullForABrokenCard()
        {
            var cards = new vCardParser("BEGIN:VCARD\r\nFN:Bob\r\nEND:VCARD\r\nBEGIN:VCARD\r\nFN Bob\r\nEND:VCARD").GetVCards().ToList();
            Assert.Equal("Bob", cards[0].Item2.FormattedName);
            Assert.Null(cards[1].Item2);
        }
    }
}
