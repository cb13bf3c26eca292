/*
 * Parses a name=value text pair out of a received message frame and keeps the two parts.
 */
using System;
using System.Text;

namespace NX_WirelessCommsLIB
{
    public class NXNET_MSG_NAME_VALUE_PAIR
    {
        public string Name;
        public string Value;
        private byte[] byteArrayMsg;

        public NXNET_MSG_NAME_VALUE_PAIR(byte[] _bytearray)
        {
            byteArrayMsg = _bytearray;
            Get_Msg();
        }
        private void Get_Msg()
        {
            // The text starts at byte 6, and its length is the single byte at index 4 (at most
            // 255), decoded as UTF-8; the message must hold 6 + that length bytes.
            string nvPair = System.Text.Encoding.UTF8.GetString(byteArrayMsg, 6, byteArrayMsg[4]);
            // Splits at the first '=' only: "ssid=a=b" gives Name "ssid" and Value "a=b", and text
            // with no '=' leaves Value empty.
            string[] strNVPair = nvPair.Split(new char[] { '=' }, 2);
            Name = strNVPair[0];
            Value = strNVPair.Length > 1 ? strNVPair[1] : "";
        }
        public override string ToString()
        {
            return Name + "=" + Value;
        }
    }
}
