using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NS_NXDevice;

namespace NX_WirelessCommsLIB
{
    public class OnMultiBlocksAsync_ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Counted in 512-byte blocks received so far in the current request.
        /// </summary>
        public int BlockCountReceived;
    }

    public class OnMultiBlocksAsync_CompletedEventArgs : EventArgs
    {
        /// <summary>
        /// True when 5 seconds passed with no data, or the link failed; the buffer then holds only
        /// what arrived before.
        /// </summary>
        public bool TimeoutError;
        public NXMultiBlockParameterItem multiBlockParameterItem;
    }
}
