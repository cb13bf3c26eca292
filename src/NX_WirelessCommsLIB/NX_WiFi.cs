/*
 * Its single lookup method sets the SSID to an empty string and returns false.
 */
using System.Net.Sockets;
using Microsoft.Win32;


namespace NX_WirelessCommsLIB
{
    public class NX_WiFi
    {
        public bool NX_GetNetwork_CurrentConnection_SSIDName(ref string ssidName)
        {
            ssidName = "";

            return (false);
        }
    }
}
