// Stand-in for the host client's SDK (not served): the device base with its keep-alive loop.
using System;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Conversation;
using UC.Common.Device.Features;
using UC.Common.Logging;

namespace UC.Common.Device
{
    public enum DeviceType
    {
        Bluetooth, BluetoothHandsfree
    }

    [Flags]
    public enum DeviceClass
    {
        P2P = 1, Telephony = 2
    }

    public enum HookState
    {
        Disconnected, Ready
    }

    public class DeviceDescriptionAttribute : Attribute
    {
        public DeviceDescriptionAttribute(string name)
        {
        }

        public DeviceType DeviceType { get; set; }
        public string Author { get; set; }
    }

    public class DeviceLoadInfo
    {
        public string Id { get; set; }
        public DeviceType DeviceType { get; set; }
        public DeviceClass DeviceClass { get; set; }

        public override string ToString() => $"{Id} ({DeviceType}, {DeviceClass})";
    }

    public class KeepAliveState
    {
        public object InitialState { get; set; }
        public bool IsFirstTime { get; set; }
        public int NextIterationDelay { get; set; }
    }

    public abstract class DeviceBase
    {
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Task _keepAlive = Task.CompletedTask;

        protected DeviceBase(DeviceType type)
        {
            DeviceType = type;
        }

        public DeviceType DeviceType { get; }
        public bool IsReady { get; protected set; }
        public Contact OwnerContactExt { get; protected set; }

        public async Task Load(DeviceLoadInfo info)
        {
            var state = new KeepAliveState { InitialState = await InnerLoad(info), IsFirstTime = true };
            _keepAlive = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    try
                    {
                        await KeepAliveProc(state);
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex);
                    }

                    state.IsFirstTime = false;
                    await Task.Delay(state.NextIterationDelay, _stop.Token).ContinueWith(t => { });
                }
            });
        }

        public async Task Unload(bool reset)
        {
            _stop.Cancel();
            await _keepAlive;
            await InnerUnload(reset);
        }

        public Contact CreateContact(ContactInfo info) => new Contact(info);

        protected void ReadyState(bool ready, HookState hookState)
        {
            IsReady = ready;
            ((ITelephonyFeature)GetFeature(FeatureType.Telephony)).HookState = hookState;
        }

        protected abstract Task<object> InnerLoad(DeviceLoadInfo cfg);
        protected abstract Task InnerUnload(bool reset);
        protected abstract Task KeepAliveProc(KeepAliveState arg);
        public abstract IFeature GetFeature(FeatureType type);
    }
}
