using System.Text;

namespace Addin.Bluetooth.Device.HFP.EventArgs
{
    public class DataEventArgs : System.EventArgs
    {
        public DataEventArgs(byte[] buffer, Encoding encoding)
        {
            Buffer = buffer;
            Encoding = encoding;
        }

        public byte[] Buffer { get; }
        public Encoding Encoding { get; }
    }
}
