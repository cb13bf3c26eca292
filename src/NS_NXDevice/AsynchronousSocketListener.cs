/*
 * Runs a TCP server on port 4088 that logs devices in from their first message and then collects
 * whatever they send. ServerStart binds the listener and starts an accept chain. Each accept
 * callback starts the next accept, reads the device's first message synchronously, classifies it,
 * replies, stores the connection in stateObjectList and starts a receive chain on it. Progress and
 * errors go out through the serverMsg event, and isError and errorMsg record them. ServerStop sets
 * isShuttingDown before closing anything, so callbacks that complete afterwards return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace NS_NXDevice
{
    /// <summary>
    /// nx_Device Local Host Server 
    /// </summary>
    public class AsynchronousSocketListener : IDisposable
    {
        #region ServerEvent
        // Events Handle 
        public delegate void ServerMsgHandler(object sender, string msg);
        /// <summary>
        /// Handlers run on the thread that raised the message; for socket completions that is a
        /// thread-pool thread, not the UI thread.
        /// </summary>
        public event ServerMsgHandler serverMsg;
        private void DispatchServerMsg(string msg)
        {
            // With no subscriber the message is simply dropped.
            if (serverMsg != null) serverMsg(this, msg);
        }
        #endregion
        public enum enServerType { LocalHost, CalnoVex };

        //Our host address
        private const string theHost = "www.cloudhost.example";// we need to run this server somewhere
        // Our port NO
        private const int thePortNo = 4088;

        /// <summary>
        /// When true, every chunk received after login is also echoed through serverMsg together
        /// with the device's registered name.
        /// </summary>
        public bool isDisplayDeviceMsg = false;

        /// <summary>
        /// Set by ServerStop and not cleared in this class; every callback checks it first, so
        /// completions caused by closing sockets do no work.
        /// </summary>
        private bool isShuttingDown = false;
        // Listen for connections  
        private Socket producerListener;
        /// <summary>
        /// Backlog passed to Listen: how many pending connections the OS queues before an accept
        /// picks them up. It does not limit how many devices stay connected.
        /// </summary>
        private const int maxConnections = 100;
        public string errorMsg = "";
        public bool isError = false;
        private string WelcomeMessage = "Welcome from the CalnoVex IntraPlanetary Cloud Server";
        /// <summary>
        /// Devices that passed the login check. The accept callback adds entries, a zero-byte
        /// receive removes them, and ServerStop or Dispose empties the list.
        /// </summary>
        private List<StateObject> stateObjectList = new List<StateObject>();

        /// <summary>
        /// Time of the previous receive from any device, used for the logged byte rate; one value
        /// is shared by all connections, not kept per device.
        /// </summary>
        private DateTime dtStart = DateTime.Now;
        private DateTime dtEnd;
        private TimeSpan ts;


        /// <summary>
        /// Constructor
        /// </summary>
        public AsynchronousSocketListener()
        {
        }
        #region ServerMethods

        /// <summary>
        /// Start the Server listening on a IP Address
        /// </summary>
        public void ServerStart()
        {
            try
            {
                // Resolves this machine's own name and takes the first address whose text contains
                // NXDevice_Settings.ListenerHostAddress, e.g. a setting of "192.168.1" picks the
                // first 192.168.1.x address. With no match, First throws
                // InvalidOperationException, which the catch below reports, and no listener is
                // bound.
                IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
                IPAddress myIPAddress = ipHostInfo.AddressList.First(a => a.ToString().Contains(NXDevice_Settings.ListenerHostAddress));
                DispatchServerMsg(string.Format("Local Host ipAddress:{0}", myIPAddress));
                DispatchServerMsg(string.Format("Local Host PortNo:{0}", thePortNo));

                IPEndPoint localEndPoint = new IPEndPoint(myIPAddress, thePortNo);
                // The socket's address family follows the chosen address, so an IPv6 match yields
                // an IPv6 listener.
                producerListener = new Socket(myIPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                producerListener.Bind(localEndPoint);
                producerListener.Listen(maxConnections);
                DispatchServerMsg("Now accepting Client connections ...");
                // Only one accept is outstanding at a time; each completion starts the next one
                // inside NewConnectionAcceptCallback, with the listener passed as the async state.
                producerListener.BeginAccept(
                    new AsyncCallback(NewConnectionAcceptCallback), producerListener);
            }

            catch (Exception e)
            {
                // Start failures are only logged; the caller gets no return value or exception and
                // learns of them only through serverMsg or the console.
                System.Console.WriteLine(e.ToString());
                DispatchServerMsg(e.ToString());
            }

        }
        /// <summary>
        /// Stop Server
        /// </summary>
        public void ServerStop()
        {
            try
            {
                // The flag is raised before Close so that the accept callback fired by closing the
                // listener returns instead of calling EndAccept on the closed socket.
                isShuttingDown = true;
                if (producerListener == null) return;
                if (producerListener.Connected)
                {
                    producerListener.Shutdown(SocketShutdown.Both);
                }

                // A linger of one second lets Close wait up to one second for unsent data before
                // the socket is released.
                LingerOption lo = new LingerOption(true, 1);
                producerListener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lo);
                producerListener.Close();
                producerListener = null;
                // After the listener is released, every logged-in device connection is closed and
                // forgotten.
                StateObjectListShutDown();
            }
            catch (SocketException e)
            {
                isError = true;
                DispatchServerMsg(e.ToString());

                // errorMsg is assigned inside the call, so the same text is both stored and
                // printed.
                System.Console.WriteLine("SocketException : {0}", errorMsg = e.ToString());
            }
        }
        /// <summary>
        /// Call back function to process the "Accept" from client
        /// </summary>
        /// <param name="ar"></param>
        public void NewConnectionAcceptCallback(IAsyncResult ar)
        {
            // Closing the listener completes the pending accept; this check keeps that last
            // callback from touching the closed socket.
            if (isShuttingDown) return;

            // Created before the try so the catch blocks can close its socket if one was already
            // accepted.
            StateObject deviceState = new StateObject();
            try
            {
                Socket listener = (Socket)ar.AsyncState;
                // Accept the next device first, so nothing that goes wrong with this one stops the server.
                listener.BeginAccept(
                    new AsyncCallback(NewConnectionAcceptCallback), listener);
                DispatchServerMsg("Accepting next Client connection ...");
                //Completes a pending asynchronous connection attempt
                // Under Mono, BeginAccept with a receive size accepts only once per listener, so the first
                // message is received after a plain accept.
                Socket remoteClientSocket = listener.EndAccept(ar);
                deviceState.workSocket = remoteClientSocket;
                // This Receive blocks the callback thread until the device sends its first chunk
                // (up to BufferSize, 2048 bytes) or closes, so a device that connects and stays
                // silent holds the thread.
                deviceState.bytesRead = remoteClientSocket.Receive(deviceState.buffer);
                
                // The first message is decoded as ASCII and kept in sb; bytes above 127 come out
                // as '?'.
                deviceState.sb.Append(Encoding.ASCII.GetString(deviceState.buffer, 0, deviceState.bytesRead));
                string firstMsg = deviceState.sb.ToString();
                DispatchServerMsg(string.Format("NewConnection 1st MSG: {0} ## {1}", deviceState.bytesRead,firstMsg));

                // A first message containing MAC_ADDRESS anywhere registers the device under
                // everything after its first 12 characters, e.g.
                // "MAC_ADDRESS=00:11:22:33:44:55\r\n" gives "00:11:22:33:44:55". A message of 11
                // characters or fewer makes Substring throw, and the general catch closes the
                // socket.
                if (firstMsg.IndexOf("MAC_ADDRESS") > -1)
                {
                    DispatchServerMsg("Logging IN NXDevice");
                    deviceState.deviceMAC_ADDRESS = firstMsg.Substring(12).Trim();
                    deviceState.sotState = StateObject.SOType.Producer;
                    DispatchServerMsg("Finding IRun_2_ClientLink");
                    
                    // The device is acknowledged with a plain ASCII "OK", sent asynchronously.
                    Send(remoteClientSocket,"OK");
                }
                else if (firstMsg.IndexOf("$AMRPROD") > -1)
                {
                    DispatchServerMsg("Entering AMRPROD");
                    deviceState.sotState = StateObject.SOType.Producer;
                    int devLoc = firstMsg.IndexOf("=");
                    // The unit number is at most the two characters after the first '=', trimmed,
                    // e.g. "$AMRPROD=07\r\n" registers as "AMR_Unit_07" and "$AMRPROD=5\r\n" as
                    // "AMR_Unit_5".
                    deviceState.deviceMAC_ADDRESS = string.Format("AMR_Unit_{0}", firstMsg.Substring(devLoc + 1, Math.Min(2, firstMsg.Length - devLoc - 1)).Trim());
                    DispatchServerMsg("Registered with DBConnectedProducer ");
                    Send(remoteClientSocket, WelcomeMessage);

                }
                else
                {

                    // Any other first message is treated as an unknown device: its socket is shut
                    // down and closed, it never enters stateObjectList and no receive is started.
                    DispatchServerMsg(string.Format("Shutting Down Device: {0}", firstMsg));
                    StateObjectShutDown(deviceState);
                    DispatchServerMsg(string.Format("UNKNOWN DEVICE:{0}", firstMsg));
                    return;
                }

                // Only logged-in devices reach this point, so the list holds Producer entries that
                // have a registered name.
                stateObjectList.Add(deviceState);
                DispatchServerMsg(string.Format("Device-{0}: {1}", deviceState.deviceMAC_ADDRESS, firstMsg));

                // The receive chain reuses the same buffer from offset 0; the first message stays
                // in sb and later chunks are appended after it.
                remoteClientSocket.BeginReceive(deviceState.buffer, 0, StateObject.BufferSize, 
                    SocketFlags.None,new AsyncCallback(RemoteClientReadCallback), deviceState) ;
                DispatchServerMsg("Waiting for Remote messages from this new Client ");

            }
            catch (ArgumentNullException argu)
            {
                isError = true;
                System.Console.WriteLine("ArgumentNullException : {0}", errorMsg = argu.ToString());
            }
            catch (SocketException soex)
            {
                isError = true;
                // If the failure came after EndAccept, the device socket is closed here rather
                // than left open with no receive chain.
                if (deviceState.workSocket != null) deviceState.workSocket.Close();
                DispatchServerMsg("Exception from AcceptCallback Method: " + soex.ToString());

                System.Console.WriteLine("SocketException : {0}", errorMsg = soex.ToString());
            }
            catch (Exception ex)
            {
                isError = true;
                if (deviceState.workSocket != null) deviceState.workSocket.Close();
                DispatchServerMsg("Exception from AcceptCallback Method: " + ex.ToString());

                System.Console.WriteLine("Unexpected exception : {0}", errorMsg = ex.ToString());
            }
        }
        /// <summary>
        /// CallBack for RemoteClient
        /// </summary>
        /// <param name="ar"></param>
        public void RemoteClientReadCallback(IAsyncResult ar)
        {
            if (isShuttingDown) return;

            try
            {
                String content = String.Empty;
                // Retrieve the state object and the handler socket  
                // from the asynchronous state object.  
                StateObject deviceState = (StateObject)ar.AsyncState;
                Socket remoteClientSocket = deviceState.workSocket;
                // Read data from the client socket.
                deviceState.bytesRead = remoteClientSocket.EndReceive(ar);
                // The rate is the bytes of this chunk divided by the seconds since the previous
                // receive from any device, e.g. 1024 bytes 0.5 s after the last read logs
                // "0.5_Rate:2048". It is also logged for the zero-byte read that marks a close.
                ts = DateTime.Now - dtStart;
                DispatchServerMsg(string.Format("{0}_Rate:{1:0}", ts.TotalSeconds, deviceState.bytesRead / ts.TotalSeconds));
                dtStart = DateTime.Now;
                // A positive count means data; zero is how EndReceive reports that the device
                // closed its side.
                if (deviceState.bytesRead > 0)
                {
                    // Keep what the device sent, and show it when device messages are displayed.
                    content = Encoding.ASCII.GetString(deviceState.buffer, deviceState.byteCount, deviceState.bytesRead);
                    deviceState.sb.Append(content);
                    if (isDisplayDeviceMsg) DispatchServerMsg(string.Format("Device-{0}: {1}", deviceState.deviceMAC_ADDRESS, content));
                    // Not all data received. Get more.  
                    remoteClientSocket.BeginReceive(deviceState.buffer, deviceState.byteCount, StateObject.BufferSize - deviceState.byteCount, 
                    SocketFlags.None, new AsyncCallback(RemoteClientReadCallback), deviceState);
                }
                else
                {
                    // The device closed its connection.
                    stateObjectList.Remove(deviceState);
                    // The entry leaves the list before its socket is closed, so ServerStop will
                    // not try to shut it down a second time.
                    StateObjectShutDown(deviceState);
                }
            }
            catch (Exception soex)
            {
                // Any failure ends this device's receive chain: no new BeginReceive is issued, and
                // the entry stays in stateObjectList until ServerStop or Dispose.
                isError = true;
                DispatchServerMsg("Exception from RemoteClientReadCallback Method: " + soex.ToString());

                System.Console.WriteLine("SocketException RemoteClientReadCallback: {0}", errorMsg = soex.ToString());
            }
        }

        /// <summary>
        /// Queues an asynchronous send of the ASCII bytes of data. Only errors thrown while
        /// starting the send are caught here; errors on completion surface in SendCallback.
        /// </summary>
        private void Send(Socket handler, String data)
        {
            // Convert the string data to byte data using ASCII encoding.  
            byte[] byteData = Encoding.ASCII.GetBytes(data);
            // Begin sending the data to the remote device.  
            try
            {
                handler.BeginSend(byteData, 0, byteData.Length, 0
                   , new AsyncCallback(SendCallback), handler);

            }
            catch (SocketException soex)
            {
                isError = true;
                errorMsg = soex.ToString();
                string msg = string.Format("IN Send Consumer Exception : {0}", errorMsg);
                System.Console.WriteLine(msg);
                DispatchServerMsg(msg);
            }
        }

        private void SendCallback(IAsyncResult ar)
        {
            // Sends that complete after ServerStop are neither ended nor logged.
            if (isShuttingDown) return;

            try
            {
                // Retrieve the socket from the state object.  
                Socket remoteClientSocket = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                int bytesSent = remoteClientSocket.EndSend(ar);
                // Completion is written only to the console, not to serverMsg.
                Console.WriteLine("Sent {0} bytes to client.\n", bytesSent);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        #endregion ServerMethods
        #region HelperMethods
        /// <summary>
        /// Shuts down and closes each device socket, disposes the entry, drops its buffer, builder
        /// and socket references, then empties the list.
        /// </summary>
        private void StateObjectListShutDown()
        {
            foreach (StateObject b in stateObjectList)
            {
                if (b.workSocket != null)
                {
                    b.workSocket.Shutdown(SocketShutdown.Both);
                    b.workSocket.Close();
                }
                // StateObject.Dispose has an empty body, so the nulling here is what drops this
                // entry's references to its buffer, text and socket.
                b.Dispose(); b.buffer = null;
                b.sb = null; b.workSocket = null;
            }
            stateObjectList.Clear();
        }

        /// <summary>
        /// Single-device version of the loop above, used for rejected first messages and for
        /// devices that closed; it does not touch stateObjectList.
        /// </summary>
        private void StateObjectShutDown(StateObject state)
        {
            if (state != null)
            {
                if (state.workSocket != null)
                {
                    state.workSocket.Shutdown(SocketShutdown.Both);
                    state.workSocket.Close();
                }
                state.Dispose(); state.buffer = null;
                state.sb = null; state.workSocket = null;
            }
        }
        #endregion
        #region Utilities
        /// <summary>
        /// Releases the device connections the same way as StateObjectListShutDown, but does not
        /// set isShuttingDown or close the listening socket; ServerStop handles those.
        /// </summary>
        public void Dispose()
        {
            foreach (StateObject stateObject in stateObjectList)
            {
                if (stateObject.workSocket != null)
                {
                    stateObject.workSocket.Shutdown(SocketShutdown.Both);
                    stateObject.workSocket.Close();
                }
                stateObject.Dispose(); stateObject.buffer = null;
                stateObject.sb = null; stateObject.workSocket = null;
            }
            stateObjectList.Clear();
        }

        #endregion
    }
}
