namespace Addin.Bluetooth.Device.HFP.Common
{
    public enum CallStatus
    {
        Active = 0,
        Held = 1,
        Dialing = 2,
        Alerting = 3,
        Incoming = 4,
        Waiting = 5,
        CallHeld = 6
    }
}
