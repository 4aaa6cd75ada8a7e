/*
 * A call that keeps the CLCC entry from its update info and removes drop, answer and stop-DTMF
 * from the base call's actions.
 */
using UC.Common;
using UC.Common.Conversation;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Logging;
using Addin.Bluetooth.Device.HFP.Commands;

namespace Addin.Bluetooth.Device
{
    class BluetoothCall : Call
    {
        protected internal BluetoothCall(ITelephonyFeature feature, CallUpdateInfo info)
            : base(feature, info)
        {
            // Data must hold a ClccCommand.Entry, or this cast throws.
            ClccEntry = (ClccCommand.Entry)info.Data;
        }

        public ClccCommand.Entry ClccEntry { get; }

        public override CallAction Actions => base.Actions & ~CallAction.Drop & ~CallAction.Answer & ~CallAction.StopDtmf;
    }
}
