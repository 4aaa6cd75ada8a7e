using System.Threading.Tasks;
using System.Windows.Forms;
using UC.Common.Addin;
using UC.Common.Extensions;

namespace Addin.Bluetooth
{
    public class ConfigControl : UserControl, IAddinConfigControl
    {
        private readonly BluetoothAddin _addin;
        private readonly CheckBox _enabled = new CheckBox { Text = "Enabled", Left = 8, Top = 8 };
        private readonly TextBox _deviceName = new TextBox { Left = 100, Top = 36, Width = 200 };

        public ConfigControl(BluetoothAddin addin)
        {
            _addin = addin;
            Size = new System.Drawing.Size(310, 64);
            Controls.Add(_enabled);
            Controls.Add(new Label { Text = "Device name:", Left = 8, Top = 39, Width = 90 });
            Controls.Add(_deviceName);
        }

        public void LoadConfig(string cfg)
        {
            var c = cfg.IsNullOrEmpty() ? new BluetoothAddin.Configuration() : BluetoothAddin.Configuration.Load(cfg);
            _enabled.Checked = c.Enabled;
            _deviceName.Text = c.DeviceName;
        }

        public async Task<string> SaveConfig()
        {
            var cfg = new BluetoothAddin.Configuration
            {
                Enabled = _enabled.Checked,
                DeviceName = _deviceName.Text
            }.Save();

            await _addin.Load(cfg);
            return cfg;
        }
    }
}
