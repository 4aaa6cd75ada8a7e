/*
 * Tests drive the add-in through a fresh Session for each test. The theory loads settings through
 * the config control, then runs "command|expected output" steps against the session and compares
 * the text. It also checks that unload removes the device. The facts check how repeated Load calls
 * add, keep or replace the host's device, and check the CLCC and vCard parsers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Example;
using Xunit;

namespace Addin.Bluetooth.Tests
{
    public class AddinTests
    {
        /// <summary>
        /// Shared step strings: Dial places call 1 to 100, Call1 is the listing expected while that
        /// call is connected, and Held is the listing after hold.
        /// </summary>
        private const string Dial = "dial 100|call 1", Call1 = "calls|ready: True\n1: Connected Outgoind  <100> [Hangup, Hold]",
            Held = "calls|ready: True\n1: Held Outgoind  <100> [Hangup, Unhold]";
        /// <summary>
        /// xUnit builds a new class instance per test case, so each case gets its own Session with
        /// a distinct id.
        /// </summary>
        private readonly Session _session = new Session(Guid.NewGuid().ToString());

        // Load through the config control, run "command|output" steps (calls, owner: until they match), unload.
        [Theory]
        [InlineData("configure, connect, unload")]
        [InlineData("owner card", "owner|owner: Alice Owner <+15550100>")]
        [InlineData("follow calls", "ring 7 Doe, Bob|done",
            "calls|ready: True\n1: ConnectingDest Incoming Doe, Bob <7> [Hangup]", "hangup|done", "calls|ready: True")]
        [InlineData("dial", Dial, Call1)]
        [InlineData("answer", "ring 100|done", "answer|done",
            "calls|ready: True\n1: Connected Incoming  <100> [Hangup, Hold]", "answer|InvalidOperationException")]
        [InlineData("hang up", Dial, "ring 200|done", "hangup 1|done", "calls|ready: True\n2: ConnectingDest Incoming  <200> [Hangup]")]
        [InlineData("hold", Dial, "hold|done", Held, "unhold|done", Call1)]
        [InlineData("DTMF", Dial, "dtmf 12#*|tones: 12#*", "hold|done", Held, "dtmf 3|InvalidOperationException")]
        [InlineData("reconnect", Dial, "away|done", "calls|ready: False", "back|done", Call1)]
        public async Task JobWorksFromTheExample(string job, params string[] steps)
        {
            // Keeps WinForms from installing its synchronization context when the control is
            // created, so later awaits don't wait on a message loop the test never runs.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            var control = (ConfigControl)_session.Addin.CreateConfigControl();
            // Loading with the device name swapped for "Old" and then typing the real name proves
            // that the single text box edits the name and that saving reproduces the original
            // config.
            control.LoadConfig(_session.Cfg.Replace(_session.Phone.DeviceName, "Old"));
            control.Controls.OfType<TextBox>().Single().Text = _session.Phone.DeviceName;
            Assert.Equal(_session.Cfg, await control.SaveConfig());
            // The leading "calls|ready: True" step makes every job wait for the device first; each
            // step splits into the command and the expected output.
            foreach (var step in new[] { "calls|ready: True" }.Concat(steps).Select(s => s.Split('|')))
            {
                string output = null;
                // The first attempt always runs, and only "calls" and "owner" are retried, every
                // 50 ms up to 200 tries (about 10 s), until the output matches.
                for (var i = 0; i < 200 && output != step[1] && (i == 0 || step[0] == "calls" || step[0] == "owner"); i++)
                {
                    await Task.Delay(i == 0 ? 0 : 50);
                    try
                    {
                        output = await _session.RunAsync(step[0].Split(' '));
                    }
                    catch (Exception ex)
                    {
                        // An exception's type name becomes the output, so steps can expect
                        // failures such as "InvalidOperationException".
                        output = ex.GetType().Name;
                    }
                }

                // Prefixing the job name shows which case failed in the assertion message.
                Assert.Equal($"{job}: {step[1]}", $"{job}: {output}");
            }

            // The device is captured before unload so the test can check that it is no longer
            // ready after the host list empties.
            var device = _session.Host.Devices[0];
            await _session.Addin.Unload();
            Assert.False(_session.Host.Devices.Any() || device.IsReady);
        }

        [Fact]
        public async Task LoadAddsTheDeviceOnlyWhenEnabledAndReloadReplacesIt()
        {
            var addin = _session.Addin;
            // Every "true" in the config becomes "false", disabling it, so no device is added.
            await addin.Load(_session.Cfg.Replace("true", "false"));
            Assert.Empty(_session.Host.Devices);
            await addin.Load(_session.Cfg);
            var first = _session.Host.Devices.Single();
            // An empty config leaves the existing device instance in place.
            await addin.Load("");
            Assert.Same(first, _session.Host.Devices.Single());
            await addin.Load(_session.Cfg);
            Assert.NotSame(first, _session.Host.Devices.Single());
            await addin.Unload();
        }

        [Fact]
        public void ParsersKeepTheirRules()
        {
            var clcc = new Device.HFP.Commands.ClccCommand(new[] { "+CLCC: 2,1,5,0,0", "+CLCC: 3,0,6,0,0,\"7\",129" });
            Assert.Equal("[2 in Waiting  ; 3 out CallHeld 7 ]", clcc.ToString());
            // "FN Bob" has no colon, which the stub vCard rejects with FormatException; the parser
            // must still return a single tuple whose Item2 is null.
            Assert.Null(new Device.Utilities.vCardParser("BEGIN:VCARD\nFN Bob\nEND:VCARD").GetVCards().Single().Item2);
        }
    }
}
