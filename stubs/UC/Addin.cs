// Stand-in for the host client's SDK (not served): the add-in contract and a host that keeps the added devices.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UC.Common.Device;

namespace UC.Common.Addin
{
    public class AddinDescriptionAttribute : Attribute
    {
        public AddinDescriptionAttribute(string name)
        {
        }

        public string Description { get; set; }
    }

    public interface IAddinConfigControl
    {
        void LoadConfig(string cfg);
        Task<string> SaveConfig();
    }

    public abstract class AddinBase
    {
        protected AddinBase(string name, string description)
        {
        }

        public abstract Task Load(string cfg);
        public abstract Task Unload();
        public abstract IAddinConfigControl CreateConfigControl();
    }
}

namespace UC.AddinHost
{
    public interface IAddinHost
    {
        void AddDevice(DeviceBase device);
        void RemoveDevice(DeviceBase device);
    }

    public class AddinHost : IAddinHost
    {
        private readonly List<DeviceBase> _devices = new List<DeviceBase>();

        public DeviceBase[] Devices
        {
            get { lock (_devices) return _devices.ToArray(); }
        }

        public void AddDevice(DeviceBase device)
        {
            lock (_devices) _devices.Add(device);
        }

        public void RemoveDevice(DeviceBase device)
        {
            lock (_devices) _devices.Remove(device);
        }
    }
}
