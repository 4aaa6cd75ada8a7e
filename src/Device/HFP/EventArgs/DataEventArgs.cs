/*
 * Carries the raw bytes of one line sent to or read from the phone, with the encoding to read them
 * by, ASCII unless set.
 */
using System.Text;

namespace Addin.Bluetooth.Device.HFP.EventArgs
{
    public class DataEventArgs : System.EventArgs
    {
        public byte[] Buffer { get; set; }
        public Encoding Encoding { get; set; } = Encoding.ASCII;
    }
}
