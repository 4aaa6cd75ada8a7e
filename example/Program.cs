// The host's part: a simulated phone, the add-in loaded for it, typed commands.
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
    /// <summary>
    /// Ties one simulated phone to the add-in through a host object. It turns typed command words
    /// into calls on the device's telephony feature or on the phone itself.
    /// </summary>
    public class Session
    {
        public Session(string name)
        {
            // The phone returns this owner card when the phonebook path telecom/pb/0.vcf is
            // fetched; the owner command shows what the device made of it.
            Phone = new SimulatedPhone(name, "BEGIN:VCARD\r\nFN:Alice Owner\r\nTEL:+15550100\r\nTEL:+15550199\r\nEND:VCARD");
            // The add-in gets Host, so RunAsync can look for the device in Host.Devices, the list
            // that AddDevice fills.
            Addin = new BluetoothAddin(Host);
            // DeviceName equals the phone's name, which is what discovery by name matches. Save
            // turns the settings into the string that Load and the config dialog take.
            Cfg = new BluetoothAddin.Configuration { Enabled = true, DeviceName = name }.Save();
        }

        public SimulatedPhone Phone { get; }
        public AddinHost Host { get; } = new AddinHost();
        public BluetoothAddin Addin { get; }
        public string Cfg { get; private set; }

        public static async Task Main(string[] args)
        {
            // Awaits must not return to the closed config dialog's thread.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // Trace output, which the SDK logger writes through, goes to host.log and is flushed
            // after each write.
            Trace.Listeners.Add(new TextWriterTraceListener("host.log"));
            Trace.AutoFlush = true;
            var session = new Session(args.FirstOrDefault() ?? "My Phone");
            await session.Addin.Load(session.Cfg);
            Console.WriteLine("Commands: see README.md");
            // The loop ends on end of input or on a line that is just quit. Each line is split on
            // spaces with empty parts dropped, so extra spaces do no harm.
            for (var line = Console.ReadLine(); line != null && line.Trim() != "quit"; line = Console.ReadLine())
            {
                try
                {
                    Console.WriteLine(await session.RunAsync(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
                }
                catch (Exception ex)
                {
                    // A failing command, such as one the phone refuses or does not answer in time,
                    // is printed and the loop goes on.
                    Console.WriteLine("error: " + ex.Message);
                }
            }

            await session.Addin.Unload();
        }

        public async Task<string> RunAsync(string[] words)
        {
            // Device, feature and calls are looked up again for each command, so a device added or
            // removed in the meantime is seen. With no device, calls is empty, and the calls and
            // owner commands still answer.
            var device = Host.Devices.FirstOrDefault();
            var feature = (TelephonyFeature<BluetoothDevice>)device?.GetFeature(FeatureType.Telephony);
            var calls = feature?.CallHub.Calls ?? new Call[0];
            // The call is the one whose Id equals the last word, else the first call. With calls 1
            // and 2, hangup 2 picks call 2 and a bare hangup picks call 1; with no calls it is
            // null.
            var call = calls.FirstOrDefault(c => c.Id == words.LastOrDefault()) ?? calls.FirstOrDefault();
            var arg = words.ElementAtOrDefault(1);
            switch (words.FirstOrDefault())
            {
                case "calls":
                    return $"ready: {device?.IsReady == true}" + string.Concat(calls.Select(c =>
                        $"\n{c.Id}: {c.CallState} {c.Info.Direction} {c.Info.Caller ?? c.Info.Called} [{c.Actions}]"));
                case "dial":
                    return "call " + (await feature.MakeCallAsync(new PreparedNumber { DialString = arg }, null))?.Id;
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
                    await feature.SendDigits(call ?? throw new InvalidOperationException("No call"), arg);
                    // Tones holds every digit the phone has recorded so far, and it records digits
                    // only while it has an active call.
                    return "tones: " + Phone.Tones;
                case "owner":
                    return "owner: " + device?.OwnerContactExt;
                case "ring":
                    // Words after the number form the caller name: ring +15550123 Bob Smith gives
                    // the name Bob Smith, and without them the name is null.
                    Phone.Ring(arg, words.Length > 2 ? string.Join(" ", words.Skip(2)) : null);
                    break;
                case "away":
                    // Closes the phone's open links and hides it from discovery until back.
                    Phone.Away();
                    break;
                case "back":
                    Phone.Back();
                    break;
                case "config":
                    var control = (ConfigControl)Addin.CreateConfigControl();
                    // The dialog starts from the currently stored string.
                    control.LoadConfig(Cfg);
                    using (var form = new Form())
                    {
                        form.Controls.Add(control);
                        form.Controls.Add(new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK });
                        // Only OK stores the new string. SaveConfig also reloads the add-in with
                        // it, and if that throws, Cfg keeps its old value.
                        if (form.ShowDialog() == DialogResult.OK) Cfg = await control.SaveConfig();
                    }

                    return "stored: " + Cfg;
                default:
                    return "unknown command";
            }

            return "done";
        }
    }
}
