/*
 * Drives one device over a single TCP socket: it connects and disconnects, sends commands
 * asynchronously, and reads replies by polling Socket.Available. Each command method sends its
 * request through base-class helpers, sleeps 50 ms, and then drains the reply into a fixed buffer,
 * returning it as ASCII text or a struct. The connect and send paths catch exceptions and record
 * them in the shared isError and errorMsg fields instead of throwing. Multi-block downloads are
 * queued by NX_Session_Download and handled one at a time by the thread that
 * nxMultiBlock_StartThreads starts. NXDevice_Stop_NXDeviceStreamingThread ends that thread once
 * the queue drains.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using NS_NXDevice;

namespace NX_WirelessCommsLIB
{
    public delegate void OnMultiBlocksAsync_CompletedEvent(object sender, OnMultiBlocksAsync_CompletedEventArgs e);
    public delegate void OnMultiBlocksAsync_ProgressEvent(object sender, OnMultiBlocksAsync_ProgressEventArgs e);

    /// <summary>
    /// Every device call on this class blocks the caller until the socket has bytes, or for 5 s
    /// at most, except the block download, which runs on its own thread fed from a queue.
    /// </summary>
    public class NXDevice_NxNet_WiFi_Client : NXDevice_OTA_Base
    {
        /// <summary>
        /// Holds the text of the most recently caught exception, assigned inside the console write
        /// calls.
        /// </summary>
        public string   errorMsg { get; set; }
        /// <summary>
        /// This flag stays set once raised. Only ConnectionOpen clears it, so a failed send keeps
        /// it true until the next connect.
        /// </summary>
        public bool     isError = false;
        /// <summary>
        /// Null whenever there is no connection. The reply loops use it directly, with no null
        /// check of their own.
        /// </summary>
        public Socket   nxClientSocketStream = null;

        /// <summary>
        /// The worker running NXDevice_SDCard_ReadBlocks_Thread, replaced each time
        /// nxMultiBlock_StartThreads runs.
        /// </summary>
        Thread      NXDeviceClient_SocketStreamThread = null;

        /// <summary>
        /// An unbounded queue of download requests, created once per instance. After CompleteAdding
        /// it cannot be reopened, and adding to it throws InvalidOperationException.
        /// </summary>
        BlockingCollection<NXMultiBlockParameterItem> bcMultiBlockParameterItem = new BlockingCollection<NXMultiBlockParameterItem>();

        /// <summary>
        /// Both events are raised on the download thread, not on the thread that queued the
        /// request.
        /// </summary>
        public event OnMultiBlocksAsync_CompletedEvent  OnMultiBlocksAsync_CompletedEvent_Handler = null;
        public event OnMultiBlocksAsync_ProgressEvent   OnMultiBlocksAsync_ProgressEvent_Handler  = null;

        /// <summary>
        /// Holds no setup; the socket is created only by ConnectionOpen.
        /// </summary>
        public NXDevice_NxNet_WiFi_Client()
        {
        }

        /// <summary>
        /// Appends CR LF to the message before handing it to Print, which writes it to the console.
        /// </summary>
        public void NXDisplayAppMessage_Println(string msg)
        {
            NXDisplayAppMessage_Print(msg + "\r\n");
        }
        private void NXDisplayAppMessage_Print(string msg) {

            Console.WriteLine(msg);

        }

        /// <summary>
        /// Closes and releases the socket without a Shutdown call, then nulls the field so
        /// IsConnected reports false.
        /// </summary>
        public override void nxDispose()
        {
            if (nxClientSocketStream != null)
            {
                nxClientSocketStream.Close();
                nxClientSocketStream.Dispose();
                nxClientSocketStream = null;
            }
        }

        /// <summary>
        /// Socket.Connected reflects the last completed operation, so a peer that has gone away can
        /// still read as connected until a send or receive fails.
        /// </summary>
        public bool IsConnected()
        {
            if (nxClientSocketStream != null)
                return (nxClientSocketStream.Connected);
            else
                return (false);
        }

        /// <summary>
        /// Shutdown before Close lets both directions end in order. Any exception here sets isError
        /// and is printed rather than rethrown.
        /// </summary>
        public void ConnectionClose()
        {
            try 
            {
                if (nxClientSocketStream != null)
                {
                    nxClientSocketStream.Shutdown(SocketShutdown.Both);
                    nxClientSocketStream.Close();
                    nxClientSocketStream = null;
                }

                NXDisplayAppMessage_Println("Socket disconnected");

            }
            catch (Exception ex) 
            {
                isError = true;
                NXDisplayAppMessage_Println(errorMsg = ex.ToString());
            }
        }

        /// <summary>
        /// Returns true only if Connect succeeds. A malformed address makes IPAddress.Parse throw,
        /// which the outer catch turns into a false result with errorMsg set.
        /// </summary>
        public bool ConnectionOpen(String nxIPAddress, int portNumber)
        {
            try
            {
                var ipAddress = IPAddress.Parse(nxIPAddress);

                IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, portNumber);

                // Any previous connection is closed first, so the instance never holds two
                // sockets.
                if (nxClientSocketStream != null)
                {
                    ConnectionClose();
                }

                // isError is cleared after the old socket is closed, so earlier failures do not
                // decide this call's result.
                isError = false;
                nxClientSocketStream = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Each poll-and-Receive call can take up to this many bytes at once.
                nxClientSocketStream.ReceiveBufferSize = 8192;
                nxClientSocketStream.SendBufferSize = 8192;

                try
                {
                    nxClientSocketStream.Connect(ipEndPoint);

                    Console.WriteLine("Socket connected to {0}", nxClientSocketStream.RemoteEndPoint.ToString());
                }

                catch (ArgumentNullException ae)
                {
                    isError = true;
                    Console.WriteLine("ArgumentNullException : {0}", errorMsg = ae.ToString());
                }

                catch (SocketException se)
                {
                    isError = true;
                    Console.WriteLine("SocketException : {0}", errorMsg = se.ToString());
                }

                catch (Exception e)
                {
                    isError = true;
                    Console.WriteLine("Unexpected exception : {0}", errorMsg = e.ToString());
                }
            }

            catch (Exception ex2)
            {
                isError = true;
                Console.WriteLine(errorMsg = ex2.ToString());
            }

            return (!isError);
        }

        /// <summary>
        /// Returns before the bytes are sent. Failures that occur later surface only in
        /// SendCallback. A null socket throws here and lands in the general catch.
        /// </summary>
        public override void nxSendBytes(byte[] byteData)
        {
            try
            {
                // Send is asynchronous and errors inside the send surface in SendCallback, which
                // flags them in isError.
                nxClientSocketStream.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), nxClientSocketStream);
            }
            catch (SocketException se)
            {
                isError = true;
                Console.WriteLine("SocketException : {0}", errorMsg = se.ToString());
            }
            catch (Exception e)
            {
                isError = true;
                Console.WriteLine("Unexpected exception : {0}", errorMsg = e.ToString());
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the send finishes. EndSend rethrows any send failure,
        /// which then sets isError.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket handler = (Socket)ar.AsyncState;
                int bytesSent = handler.EndSend(ar);
            }
            catch (Exception e)
            {
                isError = true;
                Console.WriteLine(errorMsg = e.ToString());
            }
        }

        /// <summary>
        /// Encoding.ASCII replaces every character outside 0–127 with '?', so text with other
        /// characters is not sent unchanged.
        /// </summary>
        public override void nxDBase_WriteLine(string solvitraMsg)
        {
            byte[] byteData = Encoding.ASCII.GetBytes(solvitraMsg);
            nxSendBytes(byteData);
        }

        public override void nxReadBytes(byte[] byteData)
        {
        }

        /// <summary>
        /// Requests the single file-system metadata block. If no reply arrives, fmi is left
        /// unchanged. Otherwise the struct is read from the buffer's first 44 bytes, and any bytes
        /// that never arrived stay zero.
        /// </summary>
        public override void nxGet_FileSystemMetaData(ref NX_FILE_SYSTEM_METADATA_STRUCT_ITEM fmi)
        {
            int byteCount = 0;
            byte[] rxData = new byte[NXDevice_Constants.BlockByteSize];
            int available = 0;

            nxDBase_SendCmd_GetDataBlock(NXDevice_Constants.MX_BA_FILE_SYSTEM_METADATA_BLOCK, 1);

            System.Threading.Thread.Sleep(50);

            if (nxWaitForReply(nxClientSocketStream))
            {
                // Reads on, packet by packet, until the whole block is in.
                while (byteCount < rxData.Length && nxWaitForReply(nxClientSocketStream) && (available = nxClientSocketStream.Available) > 0)
                {
                    byteCount += nxClientSocketStream.Receive(rxData, byteCount, Math.Min(available, rxData.Length - byteCount), SocketFlags.None);
                }

                fmi = NXBufferOverlayHelper<NX_FILE_SYSTEM_METADATA_STRUCT_ITEM>.ByteArrayToObject(rxData);
            }

        }

        /// <summary>
        /// Up to 1024 bytes of reply are returned as ASCII. The loop ends at the first moment
        /// Available is zero, so msg holds only what arrived by then. If no reply arrives at all,
        /// msg is untouched.
        /// </summary>
        public override void nxGet_FirmwareVersion(ref string msg)
        {
            int byteCount = 0;
            byte[] rxData = new byte[1024];
            int available = 0;


            nxDBase_SendCmd_GetFirmwareVersion();

            System.Threading.Thread.Sleep(50);

            if (nxWaitForReply(nxClientSocketStream))
            {
                while (byteCount < rxData.Length && (available = nxClientSocketStream.Available) > 0)
                {
                    byteCount += nxClientSocketStream.Receive(rxData, byteCount, Math.Min(available, rxData.Length - byteCount), SocketFlags.None);
                }

                msg = Encoding.ASCII.GetString(rxData, 0, byteCount);
            }

        }

        /// <summary>
        /// Follows the same send, wait, and drain pattern as the firmware-version query, but for
        /// the card-format command.
        /// </summary>
        public void nxFormat_SdCard(ref string msg)
        {
            int byteCount = 0;
            byte[] rxData = new byte[1024];
            int available = 0;


            nxDBase_SendCmd_Format_SdCard();

            System.Threading.Thread.Sleep(50);

            if (nxWaitForReply(nxClientSocketStream))
            {
                while (byteCount < rxData.Length && (available = nxClientSocketStream.Available) > 0)
                {
                    byteCount += nxClientSocketStream.Receive(rxData, byteCount, Math.Min(available, rxData.Length - byteCount), SocketFlags.None);
                }

                msg = Encoding.ASCII.GetString(rxData, 0, byteCount);
            }
        }

        /// <summary>
        /// Follows the same send, wait, and drain pattern, here for the command-mode switch.
        /// </summary>
        public void nxDevice_Set_Cmd_Mode(ref string msg)
        {
            int byteCount = 0;
            byte[] rxData = new byte[1024];
            int available = 0;


            nxDBase_SendCmd_SetCmdMode();

            System.Threading.Thread.Sleep(50);

            if (nxWaitForReply(nxClientSocketStream))
            {
                while (byteCount < rxData.Length && (available = nxClientSocketStream.Available) > 0)
                {
                    byteCount += nxClientSocketStream.Receive(rxData, byteCount, Math.Min(available, rxData.Length - byteCount), SocketFlags.None);
                }

                msg = Encoding.ASCII.GetString(rxData, 0, byteCount);
            }
        }

        /// <summary>
        /// Follows the same send, wait, and drain pattern, here for the data-mode switch.
        /// </summary>
        public void nxDevice_Set_Data_Mode(ref string msg)
        {
            int byteCount = 0;
            byte[] rxData = new byte[1024];
            int available = 0;


            nxDBase_SendCmd_SetDataMode();

            System.Threading.Thread.Sleep(50);

            if (nxWaitForReply(nxClientSocketStream))
            {
                while (byteCount < rxData.Length && (available = nxClientSocketStream.Available) > 0)
                {
                    byteCount += nxClientSocketStream.Receive(rxData, byteCount, Math.Min(available, rxData.Length - byteCount), SocketFlags.None);
                }

                msg = Encoding.ASCII.GetString(rxData, 0, byteCount);
            }
        }

        /// <summary>
        /// Replaces the caller's array with a fresh 512-byte one. There is no up-front wait check,
        /// so a device that never answers yields a return value of 0 and an all-zero block.
        /// </summary>
        public override int nxGet_SingleBlock(uint blockAddress, ref byte[] byteBlockRx)
        {
            nxDBase_SendCmd_GetDataBlock(blockAddress, 1);

            System.Threading.Thread.Sleep(50);

            int byteCount = 0;
            int available = 0;

            byteBlockRx = new byte[NXDevice_Constants.BlockByteSize];

            // Returns how many bytes actually arrived, less than 512 only if the reply stopped short.
            while (byteCount < byteBlockRx.Length && nxWaitForReply(nxClientSocketStream) && (available = nxClientSocketStream.Available) > 0)
            {
                byteCount += nxClientSocketStream.Receive(byteBlockRx, byteCount, Math.Min(available, byteBlockRx.Length - byteCount), SocketFlags.None);
            }

            return byteCount;
        }

        /// <summary>
        /// Leaves fmiList untouched when there is no socket. Otherwise it builds a new list of
        /// exactly mxFS_MaxFileCount entries, including slots whose block arrived short or empty.
        /// With a 50 ms sleep per slot, the call takes at least about one second.
        /// </summary>
        public override void nxGet_FileList_MetaData(ref List<NX_File_MetaData_Item> fmiList)
        {
            uint BlockAddress;

            if (nxClientSocketStream != null)
            {
                fmiList = new List<NX_File_MetaData_Item>();

                // Each file's metadata is fetched with its own one-block request, in order.
                for (int i = 0; i < NXDevice_Constants.mxFS_MaxFileCount; i++)
                {

                    // The base class maps slot index i to the block where that file's metadata is
                    // stored.
                    BlockAddress = nxDBase_GetFile_StartBlockAddress(i);

                    nxDBase_SendCmd_GetDataBlock(BlockAddress, 1);

                    System.Threading.Thread.Sleep(50);

                    int byteCount = 0;
                    int available = 0;
                    byte[] rxData = new byte[NXDevice_Constants.BlockByteSize];

                    while (byteCount < rxData.Length && nxWaitForReply(nxClientSocketStream) && (available = nxClientSocketStream.Available) > 0)
                    {
                        byteCount += nxClientSocketStream.Receive(rxData, byteCount, Math.Min(available, rxData.Length - byteCount), SocketFlags.None);
                    }

                    // Only the first 52 bytes of the 512-byte block are interpreted, following the
                    // packed NX_FILE_METADATA_STRUCT_ITEM layout.
                    NX_FILE_METADATA_STRUCT_ITEM fmi = NXBufferOverlayHelper<NX_FILE_METADATA_STRUCT_ITEM>.ByteArrayToObject(rxData);

                    NX_File_MetaData_Item fmItem = new NX_File_MetaData_Item();

 
                    fmItem.BlockLabel           = fmi.BlockLabel;
                    fmItem.BlockAddressOf_File  = fmi.BlockAddressOf_File;
                    fmItem.DataBlockCount       = fmi.DataBlockCount;
                    fmItem.FileUsedCount        = fmi.FileUsedCount;
 
                    fmItem.year = fmi.year;
                    fmItem.mon  = fmi.mon;
                    fmItem.day  = fmi.day;
                    fmItem.hour = fmi.hour;
                    fmItem.min  = fmi.min;
                    fmItem.sec  = fmi.sec;

                    fmiList.Add(fmItem);

                }
            }
        }

        /// <summary>
        /// Does nothing without an open socket. Any earlier worker is aborted and replaced. The new
        /// thread is a foreground thread, so it keeps the process alive until the queue is
        /// completed.
        /// </summary>
        public void nxMultiBlock_StartThreads()
		{
            if (nxClientSocketStream != null)
            {
                if (NXDeviceClient_SocketStreamThread != null)
                {
                    NXDeviceClient_SocketStreamThread.Abort();
                    NXDeviceClient_SocketStreamThread = null;
                }
   
                NXDeviceClient_SocketStreamThread = new Thread(NXDevice_SDCard_ReadBlocks_Thread);
                NXDeviceClient_SocketStreamThread.Start();
            }
        }

        /// <summary>
        /// After CompleteAdding, the worker finishes every request already queued and then leaves
        /// its foreach. Later calls to NX_Session_Download throw.
        /// </summary>
        public void NXDevice_Stop_NXDeviceStreamingThread()
        {
            bcMultiBlockParameterItem.CompleteAdding();
        }

        /// <summary>
        /// TryAdd on this unbounded collection returns at once. The request waits in the queue
        /// until the worker reaches it.
        /// </summary>
        public void NX_Session_Download(NXMultiBlockParameterItem mbpItem)
        {
            bcMultiBlockParameterItem.TryAdd(mbpItem);
        }

        /// <summary>
        /// For each queued request, sends one command for BlockCount blocks and polls Available in
        /// a loop, filling rxBuffer until the expected byte count or the buffer's end. 50,000,000
        /// ticks of 100 ns make 5 s. The clock resets on every receipt, so the limit is 5 s of
        /// silence, not the total download time.
        /// </summary>
        private void NXDevice_SDCard_ReadBlocks_Thread()
        {
            long TicksMaximumTimeout = 50000000;
            long TicksElapsed = 0;
            DateTime DateTimeStart = DateTime.Now;
            bool isTimeoutError = false;

            foreach (NXMultiBlockParameterItem mbItem in bcMultiBlockParameterItem.GetConsumingEnumerable())
            {
                int nxAvailable = 0;
                int expectedNumberOfBytes = mbItem.Get_ExpectedNumberOfBytes();

                int byteCount = 0;
                // The progress step is one hundredth of the block count; for 2000 blocks, an event
                // fires about every 20 blocks. Below 100 blocks the step is 0, so every receive
                // raises an event and the mark never moves.
                int progressMarkBlock = (int)mbItem.BlockCount / 100;
                int progressStepBlock = progressMarkBlock;

                isTimeoutError = false;

                nxDBase_SendCmd_GetDataBlock(mbItem.dataBlock_StartAddress, mbItem.BlockCount);

                DateTimeStart = DateTime.Now;

                int progressBlock = 0;

                try
                {
                    // Both bounds apply, so the loop never writes past rxBuffer even when more
                    // bytes are expected than it holds.
                    while (byteCount < expectedNumberOfBytes && byteCount < mbItem.rxBuffer.Length)
                    {
                        nxAvailable = nxClientSocketStream.Available;

                        if (nxAvailable > 0)
                        {
                            byteCount += nxClientSocketStream.Receive(mbItem.rxBuffer, byteCount, Math.Min(nxAvailable, mbItem.rxBuffer.Length - byteCount), SocketFlags.None);
                        
                            // Counts whole blocks only; 1300 bytes gives 2.
                            progressBlock = byteCount / NXDevice_Constants.BlockByteSize;
                            if ( progressBlock >= progressMarkBlock)
                            {
                                if (OnMultiBlocksAsync_ProgressEvent_Handler != null)
                                    OnMultiBlocksAsync_ProgressEvent_Handler(this, new OnMultiBlocksAsync_ProgressEventArgs() { BlockCountReceived = progressBlock });
                                // The mark advances by a single step even if one receive passed
                                // several marks. With step 20, a jump to 45 blocks moves the mark
                                // only to 40, so the next receive fires again.
                                progressMarkBlock += progressStepBlock;    
                            }

                            // The timeout clock restarts each time data arrives.
                            DateTimeStart = DateTime.Now;
                        }

                        else
    	                {
                            // Time since the last byte arrived, or since the request was sent if
                            // nothing has arrived yet.
                            TicksElapsed = DateTime.Now.Ticks - DateTimeStart.Ticks;

                            if (TicksElapsed > TicksMaximumTimeout)
                            {
                                isTimeoutError = true;
                                break;
                            }
                       }

                    }
                }
                catch (Exception ex)
                {
                    // The link closed or failed under the download; it ends as a timeout does.
                    isTimeoutError = true;
                    isError = true;
                    Console.WriteLine(errorMsg = ex.ToString());
                }
                // Raised once per queued request, whether it completed, timed out, or failed. The
                // buffer may be only partly filled.
                if (OnMultiBlocksAsync_CompletedEvent_Handler != null)
                    OnMultiBlocksAsync_CompletedEvent_Handler(this, new OnMultiBlocksAsync_CompletedEventArgs() { TimeoutError = isTimeoutError, multiBlockParameterItem = mbItem });
            }
        }

        /// <summary>
        /// Inside this class, these nested delegates hide the namespace-level ones of the same
        /// names, so the two events are typed by these nested delegates.
        /// </summary>
        public delegate void OnMultiBlocksAsync_CompletedEvent(object sender, OnMultiBlocksAsync_CompletedEventArgs e);
        public delegate void OnMultiBlocksAsync_ProgressEvent(object sender, OnMultiBlocksAsync_ProgressEventArgs e);

    }
}
