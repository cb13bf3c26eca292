using System;
using NS_NXDevice;

namespace NX_WirelessCommsLIB
{
    /// <summary>
    /// Event data raised once per queued download, after the receive loop ends by filling the
    /// buffer or by timing out.
    /// </summary>
    public class OnMultiBlocksAsync_CompletedEventArgs : EventArgs
    {
        public bool TimeoutError = false;
        public NXMultiBlockParameterItem multiBlockParameterItem = null;
    }

    public class OnMultiBlocksAsync_ProgressEventArgs : EventArgs
    {
        public int BlockCountReceived = 0;
    }
}
