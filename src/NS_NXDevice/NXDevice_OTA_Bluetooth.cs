/*
 * Talks to a device over a Bluetooth serial-port link. It sends the base class's command frames
 * through the client's stream and reads replies by polling the socket. nxDeviceConnect must
 * succeed first; until the stream exists, sends are dropped and the readers leave their arguments
 * untouched. Each synchronous reader sends one request, waits 50 ms, then reads into a fixed
 * buffer, giving up after 5 s of silence. nxGet_MultiBlocksAsync instead starts a worker thread
 * that fills a NXMultiBlockParameterItem buffer and reports through two events. nxDispose closes
 * the link and removes the pairing.
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;


namespace NS_NXDevice
{
    public class NXDevice_OTA_Bluetooth : NXDevice_OTA_Base
    {
        BluetoothDeviceInfo nxBluetoothDeviceInfo;
        /// <summary>
        /// Set only after a connect whose client reported Connected. The sends and the synchronous
        /// reads test it first, and a download starts only when it is set.
        /// </summary>
        protected NetworkStream nxBTClientSocketStream = null;
        BluetoothClient nxBTClient = null;


        public override void nxSendBytes(byte[] bytearray)
        {
            if (nxBTClientSocketStream != null)
            {
                nxBTClientSocketStream.Write(bytearray, 0, bytearray.Length);
            }
        }

        public override void nxDBase_WriteLine(string solvitraMsg)
        {
            if (nxBTClientSocketStream != null)
            {
                byte[] dataToSend = Encoding.ASCII.GetBytes(solvitraMsg);
                nxBTClientSocketStream.Write(dataToSend, 0, dataToSend.Length);
            }
        }

        public bool nxDeviceConnect(BluetoothDeviceInfo _nxBluetoothDeviceInfo)
        {
            nxBluetoothDeviceInfo = _nxBluetoothDeviceInfo;

            // An already paired device skips pairing; otherwise a pairing request with the fixed
            // PIN decides whether to connect.
            bool result = nxBluetoothDeviceInfo.Authenticated;

            if (!nxBluetoothDeviceInfo.Authenticated)
            {
                result = BluetoothSecurity.PairRequest(nxBluetoothDeviceInfo.DeviceAddress, NXDevice_Constants.nxBTPairing_Pin);
            }

            if (result)
            {
                Guid mUUID = BluetoothService.SerialPort;
                BluetoothEndPoint ep = new BluetoothEndPoint(nxBluetoothDeviceInfo.DeviceAddress, mUUID);

                nxBTClient = new BluetoothClient();
                nxBTClient.Connect(ep);

                if (nxBTClient.Connected)
                {
                    nxBTClientSocketStream = nxBTClient.GetStream();
                }
            }

            // The result reflects pairing only. If the client does not report Connected, the
            // stream stays null and true is still returned, so later calls send and read nothing.
            return result;
        }

        public override void nxDispose()
        {
            // Closing the stream while a download runs makes the worker thread's read throw, which
            // ends that download without a completed event.
            if (nxBTClientSocketStream != null)
            {
                nxBTClientSocketStream.Close();
                nxBTClientSocketStream.Dispose();
                nxBTClientSocketStream = null;
            }
            if (nxBTClient != null)
            {
                nxBTClient.Close();
                nxBTClient.Dispose();
                nxBTClient = null;
            }
            // After unpairing, the next nxDeviceConnect may pair again with the PIN.
            if (nxBluetoothDeviceInfo != null) BluetoothSecurity.RemoveDevice(nxBluetoothDeviceInfo.DeviceAddress);

        }



        public override void nxGet_FirmwareVersion(ref string msg)
        {
            /* firmware version <string.20> */
            nxDBase_SendCmd_GetFirmwareVersion();

            // Waits up to 5 s for the first reply byte; without a link there is no reply.
            Thread.Sleep(50);
            // If no reply arrives within 5 s, msg keeps the value it was passed.
            if (nxBTClientSocketStream != null && nxWaitForReply(nxBTClient.Client))
            {
                /* read the response */
                int bufferPosition = 0;
                int receivedDataLen = 0;
                byte[] byteRx = new byte[64];

                // Takes only what is already queued: once Available reads zero, the loop stops
                // without waiting again, so a reply that arrives in pieces with a gap is cut at
                // that gap. Bytes beyond 64 are read into a throwaway array.
                while ((receivedDataLen = nxBTClient.Available) > 0)
                {
                    int space = byteRx.Length - bufferPosition;
                    if (space > 0)
                        bufferPosition += nxBTClientSocketStream.Read(byteRx, bufferPosition, Math.Min(receivedDataLen, space));
                    else
                        nxBTClientSocketStream.Read(new byte[receivedDataLen], 0, receivedDataLen);
                }
                // Encoding.ASCII decodes any byte above 0x7F as '?'.
                msg = Encoding.ASCII.GetString(byteRx, 0, bufferPosition);
            }
        }


        public override void nxGet_FileSystemMetaData(ref NX_FILE_SYSTEM_METADATA_STRUCT_ITEM fmi)
        {
            // Asks for the single file-system metadata block.
            nxDBase_SendCmd_GetDataBlock(NXDevice_Constants.MX_BA_FILE_SYSTEM_METADATA_BLOCK, 1);

            Thread.Sleep(50);
            if (nxBTClientSocketStream != null && nxWaitForReply(nxBTClient.Client))
            {
                /* read the response */
                int bufferPosition = 0;
                int receivedDataLen = 0;
                byte[] byteRx = new byte[NXDevice_Constants.BlockByteSize];

                // Reads until the whole block is in (or nothing more comes for 5 s), then drains
                // any excess.
                while ((bufferPosition < byteRx.Length && nxWaitForReply(nxBTClient.Client)) || nxBTClient.Available > 0)
                {
                    receivedDataLen = nxBTClient.Available;
                    int space = byteRx.Length - bufferPosition;
                    if (space > 0)
                        bufferPosition += nxBTClientSocketStream.Read(byteRx, bufferPosition, Math.Min(receivedDataLen, space));
                    else
                        nxBTClientSocketStream.Read(new byte[receivedDataLen], 0, receivedDataLen);
                }
                // A reply shorter than a block leaves the rest of byteRx zero, and the buffer is
                // overlaid as it is. With no reply at all, fmi is not assigned.
                fmi = NXBufferOverlayHelper<NX_FILE_SYSTEM_METADATA_STRUCT_ITEM>.ByteArrayToObject(byteRx);
            }
        }

        public override void nxGet_FileList_MetaData(ref List<NX_File_MetaData_Item> fmiList)
        {
            UInt32 dataBlockAddress;
            if (nxBTClientSocketStream != null)
            {
                // The caller's list is replaced only when connected; without a link it keeps what
                // it held.
                fmiList = new List<NX_File_MetaData_Item>();

                // Slots are read one after another, each with its own request. A silent device
                // costs about 5 s per slot, because the loop waits once per slot before giving up.
                for (int fileId = 0; fileId < NXDevice_Constants.mxFS_MaxFileCount; fileId++)
                {
                    dataBlockAddress = nxDBase_GetFile_StartBlockAddress(fileId);

                    nxDBase_SendCmd_GetDataBlock(dataBlockAddress, 1);

                    Thread.Sleep(50);

                    /* read the response */
                    int bufferPosition = 0;
                    int receivedDataLen = 0;
                    byte[] byteRx = new byte[NXDevice_Constants.BlockByteSize];

                    // Unlike nxGet_FileSystemMetaData, there is no first wait outside the loop, so
                    // a slot with no reply is still decoded from the zero-filled buffer and added.
                    while ((bufferPosition < byteRx.Length && nxWaitForReply(nxBTClient.Client)) || nxBTClient.Available > 0)
                    {
                        receivedDataLen = nxBTClient.Available;
                        int space = byteRx.Length - bufferPosition;
                        if (space > 0)
                            bufferPosition += nxBTClientSocketStream.Read(byteRx, bufferPosition, Math.Min(receivedDataLen, space));
                        else
                            nxBTClientSocketStream.Read(new byte[receivedDataLen], 0, receivedDataLen);
                    }

                    NX_FILE_METADATA_STRUCT_ITEM fileMetaDataItemRx = NXBufferOverlayHelper<NX_FILE_METADATA_STRUCT_ITEM>.ByteArrayToObject(byteRx);

                    NX_File_MetaData_Item fileMetaDataItem = new NX_File_MetaData_Item()
                    {
                        BlockLabel = fileMetaDataItemRx.BlockLabel,
                        BlockAddressOf_File = fileMetaDataItemRx.BlockAddressOf_File,
                        DataBlockCount = fileMetaDataItemRx.DataBlockCount,
                        FileUsedCount = fileMetaDataItemRx.FileUsedCount,
                        TimeBase = fileMetaDataItemRx.TimeBase,
                        year = fileMetaDataItemRx.year,
                        mon = fileMetaDataItemRx.mon,
                        day = fileMetaDataItemRx.day,
                        hour = fileMetaDataItemRx.hour,
                        min = fileMetaDataItemRx.min,
                        sec = fileMetaDataItemRx.sec
                    };
                    // The list gets one entry per slot, in slot order, whether or not the slot
                    // holds a file.
                    fmiList.Add(fileMetaDataItem);
                }
            }
        }


        public void nxGet_MultiBlocksAsync(UInt32 dataBlockAddress, uint BlockCount)
        {
            if (nxBTClientSocketStream != null)
            {
                multiBlockParameterItem = new NXMultiBlockParameterItem(dataBlockAddress, BlockCount);
                // The end address is one past the last block: start 100 with 40 blocks gives 140.
                multiBlockParameterItem.dataBlock_CountAddress = multiBlockParameterItem.dataBlock_StartAddress + multiBlockParameterItem.BlockCount;

                multiBlockParameterItem.workingDataBlock_StartAddress = dataBlockAddress;
                // The constructor set default_GetNBlocks_Count to BlockCount, so the first chunk
                // asks for the whole range.
                multiBlockParameterItem.working_GetNBlocks = multiBlockParameterItem.default_GetNBlocks_Count;

                // The reader thread starts before the request goes out, so its first poll is
                // already waiting when the reply arrives.
                BTClient_SocketStreamThread = new Thread(NXDeviceStreamingThread);
                BTClient_SocketStreamThread.Start();

                nxDBase_SendCmd_GetDataBlockDummy(multiBlockParameterItem.workingDataBlock_StartAddress, multiBlockParameterItem.working_GetNBlocks);
            }
        }

        private Thread BTClient_SocketStreamThread = null;

        /// <summary>
        /// Only one download is tracked. A new call replaces this field and the thread field, and
        /// the running thread reads multiBlockParameterItem on every pass, so it would start
        /// filling the new object.
        /// </summary>
        NXMultiBlockParameterItem multiBlockParameterItem = null;

        /// <summary>
        /// Runs on the worker thread, so both events are raised there; handlers that touch UI must
        /// marshal to their own thread.
        /// </summary>
        void NXDeviceStreamingThread()
        {
            Int32 availableBytes = 0;
            // The byte count of the current chunk, for example 40 blocks make 40 × BlockByteSize
            // bytes.
            Int32 nExpected = (Int32)multiBlockParameterItem.working_GetNBlocks_AsBytes();
            Int32 nReceived = 0;

            int progressReportInterval_ForBlockCount = 10;
            if (multiBlockParameterItem.BlockCount < 250) progressReportInterval_ForBlockCount = 10;
            else if (multiBlockParameterItem.BlockCount < 1000) progressReportInterval_ForBlockCount = 20;
            else if (multiBlockParameterItem.BlockCount >= 1000) progressReportInterval_ForBlockCount = 50;

            int progressReportInterval = 5;
            int blockCountReceived = 0;

            try
            {
                // Ends early when nothing comes for 5 s.
                while (nReceived < nExpected && nxWaitForReply(nxBTClient.Client))
                {
                    availableBytes = nxBTClient.Available;
                    if (availableBytes > 0)
                    {
                        // Each read is capped by the buffer's free space, not by nExpected. The
                        // buffer's extra 2048 bytes absorb a final read that overshoots the chunk.
                        nReceived += nxBTClientSocketStream.Read(multiBlockParameterItem.rxBuffer, nReceived, Math.Min(availableBytes, multiBlockParameterItem.rxBuffer.Length - nReceived));
                        // Counts whole 512-byte blocks. Progress is raised only when this count is a
                        // multiple of progressReportInterval (5), which includes 0 before the first full
                        // block. The same count can be reported by several reads.
                        blockCountReceived = nReceived / NXDevice_Constants.BlockByteSize;
                        if ((blockCountReceived % progressReportInterval) == 0)
                        {
                            OnMultiBlocksAsync_ProgressEvent_Handler?.Invoke(this, new OnMultiBlocksAsync_ProgressEventArgs { BlockCountReceived = blockCountReceived });
                        }
                    }
                }
            }
            catch (Exception)
            {
                // nxDispose closed the link under the download, or the link failed: the download
                // ends here.
                return;
            }

            // Moves to the next chunk. With the constructor's values the chunk is the whole range,
            // so start + BlockCount equals dataBlock_CountAddress, the test fails and no further
            // request is sent.
            multiBlockParameterItem.workingDataBlock_StartAddress += multiBlockParameterItem.working_GetNBlocks;
            if (multiBlockParameterItem.workingDataBlock_StartAddress < multiBlockParameterItem.dataBlock_CountAddress)
            {
                nxDBase_SendCmd_GetDataBlockDummy(multiBlockParameterItem.workingDataBlock_StartAddress, multiBlockParameterItem.working_GetNBlocks);
            }

            // This event is also raised after a 5 s silence, with only nReceived bytes of rxBuffer
            // filled, and the args carry no byte count.
            OnMultiBlocksAsync_CompletedEvent_Handler?.Invoke(this, new OnMultiBlocksAsync_CompletedEventArgs() { multiBlockParameterItem = multiBlockParameterItem });
        }


        /// <summary>
        /// Raised once for each download that ends without an exception, with the parameter object
        /// whose rxBuffer holds the data.
        /// </summary>
        public event OnMultiBlocksAsync_CompletedEvent OnMultiBlocksAsync_CompletedEvent_Handler = null;
        public delegate void OnMultiBlocksAsync_CompletedEvent(object sender, OnMultiBlocksAsync_CompletedEventArgs e);
        public class OnMultiBlocksAsync_CompletedEventArgs : EventArgs
        {
            public NXMultiBlockParameterItem multiBlockParameterItem = null;
        }


        /// <summary>
        /// Reports the number of whole blocks received so far.
        /// </summary>
        public event OnMultiBlocksAsync_ProgressEvent OnMultiBlocksAsync_ProgressEvent_Handler = null;
        public delegate void OnMultiBlocksAsync_ProgressEvent(object sender, OnMultiBlocksAsync_ProgressEventArgs e);
        public class OnMultiBlocksAsync_ProgressEventArgs : EventArgs
        {
            public int BlockCountReceived = 0;
        }


    }
}
