/*
 * Turns a JSON settings string into at most one Bluetooth hands-free device registered with the
 * add-in host. Load parses the settings, tears down any current device through UnloadDevice, and,
 * when enabled, creates, loads and adds a new one. Unload reuses the same teardown, and the
 * _device field is the state both paths share.
 */
using System.Threading.Tasks;
using UC.AddinHost;
using UC.Common;
using UC.Common.Addin;
using UC.Common.Analytics;
using UC.Common.Device;
using UC.Common.Extensions;
using UC.Common.Logging;
using Newtonsoft.Json;

namespace Addin.Bluetooth
{
    [AddinDescription("BluetoothAddin", Description = AddinDescription)]
    public class BluetoothAddin : AddinBase
    {
        #region Private Members

        private readonly IAddinHost _addinHost;
        private const string AddinDescription = "Bluetooth";
        private Device.BluetoothDevice _device;
        #endregion

        #region Constructor

        public BluetoothAddin(IAddinHost addinHost) : base("BluetoothAddin", AddinDescription)
        {
            _addinHost = addinHost;
        }
        #endregion
        #region Load Unload
        public override async Task Load(string cfg)
        {
            // A null or empty string returns before any teardown, so a device already registered
            // stays in place.
            if (cfg.IsNullOrEmpty())
            {
                return;
            }

            var config = Configuration.Load(cfg);

            // Teardown runs before the Enabled check, so reloading replaces the device rather than
            // adding a second one, and reloading with Enabled false removes it.
            await UnloadDevice();

            if (config.Enabled)
            {
                Analyst.Current.TrackEvent("Addin.Bluetooth");
                _device = new Device.BluetoothDevice()
                {
                    DeviceName = config.DeviceName
                };

                // The Id is built from the name, so a DeviceName of "Car" gives "Bluetooth: Car".
                await _device.Load(new DeviceLoadInfo
                {
                    Id = "Bluetooth: " + config.DeviceName,
                    DeviceType = DeviceType.BluetoothHandsfree,
                    DeviceClass = DeviceClass.P2P | DeviceClass.Telephony
                });

                _addinHost.AddDevice(_device);
            }

        }

        public override Task Unload()
        {
            return UnloadDevice();
        }
        #endregion

        public override IAddinConfigControl CreateConfigControl()
        {
            return new ConfigControl(this);
        }

        private async Task UnloadDevice()
        {
            if (_device != null)
            {
                // The device leaves the host before it is unloaded; an unload failure is only
                // logged, and finally clears _device either way so a later Load starts fresh.
                _addinHost.RemoveDevice(_device);

                try
                {
                    await _device.Unload(false);
                }
                catch (System.Exception ex)
                {
                    Logger.Exception(ex);
                }
                finally
                {
                    _device = null;
                }
            }
        }


        #region Settings
        public class Configuration
        {
            public bool Enabled { get; set; }

            public string DeviceName { get; set; }
            #region Load Save
            /// <summary>
            /// Reads the JSON that Save writes.
            /// </summary>
            public static Configuration Load(string str)
            {
                return JsonConvert.DeserializeObject<Configuration>(str);
            }

            public string Save()
            {
                return JsonConvert.SerializeObject(this);
            }

            #endregion
        }

        #endregion
    }
}
