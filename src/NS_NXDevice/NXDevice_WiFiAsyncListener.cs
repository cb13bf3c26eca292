/*
 * Runs the TCP listener on port 80 for WiFi devices and hands each new connection, with its first
 * received chunk, to newConnectionEventHandler subscribers as an NXDevice_StateObject. ServerStart
 * picks the local address, binds and starts the accept chain. Each accept callback starts the next
 * accept, reads the first chunk synchronously and raises the event, leaving login and further I/O
 * to the subscriber. Messages go out through serverMsgHandler, and ServerStop raises
 * isShuttingDown before closing, so late callbacks return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace NS_NXDevice
{
    public class NXDevice_WiFiAsyncListener
    {
        public enum enServerType { LocalHost, CalnoVex };
        public delegate void ServerMsgHandler(object sender, string msg);
        public event ServerMsgHandler serverMsgHandler;
        private void DispatchServerMsg(string msg)
        {
            if (serverMsgHandler != null) serverMsgHandler(this, msg);
        }

        public delegate void NewConnectionEventHandler(object sender, NXDevice_StateObject e);
        public event NewConnectionEventHandler newConnectionEventHandler;
        /// <summary>
        /// Raised on the thread that completes the accept, a thread-pool thread rather than the UI
        /// thread; it is protected virtual so a derived listener can intercept connections.
        /// </summary>
        protected virtual void RaiseNewConnectionEvent(NXDevice_StateObject sla)
        {
            if (newConnectionEventHandler != null)
                newConnectionEventHandler(this, sla);
        }

        //Our host address
        private const string theHost = "www.cloudhost.example";// we need to run this server somewhere
        // Our port NO
        private const int thePortNo = 80; //HTTP

        public bool isDisplayDeviceMsg = false;
        /// <summary>
        /// Set by ServerStop and not cleared in this class; the accept callback checks it first.
        /// </summary>
        private bool isShuttingDown = false;
        // Listen for connections  
        private Socket producerListener;
        private const int maxConnections = 100;
        public string errorMsg = "";
        public bool isError = false;

        private List<NXDevice_StateObject> stateObjectList = new List<NXDevice_StateObject>();

        private string WelcomeMessage = "Welcome from the CalnoVex IntraPlanetary Cloud Server";
        public NXDevice_WiFiAsyncListener()
        {
        }
        private void StateObjectListShutDown()
        {
            foreach (NXDevice_StateObject b in stateObjectList)
            {
                if (b.workSocket != null)
                {
                    b.workSocket.Shutdown(SocketShutdown.Both);
                    b.workSocket.Close();
                }
                b.Dispose(); b.buffer = null;
                b.sb = null; b.workSocket = null;
            }
            stateObjectList.Clear();
        }

        /// <summary>
        /// Same order as AsynchronousSocketListener.ServerStop: flag first, then a one-second
        /// linger close of the listener, then every listed device connection.
        /// </summary>
        public void ServerStop()
        {
            try
            {
                isShuttingDown = true;
                if (producerListener == null) return;
                if (producerListener.Connected)
                {
                    producerListener.Shutdown(SocketShutdown.Both);
                }

                LingerOption lo = new LingerOption(true, 1);
                producerListener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lo);
                producerListener.Close();
                producerListener = null;
                StateObjectListShutDown();

            }
            catch (SocketException e)
            {
                isError = true;
                DispatchServerMsg(e.ToString());
                Console.WriteLine("SocketException : {0}", errorMsg = e.ToString());
            }
        }



        public bool ServerStart()
        {
            // Name resolution runs outside the try, so its exceptions reach the caller.
            IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
            int myIndex = -1;
            for(int i=0; i< ipHostInfo.AddressList.Length;i++)
            {
                string myip = ipHostInfo.AddressList[i].ToString();
                if (myip.Contains(NXDevice_Settings.ListenerHostAddress))
                {
                    myIndex = i;
                    break;
                }
            }
            // A missing address returns false before any socket is created, e.g. a setting of
            // "10.0.0" on a machine with only 192.168.x.x addresses fails here.
            if (myIndex == -1) return false;

            IPAddress myIPAddress = ipHostInfo.AddressList[myIndex];
            
       
                IPEndPoint localEndPoint = new IPEndPoint(myIPAddress, thePortNo);
            DispatchServerMsg(string.Format("Local Host ipAddress:{0}", myIPAddress));
            DispatchServerMsg(string.Format("Local Host PortNo:{0}", thePortNo));
            // The socket's address family follows the chosen address; a bind or listen failure
            // below is caught and reported as false.
            producerListener = new Socket(myIPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                producerListener.Bind(localEndPoint);
                producerListener.Listen(maxConnections);
                DispatchServerMsg("Now accepting Client connections ...");
                producerListener.BeginAccept(
                    new AsyncCallback(NewConnectionAcceptCallback), producerListener);
            }

            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
                DispatchServerMsg(e.ToString());
                return false ;
            }
            // true only means the first BeginAccept was issued; connections arrive later through
            // the callback.
            return true;

        }

        public void NewConnectionAcceptCallback(IAsyncResult ar)
        {
            if (isShuttingDown) return;
            try
            {
                Socket listener = (Socket)ar.AsyncState;
                // Accept the next device first, so nothing that goes wrong with this one stops the server.
                listener.BeginAccept(
                    new AsyncCallback(NewConnectionAcceptCallback), listener);
                DispatchServerMsg("Accepting next Client connection ...");
                // A new state object with its own 10 MB buffer is created for every accepted
                // connection.
                NXDevice_StateObject deviceState = new NXDevice_StateObject();
                //Completes a pending asynchronous connection attempt
                // Under Mono, BeginAccept with a receive size accepts only once per listener, so the first
                // message is received after a plain accept.
                Socket remoteClientSocket = listener.EndAccept(ar);
                // Blocks until the first chunk arrives; with the 10 MB buffer one Receive returns
                // whatever is available, not a fixed length.
                deviceState.bytesToRead = remoteClientSocket.Receive(deviceState.buffer);
                deviceState.workSocket = remoteClientSocket;
                // bytesToRead and workSocket are set before the event so a handler can call
                // BeginLogin and Send straight away.
                RaiseNewConnectionEvent(deviceState);

            }
            catch (ArgumentNullException argu)
            {
                isError = true;
                System.Console.WriteLine("ArgumentNullException : {0}", errorMsg = argu.ToString());
            }
            catch (SocketException soex)
            {
                isError = true;
                DispatchServerMsg("Exception from AcceptCallback Method: " + soex.ToString());

                System.Console.WriteLine("SocketException : {0}", errorMsg = soex.ToString());
            }
            catch (Exception ex)
            {
                isError = true;
                DispatchServerMsg("Exception from AcceptCallback Method: " + ex.ToString());
                System.Console.WriteLine("Unexpected exception : {0}", errorMsg = ex.ToString());
            }
        }

    }
}
