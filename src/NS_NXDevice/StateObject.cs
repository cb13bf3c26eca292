using System;
using System.Net.Sockets;
using System.Text;

namespace NS_NXDevice
{
    /// <summary>
    /// State object for reading client data asynchronously  
    /// </summary>
    public class StateObject : IDisposable
    {
        // Client  socket.
        public Socket workSocket = null;
        // Size of receive buffer.  
        public enum SOType { None, Consumer, Producer}
        /// <summary>
        /// Read when each instance allocates its buffer, so changing it affects only objects
        /// created afterwards.
        /// </summary>
        public static int BufferSize = 2048;
        public SOType sotState = SOType.None;

        public string deviceMAC_ADDRESS;
        public string clientGuid;
        public string clientName;
        public int clientID;
        /// <summary>
        /// Starts at -1, while clientID and fkTLOGID start at 0.
        /// </summary>
        public int fkCPID = -1;
        public string dbFilePath;
        public int fkTLOGID;
        public string dbFilePathProducers;



        // Receive buffer.  
        public byte[] buffer = new byte[BufferSize];
        public int byteCount = 0;
        public int bytesRead = 0;
        // Received data string.  
        public StringBuilder sb = new StringBuilder();

        public void Dispose()
        {

        }
    }
}
