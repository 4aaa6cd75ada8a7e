/*
 * Edits the add-in's settings in a WinForms control. LoadConfig fills a checkbox and a text box
 * from a stored string. SaveConfig builds a new string from them, reloads the add-in with it and
 * returns it for storing.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using UC.Common.Addin;
using UC.Common.Extensions;

namespace Addin.Bluetooth
{
    public class ConfigControl : UserControl, IAddinConfigControl
    {
        private readonly BluetoothAddin _addin;
        private readonly CheckBox _enabled = new CheckBox { Text = "Enabled", Dock = DockStyle.Top };
        private readonly TextBox _deviceName = new TextBox { Dock = DockStyle.Top };

        public ConfigControl(BluetoothAddin addin)
        {
            _addin = addin;
            // Top-docked controls stack from the last one added, so the checkbox shows at the top,
            // then the label, then the text box.
            Controls.AddRange(new Control[] { _deviceName, new Label { Text = "Device name:", Dock = DockStyle.Top }, _enabled });
        }

        public void LoadConfig(string cfg)
        {
            // A null or empty string shows the default settings.
            var config = cfg.IsNullOrEmpty() ? new BluetoothAddin.Configuration() : BluetoothAddin.Configuration.Load(cfg);
            _enabled.Checked = config.Enabled;
            _deviceName.Text = config.DeviceName;
        }

        public async Task<string> SaveConfig()
        {
            var cfg = new BluetoothAddin.Configuration { Enabled = _enabled.Checked, DeviceName = _deviceName.Text }.Save();
            // This is awaited before returning, so a failed load throws here and no string comes
            // back to the caller.
            await _addin.Load(cfg);
            return cfg;
        }
    }
}
