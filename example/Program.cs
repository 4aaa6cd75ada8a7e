// The host's part: a simulated phone in range, the add-in loaded for it, and typed commands.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Addin.Bluetooth;
using Addin.Bluetooth.Device;
using Stubs.Radio;
using UC.AddinHost;
using UC.Common.Core;
using UC.Common.Device.Features;

namespace Example
{
    public static class Program
    {
        private static readonly AddinHost Host = new AddinHost();
        private static readonly BluetoothAddin Addin = new BluetoothAddin(Host);
        private static SimulatedPhone _phone;
        private static string _cfg;

        public static async Task Main(string[] args)
        {
            // The commands' awaits stay off the config dialog's thread, which pumps nothing once it is closed.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            Trace.Listeners.Add(new TextWriterTraceListener("host.log"));
            Trace.AutoFlush = true;
            var name = args.FirstOrDefault() ?? "My Phone";
            _phone = new SimulatedPhone(name, "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Alice Owner\r\nTEL;TYPE=CELL:+15550100\r\nEND:VCARD\r\n");
            _cfg = new BluetoothAddin.Configuration { Enabled = true, DeviceName = name }.Save();
            await Addin.Load(_cfg);
            Console.WriteLine("Commands: calls, dial <n>, answer|hangup|hold|unhold [id], dtmf <digits> [id], owner, config, " +
                "ring <n> [name], away, back, quit");

            for (var line = Console.ReadLine(); line != null && line.Trim() != "quit"; line = Console.ReadLine())
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    Console.WriteLine(words.Length == 0 ? "" : await RunAsync(words));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }

            await Addin.Unload();
        }

        private static async Task<string> RunAsync(string[] words)
        {
            var device = Host.Devices.FirstOrDefault();
            var feature = (TelephonyFeature<BluetoothDevice>)device?.GetFeature(FeatureType.Telephony);
            var calls = feature?.CallHub.Calls ?? new Call[0];
            var id = words.Skip(words[0] == "dtmf" ? 2 : 1).FirstOrDefault();
            var call = calls.FirstOrDefault(c => c.Id == id) ?? calls.FirstOrDefault();
            var arg = words.ElementAtOrDefault(1);
            switch (words[0])
            {
                case "calls":
                    return $"ready: {device?.IsReady == true}" + string.Concat(calls.Select(c => "\n" + Describe(c)));
                case "dial":
                    return Describe(await feature.MakeCallAsync(new PreparedNumber(arg), null));
                case "answer":
                    await feature.Answer(call, null);
                    break;
                case "hangup":
                    await feature.Hangup(call);
                    break;
                case "hold":
                    await feature.Hold(call);
                    break;
                case "unhold":
                    await feature.Unhold(call);
                    break;
                case "dtmf":
                    await feature.SendDigits(call, arg);
                    return "tones the phone has had: " + _phone.Tones;
                case "owner":
                    return device?.OwnerContactExt?.ToString() ?? "no owner card";
                case "ring":
                    _phone.Ring(arg, words.Length > 2 ? string.Join(" ", words.Skip(2)) : null);
                    break;
                case "away":
                    _phone.Away();
                    break;
                case "back":
                    _phone.Back();
                    break;
                case "config":
                    return await ConfigAsync();
                default:
                    return "unknown command";
            }

            return "done";
        }

        private static string Describe(Call c)
        {
            return c == null ? "no call" : $"{c.Id}: {c.CallState} {c.Info.Direction} {c.Info.Caller ?? c.Info.Called} [{c.Actions}]";
        }

        private static async Task<string> ConfigAsync()
        {
            var control = (ConfigControl)Addin.CreateConfigControl();
            control.LoadConfig(_cfg);
            using (var form = new Form { Text = "Bluetooth", Width = 340, Height = 150 })
            {
                form.Controls.Add(control);
                form.Controls.Add(new Button { Text = "OK", Left = 8, Top = 72, DialogResult = DialogResult.OK });
                if (form.ShowDialog() == DialogResult.OK) _cfg = await control.SaveConfig();
            }

            return "stored: " + _cfg;
        }
    }
}
