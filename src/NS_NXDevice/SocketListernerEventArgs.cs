/*
 * Plain holder that pairs received bytes with the socket they came from.
 */
using System.Net.Sockets;

namespace NS_NXDevice
{
    public class SocketListernerEventArgs
    {
        public byte[] data;
        public Socket remoteClientSocket;

        public SocketListernerEventArgs() { }
    }
}
