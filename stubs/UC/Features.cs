// Stand-in for the host client's SDK (not served): the telephony feature, its call hub and calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UC.Common.Conversation;
using UC.Common.Core;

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

    [Flags]
    public enum CallAction
    {
        None = 0, Answer = 1, Drop = 2, Hangup = 4, Hold = 8, Unhold = 16, StopDtmf = 32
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

        protected TelephonyFeature(T device)
        {
            Device = device;
            CallHub = new CallHub(this);
        }

        public T Device { get; }
        public CallHub CallHub { get; }

        // A feature that loses its device has no calls left.
        public HookState HookState
        {
            get { return _hookState; }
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
        public CallUpdateInfo(string id, CallState state)
        {
            Id = id;
            State = state;
        }

        public string Id { get; }
        public CallState State { get; }
        public CallDirection Direction { get; set; }
        public bool IsCallerOwner { get; set; }
        public Contact Caller { get; set; }
        public bool IsCalledOwner { get; set; }
        public Contact Called { get; set; }
        public object Data { get; set; }
    }

    public class Call
    {
        protected Call(ITelephonyFeature feature, CallUpdateInfo info)
        {
            Info = info;
        }

        public object SyncRoot { get; } = new object();
        public CallUpdateInfo Info { get; internal set; }
        public string Id => Info.Id;
        public CallState CallState => Info.State;

        public virtual CallAction Actions =>
            CallState == CallState.ConnectingDest ? CallAction.Answer | CallAction.Drop | CallAction.Hangup
            : CallState == CallState.Connected ? CallAction.Hangup | CallAction.Hold | CallAction.StopDtmf
            : CallState == CallState.Held ? CallAction.Hangup | CallAction.Unhold
            : CallAction.Drop | CallAction.Hangup;
    }

    public class CallHub
    {
        private readonly ITelephonyFeature _feature;
        private readonly List<Call> _calls = new List<Call>();

        public CallHub(ITelephonyFeature feature)
        {
            _feature = feature;
        }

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

        public void ClearCalls()
        {
            lock (_calls) _calls.Clear();
        }
    }
}
