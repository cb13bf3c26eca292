/*
 * Holds one WiFi device connection: its socket, a 10 MB receive buffer, received text, assorted
 * device and database fields, and the send and receive operations on that socket. The listener
 * stores the first chunk in buffer and its length in bytesToRead; BeginLogin then turns those
 * bytes into ConnectionString. Sends go out asynchronously, and SendRead adds a short wait and
 * drains any reply. Dispose closes the socket and drops the buffers, after which the I/O methods
 * have no socket to use.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace NS_NXDevice
{
    /// <summary>
    /// State object for reading client data asynchronously  
    /// </summary>
    public class NXDevice_StateObject : IDisposable
    {
        // Client  socket.
        public Socket workSocket = null;
        // Size of receive buffer.  
        public enum SOType { None, Consumer, Producer }
        /// <summary>
        /// Static and read when each instance is created, so a change affects only later instances;
        /// 10 * 1048576 is 10,485,760 bytes per connection.
        /// </summary>
        public static int BufferSize = 10 *1048576; //10MB
        public SOType sotState = SOType.None;

        public string deviceMAC_ADDRESS;
        public string clientGuid;
        public string clientName;
        public int clientID;
        public int fkCPID = -1;
        public string dbFilePath;
        public int fkTLOGID;
        public string dbFilePathProducers;



        // Receive buffer.  
        public byte[] buffer = new byte[BufferSize];
        /// <summary>
        /// Offset in buffer where the next receive writes; RemoteClientReadCallback advances it by
        /// each chunk, so chunks are stored back to back.
        /// </summary>
        public int byteCount = 0;
        /// <summary>
        /// Byte count of the latest receive: first the chunk read by the listener, then each chunk
        /// from RemoteClientReadCallback.
        /// </summary>
        public int bytesToRead = 0;
        // Received data string.  
        public StringBuilder sb = new StringBuilder();
        private DateTime dtStart = DateTime.Now;
        private DateTime dtEnd;
        private TimeSpan ts;
        private bool isError = false;
        private string errorMsg = "";
        public string ConnectionString { get; set; }
        /// <summary>
        /// Returns null until BeginLogin has set ConnectionString.
        /// </summary>
        public override string ToString() { return ConnectionString; }

        public void Dispose()
        {
            StateObjectShutDown(this);
        }

        /// <summary>
        /// After this runs, buffer and sb are null, so BeginLogin or another receive would throw. A
        /// second call only nulls the fields again, because workSocket is already null.
        /// </summary>
        private void StateObjectShutDown(NXDevice_StateObject state)
        {
            if (state != null)
            {
                if (state.workSocket != null)
                {
                    state.workSocket.Shutdown(SocketShutdown.Both);
                    state.workSocket.Close();
                }
                state.buffer = null;
                state.sb = null; state.workSocket = null;
            }
        }

        /// <summary>
        /// Decodes the first bytesToRead bytes of buffer as ASCII, appends them to sb and keeps the
        /// whole builder text as ConnectionString; it always returns true.
        /// </summary>
        public bool BeginLogin()
        {
            sb.Append(Encoding.ASCII.GetString(buffer, 0, bytesToRead));
            ConnectionString = sb.ToString();
            Raise_DispatchMsg_Event("New NX_Device Connection Accepted");
            return true;

        }
        public void RemoteClientReadCallback(IAsyncResult ar)
        {
            
            try
            {
               // Read data from the remote device.
                bytesToRead = workSocket.EndReceive(ar);
                // sb is cleared on each receive, so it holds only the latest chunk, while buffer
                // keeps every chunk from offset 0 up to byteCount.
                sb.Clear();
                sb.Append(Encoding.ASCII.GetString(buffer, byteCount, bytesToRead));
                byteCount += bytesToRead;

                // Nothing read means the device closed the connection.
                if (bytesToRead > 0)
                    workSocket.BeginReceive(buffer, byteCount, buffer.Length - byteCount, 0,
                     new AsyncCallback(RemoteClientReadCallback), this);
            }
            catch (Exception) { }
        }
        public delegate void DispatchMsg_EventHandler(object sender, string msg);
        public event DispatchMsg_EventHandler dispatchMsgHandler;
        private void Raise_DispatchMsg_Event(string msg)
        {
            if (dispatchMsgHandler != null)
                dispatchMsgHandler(this, msg);
        }
        public void Send(string data)
        {
            // Convert the string data to byte data using ASCII encoding.  
            byte[] byteData = Encoding.ASCII.GetBytes(data);
            Send(byteData);
         
        }
        /// <summary>
        /// Sends byteData and waits 50 ms. Only if NXDevice_OTA_Base.nxWaitForReply returns true
        /// does it replace msg with the bytes already available, read in 64-byte pieces; otherwise
        /// msg keeps the caller's value. The loop stops as soon as Available is zero, so bytes
        /// arriving later stay for the next read.
        /// </summary>
        public void SendRead(byte[] byteData, ref string msg)
        {
            Send(byteData);
            System.Threading.Thread.Sleep(50); //give it time to transmit and collect the RX
            if (NXDevice_OTA_Base.nxWaitForReply(workSocket))
            {
                int bytesRx = 0;
                int received = 0;
                byte[] recvBytes = new byte[64];
                msg = "";
                while ((received = workSocket.Available) > 0)
                {
                    bytesRx = workSocket.Receive(recvBytes);
                    msg += Encoding.ASCII.GetString(recvBytes, 0, bytesRx);
                }
            }
            
        }
        /// <summary>
        /// Only a SocketException raised while starting the send is caught and recorded in isError
        /// and errorMsg; a null workSocket raises NullReferenceException to the caller.
        /// </summary>
        public void Send(byte[] byteData)
        {
            try
        {
            workSocket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None,
               new AsyncCallback(SendCallback), workSocket);

        }
        catch (SocketException soex)
        {
            isError = true;
            errorMsg = soex.ToString();
            string msg = string.Format("IN Send Consumer Exception : {0}", errorMsg);
            Console.WriteLine(msg);
        }
    }

        private void SendCallback(IAsyncResult ar)
    {
        try
        {
            // Retrieve the socket from the state object.  
            Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                int bytesSent = handler.EndSend(ar);
            Console.WriteLine("Sent {0} bytes to client.\n", bytesSent);
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());
        }
    }


}
}
