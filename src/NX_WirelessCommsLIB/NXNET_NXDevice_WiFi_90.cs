/*
 * Talks to an NX device over one TCP socket: it sends command frames and reads back replies for
 * status values, file-system metadata and stored data blocks. ConnectionOpen creates and connects
 * the socket that the other members read and write, and ConnectionClose and nxDispose release it.
 * Sends go out asynchronously through nxSendBytes. Most readers follow one pattern: send a
 * command, sleep 50 ms, call nxWaitForReply, then drain whatever the socket holds into a fixed
 * buffer. Bulk downloads are queued with NX_Session_Download and served one at a time by a
 * consumer thread, which reports progress and completion through the two events.
 */
using NS_NXDevice;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Concurrent;
using System.Text;

namespace NX_WirelessCommsLIB
{
    /// <summary>
    /// Overrides the base class's transport members with socket versions;
    /// nxDBase_SendCmd_GetDataBlock, nxWaitForReply, nxDBase_GetFile_StartBlockAddress and the
    /// other command helpers used here are inherited.
    /// </summary>
    public class NXNET_NXDevice_WiFi_90 : NXDevice_OTA_Base
    {
        /// <summary>
        /// Holds the text of the most recent failure. Nothing in this class clears it, so it is
        /// only meaningful while isError is true.
        /// </summary>
        public string errorMsg { get; set; }
        /// <summary>
        /// Null until ConnectionOpen runs and after ConnectionClose or nxDispose. After a failed
        /// connect it still holds the unconnected socket, so a non-null value does not mean
        /// connected.
        /// </summary>
        public Socket nxClientSocketStream = null;
        /// <summary>
        /// Sticky failure flag, set by every catch here, including SendCallback on a thread-pool
        /// thread. Only ConnectionOpen resets it.
        /// </summary>
        public bool isError = false;

        /// <summary>
        /// The single consumer thread that serves queued downloads; nxMultiBlock_StartThreads
        /// replaces it.
        /// </summary>
        Thread NXDeviceClient_SocketStreamThread = null;

        /// <summary>
        /// Unbounded queue between NX_Session_Download (producer) and the consumer thread. It is
        /// created once, so once CompleteAdding has been called it stays completed for this
        /// object's lifetime.
        /// </summary>
        readonly BlockingCollection<NXMultiBlockParameterItem> bcMultiBlockParameterItem = new BlockingCollection<NXMultiBlockParameterItem>();

        #region "EVENTS"
        /// <summary>
        /// Event, when a multi-block download has completed or timed out
        /// </summary>
        public event OnMultiBlocksAsync_CompletedEvent OnMultiBlocksAsync_CompletedEvent_Handler = null;

        /// <summary>
        /// Event, reporting the progress of a multi-block download
        /// </summary>
        public event OnMultiBlocksAsync_ProgressEvent OnMultiBlocksAsync_ProgressEvent_Handler = null;
        #endregion

        public NXNET_NXDevice_WiFi_90()
        {
        }

        public void NXDisplayAppMessage_Println(string msg)
        {
            // Console.WriteLine adds its own line end after this one, so each message is followed
            // by a blank line.
            NXDisplayAppMessage_Print(msg + "\r\n");
        }

        private void NXDisplayAppMessage_Print(string msg)
        {
            Console.WriteLine(msg);
        }

        public override void nxDispose()
        {
            // Unlike ConnectionClose, this skips Shutdown and prints nothing. A second call does
            // nothing because the field is already null. The consumer thread and queue are left as
            // they are.
            if (nxClientSocketStream != null)
            {
                nxClientSocketStream.Close();
                nxClientSocketStream.Dispose();
                nxClientSocketStream = null;
            }
        }

        public bool IsConnected()
        {
            // Socket.Connected reflects the state at the last send or receive, so a peer that has
            // dropped may still read as connected until the next I/O fails.
            if (nxClientSocketStream != null)
                return nxClientSocketStream.Connected;
            else
                return false;
        }

        public void ConnectionClose()
        {
            try
            {
                if (nxClientSocketStream != null)
                {
                    // Shutdown throws on a socket that never connected. In that case Close and the
                    // null assignment are skipped and the failure lands in isError. ConnectionOpen
                    // still replaces the field and clears isError afterwards.
                    nxClientSocketStream.Shutdown(SocketShutdown.Both);
                    nxClientSocketStream.Close();
                    nxClientSocketStream = null;
                }
                // Printed even when there was no socket to close.
                NXDisplayAppMessage_Println("Socket disconnected");
            }
            catch (Exception ex)
            {
                isError = true;
                errorMsg = ex.ToString();
                NXDisplayAppMessage_Println(errorMsg);
            }
        }

        /// <summary>
        /// isError is cleared once any earlier socket is closed, so the result is this connect's own.
        /// </summary>
        public bool ConnectionOpen(string nxIPAddress, int portNumber)
        {
            try
            {
                // Parsing and endpoint creation come first, so a bad address or an out-of-range
                // port throws into the outer catch and returns false while leaving any existing
                // connection untouched.
                IPAddress ipAddress = IPAddress.Parse(nxIPAddress);
                IPEndPoint endPoint = new IPEndPoint(ipAddress, portNumber);

                if (nxClientSocketStream != null)
                {
                    // Any previous socket is closed before the new one is assigned, so only one
                    // socket is ever held in the field.
                    ConnectionClose();
                }

                isError = false;
                // IPv4 only; an IPv6 address parses but fails at Connect and is reported through
                // the inner catches.
                nxClientSocketStream = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                nxClientSocketStream.ReceiveBufferSize = 8192;
                nxClientSocketStream.SendBufferSize = 8192;

                // Connect to the remote endpoint.

                try
                {
                    // Blocking connect. On failure the new, unconnected socket stays in the field.
                    nxClientSocketStream.Connect(endPoint);
                    Console.WriteLine("Socket connected to {0}", nxClientSocketStream.RemoteEndPoint.ToString());
                }
                catch (ArgumentNullException ane)
                {
                    isError = true;
                    Console.WriteLine("ArgumentNullException : {0}", errorMsg = ane.ToString());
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
            catch (Exception ex)
            {
                isError = true;
                Console.WriteLine(errorMsg = ex.ToString());
            }

            return !isError;
        }

        /// <summary>
        /// Asynchronous send; this returns before the bytes leave, and SendCallback records a send
        /// failure in isError.
        /// </summary>
        public override void nxSendBytes(byte[] byteData)
        {
            // A null socket or null byteData throws synchronously and is caught here. The socket
            // itself is passed as the async state, so the callback ends the send on the socket
            // that started it even if the field is replaced meanwhile.
            try
            {
                // Begin sending the data to the remote device.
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
        /// Runs on a thread-pool thread when the send finishes. Its catch keeps EndSend failures
        /// from escaping there, because an unhandled exception on a pool thread would end the
        /// process.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket socket = (Socket)ar.AsyncState;
                // Complete sending the data to the remote device.
                int bytesSent = socket.EndSend(ar);
            }
            catch (Exception ex)
            {
                isError = true;
                Console.WriteLine(errorMsg = ex.ToString());
            }
        }

        public override void nxDBase_WriteLine(string solvitraMsg)
        {

            // Encoding.ASCII turns any character above 127 into '?'. The text is sent as given,
            // with no line terminator added here.
            byte[] byteData = Encoding.ASCII.GetBytes(solvitraMsg);
            nxSendBytes(byteData);
        }

        public override void nxReadBytes(byte[] byteData)
        {
        }

        public override void nxGet_FileSystemMetaData(ref NX_FILE_SYSTEM_METADATA_STRUCT_ITEM fmi)
        {
            // Requests one block at the file-system metadata address. If nxWaitForReply reports no
            // reply, fmi is returned unchanged.
            nxDBase_SendCmd_GetDataBlock(NXDevice_Constants.MX_BA_FILE_SYSTEM_METADATA_BLOCK, 1);
            Thread.Sleep(50);
            if (nxWaitForReply(nxClientSocketStream))
            {
                int byteBlockCounter = 0;
                int dataReceived = 0;
                // Each pass of the loop below waits for a reply first, then reads whatever is
                // available, capped at the room left in the buffer. It stops when the buffer is
                // full, the wait fails, or no bytes are waiting.
                byte[] byteBlock = new byte[NXNET_Device_Constants.BlockByteSize];
                // Reads on, segment by segment, until the whole 522-byte frame is in.
                while (byteBlockCounter < byteBlock.Length && nxWaitForReply(nxClientSocketStream) && (dataReceived = nxClientSocketStream.Available) > 0)
                {
                    byteBlockCounter += nxClientSocketStream.Receive(byteBlock, byteBlockCounter, Math.Min(dataReceived, byteBlock.Length - byteBlockCounter), SocketFlags.None);
                }
                // The buffer is overlaid whether or not it filled. Any bytes that did not arrive
                // stay zero in the struct.
                NXNET_FILE_SYSTEM_METADATA_STRUCT_ITEM item = NXBufferOverlayHelper<NXNET_FILE_SYSTEM_METADATA_STRUCT_ITEM>.ByteArrayToObject(byteBlock);
                // Only these four fields are copied into the caller's struct; the overlay's other
                // fields are dropped.
                fmi.BlockLabel = item.BlockLabel;
                fmi.TotalFileCount = item.TotalFileCount;
                fmi.idxNextFileItem = item.idxNextFileItem;
                fmi.MaxFileCount = item.MaxFileCount;
            }
        }

        public void nxDBase_SendCmd_GetBatteryChargingState()
        {
            // Fixed ten-byte command frame. The three status commands differ only in their seventh
            // byte.
            var solvitraMsg = new List<byte>
            {
                36,77,84,88,49,49,51,0,13,10
            };
            nxSendBytes(solvitraMsg.ToArray());
        }
        public void nxDBase_SendCmd_GetBatteryVolts()
        {
            var solvitraMsg = new List<byte>
            {
                36,77,84,88,49,49,52,0,13,10
            };
            nxSendBytes(solvitraMsg.ToArray());
        }
        public void nxDBase_SendCmd_GetTemperature()
        {
            var solvitraMsg = new List<byte>
            {
                36,77,84,88,49,49,53,0,13,10
            };
            nxSendBytes(solvitraMsg.ToArray());
        }

        public void nxGet_BatteryChargingState(ref string _value)
        {
            nxDBase_SendCmd_GetBatteryChargingState();
            Thread.Sleep(50);
            // If no reply is signalled, _value keeps whatever the caller passed in.
            if (nxWaitForReply(nxClientSocketStream))
            {
                int byteBlockCounter = 0;
                int dataReceived = 0;
                byte[] byteBlock = new byte[64];
                // Unlike the metadata reader, this loop does not wait again between reads. It ends
                // the first time no bytes are waiting, so only what has arrived by then is read.
                while (byteBlockCounter < byteBlock.Length && (dataReceived = nxClientSocketStream.Available) > 0)
                {
                    // The Math.Min cap keeps Receive inside the buffer. For example, with 40 bytes
                    // held and 50 available, at most 24 are read, and the other 26 stay queued on
                    // the socket where the next reader will take them.
                    byteBlockCounter += nxClientSocketStream.Receive(byteBlock, byteBlockCounter, Math.Min(dataReceived, byteBlock.Length - byteBlockCounter), SocketFlags.None);
                }
                // The whole 64-byte buffer is passed in, including its zero-filled tail beyond the
                // bytes actually received.
                NXNET_MSG_NAME_VALUE_PAIR item = new NXNET_MSG_NAME_VALUE_PAIR(byteBlock);
                _value = item.Value;
            }
        }

        public void nxGet_BatteryVolts(ref string _value)
        {
            // Same exchange as nxGet_BatteryChargingState, using the battery-voltage frame.
            nxDBase_SendCmd_GetBatteryVolts();
            Thread.Sleep(50);
            if (nxWaitForReply(nxClientSocketStream))
            {
                int byteBlockCounter = 0;
                int dataReceived = 0;
                byte[] byteBlock = new byte[64];
                while (byteBlockCounter < byteBlock.Length && (dataReceived = nxClientSocketStream.Available) > 0)
                {
                    byteBlockCounter += nxClientSocketStream.Receive(byteBlock, byteBlockCounter, Math.Min(dataReceived, byteBlock.Length - byteBlockCounter), SocketFlags.None);
                }
                NXNET_MSG_NAME_VALUE_PAIR item = new NXNET_MSG_NAME_VALUE_PAIR(byteBlock);
                _value = item.Value;
            }
        }

        public void nxGet_NXDeviceTemperature(ref string _value)
        {
            // Same exchange as nxGet_BatteryChargingState, using the temperature frame.
            nxDBase_SendCmd_GetTemperature();
            Thread.Sleep(50);
            if (nxWaitForReply(nxClientSocketStream))
            {
                int byteBlockCounter = 0;
                int dataReceived = 0;
                byte[] byteBlock = new byte[64];
                while (byteBlockCounter < byteBlock.Length && (dataReceived = nxClientSocketStream.Available) > 0)
                {
                    byteBlockCounter += nxClientSocketStream.Receive(byteBlock, byteBlockCounter, Math.Min(dataReceived, byteBlock.Length - byteBlockCounter), SocketFlags.None);
                }
                NXNET_MSG_NAME_VALUE_PAIR item = new NXNET_MSG_NAME_VALUE_PAIR(byteBlock);
                _value = item.Value;
            }
        }

        public override void nxGet_FirmwareVersion(ref string _firmwareVersion)
        {
            // Same exchange, but the request frame comes from the inherited firmware-version
            // helper.
            nxDBase_SendCmd_GetFirmwareVersion();
            Thread.Sleep(50);
            if (nxWaitForReply(nxClientSocketStream))
            {
                int byteBlockCounter = 0;
                int dataReceived = 0;
                byte[] byteBlock = new byte[64];
                while (byteBlockCounter < byteBlock.Length && (dataReceived = nxClientSocketStream.Available) > 0)
                {
                    byteBlockCounter += nxClientSocketStream.Receive(byteBlock, byteBlockCounter, Math.Min(dataReceived, byteBlock.Length - byteBlockCounter), SocketFlags.None);
                }
                NXNET_MSG_NAME_VALUE_PAIR item = new NXNET_MSG_NAME_VALUE_PAIR(byteBlock);
                _firmwareVersion = item.Value;
            }
        }

        public void nxFormat_SdCard(ref string msg)
        {
            // Reads a free-form text reply of up to 1024 bytes. If no reply is signalled, msg is
            // left unchanged.
            nxDBase_SendCmd_Format_SdCard();
            Thread.Sleep(50);
            if (nxWaitForReply(nxClientSocketStream))
            {
                int byteBlockCounter = 0;
                int dataReceived = 0;
                byte[] byteBlock = new byte[1024];
                while (byteBlockCounter < byteBlock.Length && (dataReceived = nxClientSocketStream.Available) > 0)
                {
                    byteBlockCounter += nxClientSocketStream.Receive(byteBlock, byteBlockCounter, Math.Min(dataReceived, byteBlock.Length - byteBlockCounter), SocketFlags.None);
                }
                // Only the bytes actually received are decoded, so the zero tail is excluded. If
                // the drain loop read nothing, msg becomes an empty string.
                msg = Encoding.ASCII.GetString(byteBlock, 0, byteBlockCounter);
            }
        }

        public void nxDevice_Set_Cmd_Mode(ref string msg)
        {
            // Same text-reply exchange as nxFormat_SdCard, after the inherited command-mode
            // request.
            nxDBase_SendCmd_SetCmdMode();
            Thread.Sleep(50);
            if (nxWaitForReply(nxClientSocketStream))
            {
                int byteBlockCounter = 0;
                int dataReceived = 0;
                byte[] byteBlock = new byte[1024];
                while (byteBlockCounter < byteBlock.Length && (dataReceived = nxClientSocketStream.Available) > 0)
                {
                    byteBlockCounter += nxClientSocketStream.Receive(byteBlock, byteBlockCounter, Math.Min(dataReceived, byteBlock.Length - byteBlockCounter), SocketFlags.None);
                }
                msg = Encoding.ASCII.GetString(byteBlock, 0, byteBlockCounter);
            }
        }

        public void nxDevice_Set_Data_Mode(ref string msg)
        {
            // Same text-reply exchange as nxFormat_SdCard, after the inherited data-mode request.
            nxDBase_SendCmd_SetDataMode();
            Thread.Sleep(50);
            if (nxWaitForReply(nxClientSocketStream))
            {
                int byteBlockCounter = 0;
                int dataReceived = 0;
                byte[] byteBlock = new byte[1024];
                while (byteBlockCounter < byteBlock.Length && (dataReceived = nxClientSocketStream.Available) > 0)
                {
                    byteBlockCounter += nxClientSocketStream.Receive(byteBlock, byteBlockCounter, Math.Min(dataReceived, byteBlock.Length - byteBlockCounter), SocketFlags.None);
                }
                msg = Encoding.ASCII.GetString(byteBlock, 0, byteBlockCounter);
            }
        }

        /// <summary>
        /// Unlike the other readers, this keeps reading until exactly 522 bytes arrive, or nothing
        /// more comes for 5 s.
        /// </summary>
        public override Int32 nxGet_SingleBlock(UInt32 blockAddress, ref byte[] byteBlockRx)
        {
            Int32 totalRxByteCount = 0;

            // Requests exactly one block starting at blockAddress.
            nxDBase_SendCmd_GetDataBlock(blockAddress, 1);
            Thread.Sleep(50);

            int dataReceived = 0;
            // A fresh array replaces whatever the caller passed, so callers can pass null.
            byteBlockRx = new byte[NXNET_Device_Constants.BlockByteSize];
            // Empty passes, where the wait succeeds but nothing is available yet, just loop again.
            // The count stops early only when nxWaitForReply returns false.
            while (totalRxByteCount < NXNET_Device_Constants.BlockByteSize && nxWaitForReply(nxClientSocketStream))
            {
                if ((dataReceived = nxClientSocketStream.Available) > 0)
                {
                    // byteBlockRx has exactly BlockByteSize bytes, so the Math.Min cap also stops
                    // the count from passing the loop limit.
                    totalRxByteCount += nxClientSocketStream.Receive(byteBlockRx, totalRxByteCount, Math.Min(dataReceived, byteBlockRx.Length - totalRxByteCount), SocketFlags.None);
                }
            }
            
            // 522 on return unless the reply stopped short.
            return totalRxByteCount;
        }

        public override void nxGet_FileList_MetaData(ref List<NX_File_MetaData_Item> fmiList)
        {
            // With no socket, fmiList is returned exactly as passed in.
            if (nxClientSocketStream != null)
            {
                // Slots that return nothing are skipped, so list positions do not match slot
                // numbers. If slot 2 is empty, slot 3's entry sits at index 2.
                fmiList = new List<NX_File_MetaData_Item>();
                for (int i = 0; i < NXDevice_Constants.mxFS_MaxFileCount; i++)
                {
                    // The inherited helper maps slot number i to the block holding that slot's
                    // metadata.
                    UInt32 fileBlockStartAddress = nxDBase_GetFile_StartBlockAddress(i);
                    byte[] byteBlock = null;
                    Int32 numBytes = nxGet_SingleBlock(fileBlockStartAddress, ref byteBlock);
                    // True once any of the slot's frame arrived.
                    if (numBytes > 0)
                    {
                        // A partly received frame is still parsed, with zeros in the missing tail.
                        NXNET_FILE_METADATA_STRUCT_ITEM item = NXBufferOverlayHelper<NXNET_FILE_METADATA_STRUCT_ITEM>.ByteArrayToObject(byteBlock);
                        NX_File_MetaData_Item meta = new NX_File_MetaData_Item()
                        {
                            BlockLabel = item.BlockLabel,
                            BlockAddressOf_File = item.BlockAddressOf_File,
                            DataBlockCount = item.DataBlockCount,
                            FileUsedCount = item.FileUsedCount,
                            year = item.year,
                            mon = item.mon,
                            day = item.day,
                            hour = item.hour,
                            min = item.min,
                            sec = item.sec
                        };
                        // Entries are added in slot order.
                        fmiList.Add(meta);
                    }
                }
            }
        }
        /// <summary>
        /// Older variant that reads each slot's 522-byte frame after a half-second pause.
        /// </summary>
        public void DEP_nxGet_FileList_MetaData(ref List<NX_File_MetaData_Item> fmiList)
        {
            if (nxClientSocketStream != null)
            {
                List<int> rxList = new List<int>();
                fmiList = new List<NX_File_MetaData_Item>();
                for (int i = 0; i < NXDevice_Constants.mxFS_MaxFileCount; i++)
                {
                    UInt32 fileBlockStartAddress = nxDBase_GetFile_StartBlockAddress(i);
                    // Sends the request directly instead of going through nxGet_SingleBlock.
                    nxDBase_SendCmd_GetDataBlock(fileBlockStartAddress, 1);

                    // The half-second pause makes this take at least 0.5 s per slot, 10 s for all 20.
                    Thread.Sleep(500);

                    int byteBlockCounter = 0;
                    int dataReceived = 0;
                    byte[] byteBlock = new byte[NXNET_Device_Constants.BlockByteSize];
                    // The wait runs before each read. The loop stops on a full frame, a failed
                    // wait, or an empty socket.
                    while (byteBlockCounter < byteBlock.Length && nxWaitForReply(nxClientSocketStream) && (dataReceived = nxClientSocketStream.Available) > 0)
                    {
                        rxList.Add(dataReceived);
                        byteBlockCounter += nxClientSocketStream.Receive(byteBlock, byteBlockCounter, Math.Min(dataReceived, byteBlock.Length - byteBlockCounter), SocketFlags.None);
                    }
                    // Parsed and added for every slot, even when nothing arrived. Unlike the
                    // current version, the list therefore always has one entry per slot.
                    NXNET_FILE_METADATA_STRUCT_ITEM item = NXBufferOverlayHelper<NXNET_FILE_METADATA_STRUCT_ITEM>.ByteArrayToObject(byteBlock);
                    NX_File_MetaData_Item meta = new NX_File_MetaData_Item()
                    {
                        BlockLabel = item.BlockLabel,
                        BlockAddressOf_File = item.BlockAddressOf_File,
                        DataBlockCount = item.DataBlockCount,
                        FileUsedCount = item.FileUsedCount,
                        year = item.year,
                        mon = item.mon,
                        day = item.day,
                        hour = item.hour,
                        min = item.min,
                        sec = item.sec
                    };
                    fmiList.Add(meta);
                    // Short gap before the next slot's request.
                    Thread.Sleep(50);
                }
            }
        }

        public void nxMultiBlock_StartThreads()
        {
            // Without a socket, no thread is started and queued downloads wait.
            if (nxClientSocketStream != null)
            {
                if (NXDeviceClient_SocketStreamThread != null)
                {
                    // Any earlier consumer is stopped first, so two threads never drain the socket
                    // at once.
                    NXDeviceClient_SocketStreamThread.Abort();
                    NXDeviceClient_SocketStreamThread = null;
                }

                // A foreground thread by default. Because it blocks on the queue, it keeps the
                // process running until NXDevice_Stop_NXDeviceStreamingThread completes the queue.
                NXDeviceClient_SocketStreamThread = new Thread(NXDevice_SDCard_ReadBlocks_Thread);
                NXDeviceClient_SocketStreamThread.Start();
            }
        }

        public void NXDevice_Stop_NXDeviceStreamingThread()
        {
            // The consumer finishes any items already queued and then leaves its loop. A download
            // in progress is not interrupted.
            bcMultiBlockParameterItem.CompleteAdding();
        }

        public void NX_Session_Download(NXMultiBlockParameterItem mbpItem)
        {
            // The queue is unbounded, so this returns at once. Items are served in order once the
            // consumer thread runs. After the queue is completed, TryAdd throws
            // InvalidOperationException.
            bcMultiBlockParameterItem.TryAdd(mbpItem);
        }

        // Consumer Thread reads blocks (byte array) from NX device
        private void NXDevice_SDCard_ReadBlocks_Thread()
        {
            // One tick is 100 ns, so 50,000,000 ticks give the 5 s limit.
            long ticksMaximumTimeout = 50 * 1000 * 1000; // 5 seconds (in ticks)

            long ticksElapsed = 0;
            DateTime ndTimeLastRx = DateTime.Now;

            bool timeout = false;
            // Blocks while the queue is empty and ends only after CompleteAdding once the queue
            // has drained. While a download runs, the other readers must not be used, because both
            // would take bytes from the same socket.
            foreach (NXMultiBlockParameterItem p in bcMultiBlockParameterItem.GetConsumingEnumerable())
            {
                timeout = false;
                int dataReceived = 0;
                int byteBlockCounter = 0;
                // Capping at rxBuffer.Length keeps Receive within the caller's buffer even if the
                // expected size is larger.
                int byteBlock_ExpectedNumberOfBytes = Math.Min(p.Get_ExpectedNumberOfBytes(), p.rxBuffer.Length);
                // About one progress event per 1% of blocks: 1000 blocks give a step of 10. Below
                // 100 blocks the step is 0, so the mark stays at 0 and an event fires after every
                // read.
                int progressStepBlock = ((int)p.BlockCount) / 100;
                int progressMarkBlock = progressStepBlock;

                // One request covers all BlockCount blocks; the reply is streamed back and read
                // below.
                nxDBase_SendCmd_GetDataBlock(p.dataBlock_StartAddress, p.BlockCount);
                ndTimeLastRx = DateTime.Now;
                int progressBlock = 0;
                try
                {
                    while (byteBlockCounter < byteBlock_ExpectedNumberOfBytes)
                    {
                        // Polls Available continuously rather than blocking in Receive, so the
                        // idle timeout can be checked between reads.
                        dataReceived = nxClientSocketStream.Available;
                        if (dataReceived > 0)
                        {
                            byteBlockCounter += nxClientSocketStream.Receive(p.rxBuffer, byteBlockCounter, Math.Min(dataReceived, byteBlock_ExpectedNumberOfBytes - byteBlockCounter), SocketFlags.None);
                            // Integer division by NXDevice_Constants.BlockByteSize gives the
                            // number of whole blocks received so far.
                            progressBlock = byteBlockCounter / NXDevice_Constants.BlockByteSize;
                            if (progressBlock >= progressMarkBlock)
                            {

                                OnMultiBlocksAsync_ProgressEvent_Handler?.Invoke(this, new OnMultiBlocksAsync_ProgressEventArgs() { BlockCountReceived = progressBlock });
                                // The mark moves only one step per read. With a step of 10, a read
                                // that jumps from block 5 to block 25 raises one event reporting
                                // 25 and sets the mark to 20, so the next read raises another
                                // event.
                                progressMarkBlock += progressStepBlock;
                            }
                            ndTimeLastRx = DateTime.Now;
                        }
                        else
                        {
                            // Measures idle time since the last data, not total time. Each read
                            // resets the clock, so a slow but steady download never times out.
                            ticksElapsed = DateTime.Now.Ticks - ndTimeLastRx.Ticks;
                            if (ticksElapsed > ticksMaximumTimeout)
                            {
                                timeout = true;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The link closed or failed under the download; it ends as a timeout does.
                    timeout = true;
                    isError = true;
                    Console.WriteLine(errorMsg = ex.ToString());
                }
                // Raised once per queued item, whether it finished, timed out or failed, and
                // always on the consumer thread, so handlers that touch a UI must marshal
                // themselves.
                OnMultiBlocksAsync_CompletedEvent_Handler?.Invoke(this, new OnMultiBlocksAsync_CompletedEventArgs() { TimeoutError = timeout, multiBlockParameterItem = p });
            }
        }
    }
}
