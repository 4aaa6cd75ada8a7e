/*
 * Presents a phone reached over Bluetooth as a device. A keep-alive loop opens an HFP connection
 * when none exists and reads the owner's vCard over PBAP on its first pass. On each pass it polls
 * the phone's current-call list and mirrors it into the call hub. The nested telephony feature
 * turns dial, answer, hang-up, hold and DTMF requests into commands on that same connection. One
 * async lock guards the connection field, so polling, commands and teardown never use it while it
 * is being replaced or disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Addin.Bluetooth.Device.Obex;
using Addin.Bluetooth.Device.Utilities;
using Nito.AsyncEx;
using Thought.vCards;
using UC.Common;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Extensions;
using UC.Common.Logging;
using CallStatus = Addin.Bluetooth.Device.HFP.Common.CallStatus;


namespace Addin.Bluetooth.Device
{
    [DeviceDescription("Bluetooth", DeviceType = DeviceType.Bluetooth, Author = "John Smith")]
    public class BluetoothDevice : DeviceBase
    {
        /// <summary>
        /// Passed to the base constructor as this device's type.
        /// </summary>
        public const DeviceType Type = DeviceType.Bluetooth;

        /// <summary>
        /// Created once in the constructor and handed out by GetFeature for FeatureType.Telephony.
        /// </summary>
        private readonly BluetoothTelephonyFeature _telephonyFeature;

        /// <summary>
        /// Null whenever there is no live link; it is only assigned or cleared while
        /// _connectionLock is held.
        /// </summary>
        private HFP.HfpConnection _connection;
        /// <summary>
        /// Nito's AsyncLock is not reentrant, so code that already holds it must not call
        /// DropConnection, CreateConnectionIfNeeded or any feature command, or it would wait on
        /// itself.
        /// </summary>
        private readonly AsyncLock _connectionLock = new AsyncLock();

        public BluetoothDevice() : base(Type)
        {
            _telephonyFeature = new BluetoothTelephonyFeature(this);
        }

        #region Helper methods

        /// <summary>
        /// Created by InnerLoad and returned by the base as KeepAliveState.InitialState, so
        /// ExceptionCount survives from one keep-alive pass to the next and counts consecutive
        /// timeouts.
        /// </summary>
        private class StateObject
        {
            public StateObject(string deviceName)
            {
                DeviceName = deviceName;
            }

            public string DeviceName { get; }
            public int ExceptionCount { get; set; }
        }

        /// <summary>
        /// Two statuses collapse onto each target: Waiting and Incoming both become ConnectingDest,
        /// and Held and CallHeld both become Held; any status not listed becomes CallState.None in
        /// ParseCalls.
        /// </summary>
        private static readonly Dictionary<CallStatus, CallState> CallStatus2CallInfoStateMap =
            new Dictionary<CallStatus, CallState>
            {
                {CallStatus.Active, CallState.Connected},
                {CallStatus.Held, CallState.Held},
                {CallStatus.Dialing, CallState.DialingDest},
                {CallStatus.Alerting, CallState.Ringing},
                {CallStatus.Waiting, CallState.ConnectingDest},
                {CallStatus.Incoming, CallState.ConnectingDest},
                {CallStatus.CallHeld, CallState.Held}
            };

        private class BluetoothTelephonyFeature : TelephonyFeature<BluetoothDevice>
        {
            public BluetoothTelephonyFeature(BluetoothDevice device) : base(device)
            {
            }

            public override Call CreateCall(CallUpdateInfo info)
            {
                return new BluetoothCall(this, info);
            }

            /// <summary>
            /// Uses each entry's index as the call id. It updates or creates a call per entry, then
            /// removes every hub call whose id is not in this list, so the hub ends up matching the
            /// phone's snapshot.
            /// </summary>
            public void ParseCalls(HFP.Commands.ClccCommand clcc)
            {
                Logger.Trace($"clcc: {clcc}");

                foreach (var entry in clcc.Entries)
                {
                    var clName = entry.Name;
                    // Strips surrounding quotes, then whitespace, e.g. "\"Anna \"" becomes "Anna".
                    if (!string.IsNullOrEmpty(clName)) clName = clName.Trim('\"').Trim();
                    // A name that only repeats the number once spaces are removed is dropped, so
                    // the contact shows just the number.
                    if (entry.Number == clName?.RemoveSpaces()) clName = string.Empty;

                    // The owner side gets no contact: for an outgoing entry the caller is the
                    // owner and left null, and the remote party goes in Called; incoming entries
                    // are the reverse.
                    var call = CallHub.UpdateCall(
                        new CallUpdateInfo(entry.Index.ToString(),
                            CallStatus2CallInfoStateMap.GetValueOrDefault(entry.Status, CallState.None))
                        {
                            Direction = entry.IsOutgoing ? CallDirection.Outgoind : CallDirection.Incoming,
                            IsCallerOwner = entry.IsOutgoing,
                            Caller = entry.IsOutgoing 
                                ? null 
                                : Device.CreateContact(new ContactInfo(entry.Number, clName)),
                            IsCalledOwner = !entry.IsOutgoing,
                            Called = entry.IsOutgoing 
                                ? Device.CreateContact(new ContactInfo(entry.Number, clName))
                                : null,
                            Data = entry,
                        },
                        UpdateCallAction.AllProperties);
                }
                
                CallHub.RemoveCallsExcept(
                    clcc.Entries
                        .Select(s => s.Index.ToString()));
            }
            
            /// <summary>
            /// Dials, then immediately re-reads the call list under the same lock to find the new
            /// call. It matches on an exact string match between the reported number and the dial
            /// string, and returns null if there is no connection or no entry matches.
            /// </summary>
            protected override async Task<Call> InnerMakeCallAsync(PreparedNumber dst, DialingEndpoint dialingEndpoint, string origin = null)
            {
                using (await Device._connectionLock.LockAsync())
                {
                    if (Device._connection == null)
                        return null;

                    await Device._connection.DialAsync(dst.DialString);

                    var calls = await Device._connection.GetCurrentCallsAsync();
                    
                    ParseCalls(calls);

                    return CallHub.Calls
                        .OfType<BluetoothCall>()
                        .Where(call => call.ClccEntry.Number.Equals(dst.DialString))
                        .FirstOrDefault();
                }
            }
            
            public override Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                return Task.FromResult<Call>(null);
            }

            public override Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                return Task.FromResult<Call>(null);
            }
            
            /// <summary>
            /// Answer, Hangup, Hold and Unhold ignore the call argument and send one command to the
            /// phone as a whole; with no connection they complete without doing anything.
            /// </summary>
            protected override async Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint)
            {
                using (await Device._connectionLock.LockAsync())
                    await (Device._connection?.AnswerAsync() ?? Task.CompletedTask);
            }

            public override async Task Hangup(Call call)
            {
                using (await Device._connectionLock.LockAsync())
                    await (Device._connection?.HangUpAsync() ?? Task.CompletedTask);
            }
            
            public override async Task Hold(Call call)
            {
                using (await Device._connectionLock.LockAsync())
                    await (Device._connection?.HoldAsync() ?? Task.CompletedTask);
            }
            
            protected override async Task InnerUnhold(Call call)
            {
                using (await Device._connectionLock.LockAsync())
                    await (Device._connection?.UnholdAsync() ?? Task.CompletedTask);
            }
            
            public override Task Deflect(Call call, PreparedNumber destination)
            {
                throw new NotImplementedException();
            }
            
            /// <summary>
            /// The state check runs under the call's own SyncRoot and before the connection lock is
            /// taken, so an unconnected call fails fast without waiting on the link.
            /// </summary>
            public override async Task SendDigits(Call call, string digits)
            {
                lock (call.SyncRoot)
                {
                    if (call.CallState != CallState.Connected)
                    {
                        throw new InvalidOperationException(
                            $"Can be done on Connected calls only! (call state: {call.CallState}");
                    }
                }

                // The lock is held across the whole string, so other commands cannot interleave
                // with it: "12#" goes out as three DTMF sends, "1", "2", then "#".
                using (await Device._connectionLock.LockAsync())
                {
                    foreach (var symbol in digits)
                    {
                        await (Device._connection?.SendDtmf(symbol.ToString()) ?? Task.CompletedTask);
                    }
                }
            }
            
            public override Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                throw new NotSupportedException();
            }
            
            public override Task TransferComplete(Call heldcall, Call call)
            {
                throw new NotImplementedException();
            }

            public override Task Conference(Call heldcall, Call call)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Disposes and clears the link and marks the device not ready; CreateConnectionIfNeeded
        /// will then build a new connection on its next call.
        /// </summary>
        private async Task DropConnection()
        {
            using (await _connectionLock.LockAsync())
            {
                //сбрасываем соединение с устройством
                _connection?.Dispose();
                _connection = null;
                IsReady = false;
            }
        }

        /// <summary>
        /// Opens a separate PBAP connection just for this read and disposes it afterwards. Each
        /// parsed vCard overwrites OwnerContactExt, so the last non-null card wins. Its first phone
        /// number is used, or null if it has none.
        /// </summary>
        protected async Task UpdateOwnerContactAsync(string deviceName)
        {
            using (var connection = PbapConnection.CreateByDeviceName(deviceName))
            {
                var data = await connection.GetAllOwnerVCardsAsync();

                var parser = new vCardParser(data);

                //Каждую вCard:
                foreach (var vCard in parser.GetVCards()
                    .Where(w => w.Item2 != null)
                    .Select(s => s.Item2))
                {
                    var ownerPhone = vCard.Phones.Select(s => s.FullNumber).FirstOrDefault();

                    OwnerContactExt = CreateContact(new ContactInfo(
                        ownerPhone,
                        vCard.FormattedName,
                        null));
                }
            }
        }

        protected override Task<object> InnerLoad(DeviceLoadInfo cfg)
        {
            Logger.Trace($"cfg: {cfg}");

            // Captures DeviceName as it is at load time; a later change to the property does not
            // reach the keep-alive loop.
            return Task.FromResult<object>(new StateObject(DeviceName));
        }


        private async Task CreateConnectionIfNeeded(string deviceName)
        {
            using (await _connectionLock.LockAsync())
            {
                // Checked under the lock, so concurrent callers cannot create two connections.
                if (_connection != null) return;

                Logger.Debug("Trying to locate the device with " + deviceName);

                //обнаружение и соединение с устройством
                var conn = HFP.HfpConnection.CreateByDeviceName(deviceName);
                //Обработчики событий отправки и чтения
                conn.Sent += OnBeginWrite;
                // The handlers are attached before EstablishAsync so that traffic during
                // connection set-up is logged as well.
                conn.Received += OnEndRead;
                Logger.Debug($"Device {deviceName} was found. Establishing connection");

                try
                {
                    await conn.EstablishAsync();
                }
                catch
                {
                    // On failure the half-built connection is disposed and _connection stays null,
                    // so the next keep-alive pass retries from scratch.
                    conn.Dispose();
                    throw;
                }

                Logger.Debug("Connection established!");

                _connection = conn;

                // Readiness is reported only after the link is fully established and stored.
                ReadyState(true, HookState.Ready);
            }
        }


        private void OnEndRead(object sender, HFP.EventArgs.DataEventArgs e)
        {
            // Logs each received buffer under the device type name with its encoding.
            DataLogger.Log(DeviceType.ToString(), DataDirection.Read, e.Buffer, e.Encoding);
        }


        private void OnBeginWrite(object sender, HFP.EventArgs.DataEventArgs e)
        {
            // Same as OnEndRead, but for outgoing data.
            DataLogger.Log(DeviceType.ToString(), DataDirection.Write, e.Buffer, e.Encoding);
        }

        #endregion

        public string DeviceName { get; set; }

        protected override Task InnerUnload(bool reset)
        {
            // The reset flag is not used; unloading always just tears down the connection.
            return DropConnection();
        }

        public override IFeature GetFeature(FeatureType type)
        {
            switch (type)
            {
                case FeatureType.Telephony:
                    return _telephonyFeature;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Each pass ensures a connection, loads the owner vCard on the first pass, then syncs
        /// calls from the phone. Timeouts are tolerated up to a limit; any other failure tears the
        /// link down.
        /// </summary>
        protected override async Task KeepAliveProc(KeepAliveState arg)
        {
            var state = (StateObject)arg.InitialState;
            // Sets the wait before the next pass on every run, including runs that end in an
            // exception.
            arg.NextIterationDelay = 1500;

            try
            {
                await CreateConnectionIfNeeded(state.DeviceName);

                if (arg.IsFirstTime)
                {
                    Logger.Trace("First time. Trying to collect the owner vCard from " + state.DeviceName);

                    await UpdateOwnerContactAsync(state.DeviceName);

                    Logger.Trace("Owner vCard collected from " + state.DeviceName);
                }
                
                // Отправка ответа keep-alive
                HFP.Commands.ClccCommand clccAnswer = null;
                // The lock is held only for the query; parsing happens after it is released, so
                // call-hub updates never block phone commands.
                using (await _connectionLock.LockAsync())
                {
                    if (_connection != null)
                    {
                        Logger.Trace("Getting current calls from the device");
                        clccAnswer = await _connection.GetCurrentCallsAsync();
                    }
                }
                
                // Clears the hub when the list is empty, and also when clccAnswer is null because
                // no connection was present.
                if (clccAnswer?.Entries.Any() ?? false)
                    _telephonyFeature.ParseCalls(clccAnswer);
                else
                    _telephonyFeature.CallHub.ClearCalls();

                Logger.Trace($"Current calls: {clccAnswer}");
                // Only a fully successful pass resets the timeout counter.
                state.ExceptionCount = 0;
            }
            catch (Exception ex)
            {
                if (ex is TimeoutException)
                {
                    // Post-increment logs the old value: the first timeout logs 0 and leaves the
                    // counter at 1. The fifth consecutive timeout logs 4, reaches 5, and falls
                    // through to disconnect. Earlier ones return and swallow the exception.
                    Logger.Trace($"No data returned ({state.ExceptionCount++} out of 5)");

                    //Переподключение при exceptionCount раз
                    if (state.ExceptionCount < 5)
                        return;
                }

                // Reached on the fifth timeout or on any other exception. It marks the hook
                // disconnected, resets the counter, drops the link and rethrows to the base
                // keep-alive code.
                _telephonyFeature.HookState = HookState.Disconnected;
                state.ExceptionCount = 0;
                await DropConnection();

                throw;
            }
        }
    }
}
