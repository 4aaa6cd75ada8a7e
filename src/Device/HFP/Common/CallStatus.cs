/*
 * Call states in the order of the +CLCC stat values 0 to 6, so a parsed number casts directly to
 * its member.
 */
namespace Addin.Bluetooth.Device.HFP.Common
{
    public enum CallStatus
    {
        Active,
        Held,
        Dialing,
        Alerting,
        Incoming,
        Waiting,
        CallHeld
    }
}
