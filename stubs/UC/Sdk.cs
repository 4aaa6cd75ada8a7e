// Stand-in for the host client's SDK (not served): the members the add-in and the example call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Conversation;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Logging;

namespace UC.Common
{
    public class DialingEndpoint
    {
    }
}

namespace UC.Common.Core
{
    public class PreparedNumber
    {
        public string DialString { get; set; }
    }
}

namespace UC.Common.Contacts
{
    public class ContactInfo
    {
        public ContactInfo(string number, string name, string email = null) => (Number, Name) = (number, name);

        public string Number { get; }
        public string Name { get; }

        public override string ToString() => $"{Name} <{Number}>";
    }
}

namespace UC.Common.Conversation
{
    [Flags]
    public enum CallAction
    {
        Answer = 1, Drop = 2, Hangup = 4, Hold = 8, Unhold = 16, StopDtmf = 32
    }
}

namespace UC.Common.Extensions
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static string RemoveSpaces(this string s) => s.Replace(" ", string.Empty);
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> d, TKey key, TValue defaultValue) =>
            d.TryGetValue(key, out var value) ? value : defaultValue;
    }
}

namespace UC.Common.Analytics
{
    public class Analyst
    {
        public static Analyst Current { get; } = new Analyst();
        public void TrackEvent(string name) => Logger.Trace(name);
    }
}

namespace UC.Common.Logging
{
    public enum DataDirection
    {
        Read, Write
    }

    public static class Logger
    {
        public static void Trace(string message) => System.Diagnostics.Trace.WriteLine(message);
        public static void Debug(string message) => Trace(message);
        public static void Exception(Exception ex) => Trace(ex.ToString());
    }

    public static class DataLogger
    {
        public static void Log(string source, DataDirection direction, byte[] data, Encoding encoding) =>
            Logger.Trace($"{source} {direction}: {encoding.GetString(data).Trim()}");
    }
}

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
        public List<DeviceBase> Devices { get; } = new List<DeviceBase>();

        public void AddDevice(DeviceBase device) => Devices.Add(device);
        public void RemoveDevice(DeviceBase device) => Devices.Remove(device);
    }
}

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

        protected DeviceBase(DeviceType type) => DeviceType = type;

        public DeviceType DeviceType { get; }
        public bool IsReady { get; protected set; }
        public ContactInfo OwnerContactExt { get; protected set; }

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

        public ContactInfo CreateContact(ContactInfo info) => info;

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

namespace UC.Common.Device.Features
{
    public enum FeatureType
    {
        Telephony
    }

    public enum CallState
    {
        None, DialingDest, Ringing, ConnectingDest, Connected, Held
    }

    public enum CallDirection
    {
        Incoming, Outgoind
    }

    public enum UpdateCallAction
    {
        AllProperties
    }

    public interface IFeature
    {
    }

    public interface ITelephonyFeature : IFeature
    {
        HookState HookState { get; set; }
        Call CreateCall(CallUpdateInfo info);
    }

    public abstract class TelephonyFeature<T> : ITelephonyFeature where T : DeviceBase
    {
        private HookState _hookState;

        protected TelephonyFeature(T device) => (Device, CallHub) = (device, new CallHub(this));

        public T Device { get; }
        public CallHub CallHub { get; }

        public HookState HookState
        {
            get => _hookState;
            set
            {
                _hookState = value;
                if (value == HookState.Disconnected) CallHub.ClearCalls();
            }
        }

        public Task<Call> MakeCallAsync(PreparedNumber dst, DialingEndpoint dialingEndpoint) => InnerMakeCallAsync(dst, dialingEndpoint);
        public Task Answer(Call call, DialingEndpoint dialingEndpoint) => InnerAnswer(call, dialingEndpoint);
        public Task Unhold(Call call) => InnerUnhold(call);

        public abstract Call CreateCall(CallUpdateInfo info);
        protected abstract Task<Call> InnerMakeCallAsync(PreparedNumber dst, DialingEndpoint dialingEndpoint, string origin = null);
        protected abstract Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint);
        protected abstract Task InnerUnhold(Call call);
        public abstract Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task Hangup(Call call);
        public abstract Task Hold(Call call);
        public abstract Task Deflect(Call call, PreparedNumber destination);
        public abstract Task SendDigits(Call call, string digits);
        public abstract Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task TransferComplete(Call heldcall, Call call);
        public abstract Task Conference(Call heldcall, Call call);
    }

    public class CallUpdateInfo
    {
        public CallUpdateInfo(string id, CallState state) => (Id, State) = (id, state);

        public string Id { get; }
        public CallState State { get; }
        public CallDirection Direction { get; set; }
        public bool IsCallerOwner { get; set; }
        public ContactInfo Caller { get; set; }
        public bool IsCalledOwner { get; set; }
        public ContactInfo Called { get; set; }
        public object Data { get; set; }
    }

    public class Call
    {
        protected Call(ITelephonyFeature feature, CallUpdateInfo info) => Info = info;

        public object SyncRoot { get; } = new object();
        public CallUpdateInfo Info { get; internal set; }
        public string Id => Info.Id;
        public CallState CallState => Info.State;

        public virtual CallAction Actions =>
            CallState == CallState.Connected ? CallAction.Hangup | CallAction.Hold | CallAction.StopDtmf
            : CallState == CallState.Held ? CallAction.Hangup | CallAction.Unhold
            : CallAction.Answer | CallAction.Drop | CallAction.Hangup;
    }

    public class CallHub
    {
        private readonly ITelephonyFeature _feature;
        private readonly List<Call> _calls = new List<Call>();

        public CallHub(ITelephonyFeature feature) => _feature = feature;

        public Call[] Calls
        {
            get { lock (_calls) return _calls.ToArray(); }
        }

        public Call UpdateCall(CallUpdateInfo info, UpdateCallAction action)
        {
            lock (_calls)
            {
                var call = _calls.FirstOrDefault(c => c.Id == info.Id);
                if (call == null)
                    _calls.Add(call = _feature.CreateCall(info));
                else
                    lock (call.SyncRoot) call.Info = info;
                return call;
            }
        }

        public void RemoveCallsExcept(IEnumerable<string> ids)
        {
            lock (_calls) _calls.RemoveAll(c => !ids.Contains(c.Id));
        }

        public void ClearCalls() => RemoveCallsExcept(new string[0]);
    }
}
