namespace NS_NXDevice
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;

	using NS_NXDevice;

	/// <summary>
	/// Client side of the device link over one TCP socket. Every request method sends a command,
	/// then waits up to 5 s for the device's reply, so none of them may run while a multi-block
	/// transfer thread is reading the same socket.
	/// </summary>
	public class NXDevice_OTA_WiFi_Client : NXDevice_OTA_Base
	{
        public string errorMsg { get; set; }

		//----
		//This is the socket that connect to another device ( ex. arduino ). 
		// This object can also Send and Receive dat via the async method.
		//Any incomming data will be appended to an internal buffer that is owned by
		// Socket object.
		public Socket nxClientSocketStream = null;
		/// <summary>
		/// Set by any failure; ConnectionOpen clears it before it connects.
		/// </summary>
		public bool isError = false;

        // This keep track of multiple block get parameters that is in play.
		NXMultiBlockParameterItem multiBlockParameterItem = null;

		Thread NXDeviceClient_SocketStreamThread = null;
		Thread NXDeviceClient_Socket_ByteStreamThread = null;
		Thread NXDeviceClient_Deserialize_ByteStreamThread = null;

		// The following allows the multiple block get to be done asynchronously.
		public event OnMultiBlocksAsync_CompletedEvent OnMultiBlocksAsync_CompletedEvent_Handler = null;
		public delegate void OnMultiBlocksAsync_CompletedEvent(Object sender, OnMultiBlocksAsync_CompletedEventArgs e);
		public class OnMultiBlocksAsync_CompletedEventArgs : EventArgs
		{
			public NXMultiBlockParameterItem multiBlockParameterItem = null;
		}

		public event OnMultiBlocksAsync_ProgressEvent OnMultiBlocksAsync_ProgressEvent_Handler = null;
		public delegate void OnMultiBlocksAsync_ProgressEvent(Object sender, OnMultiBlocksAsync_ProgressEventArgs e);
		public class OnMultiBlocksAsync_ProgressEventArgs : EventArgs
		{
			public int BlockCountReceived = 0;
		}
		//--
		public NXDevice_OTA_WiFi_Client()
        {

        }
		/// <summary>
		/// Appends CRLF and writes to the console only; nothing is sent to the device.
		/// </summary>
		public void NXDisplayAppMessage_Println(string msg)
		{
			NXDisplayAppMessage_Print(msg + "\r\n");
		}
        private void NXDisplayAppMessage_Print(string msg)
        {
            Console.WriteLine(msg);
        }
		/// <summary>
		/// Closes the socket and nulls it, so IsConnected reports false afterwards and the request
		/// methods get no reply.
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
        // -------------------

        public bool IsConnected()
		{
			if(nxClientSocketStream !=null)
				return nxClientSocketStream.Connected;

			return false;
		}

		//---

		public void ConnectionClose()
		{
			try
			{
				// Passing true keeps the socket object reusable for another connect; the reference
				// is left in place.
				nxClientSocketStream.Disconnect(true);
				NXDisplayAppMessage_Println("Socket disconnected");
			}
			catch (Exception errMsg)
			{
				isError = true;
				NXDisplayAppMessage_Println(errorMsg = errMsg.ToString());

			}
		}
		//--
		public bool ConnectionOpen(string nxIPAddress, int portNumber)
		{
			try
			{
                // Create an IP Address Encoding    
                IPAddress ipAddress = System.Net.IPAddress.Parse(nxIPAddress);

                // Establish the remote endpoint for the socket.    
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, portNumber);

                // Create a TCP/IP socket, closing any earlier one.  
                if (nxClientSocketStream != null)
                    nxClientSocketStream.Close();
                isError = false;
                nxClientSocketStream = new Socket(AddressFamily.InterNetwork,
                    SocketType.Stream, ProtocolType.Tcp);

                // Both buffers are 8 KB, sixteen 512-byte blocks, so a long multi-block reply
                // relies on the streaming thread draining the socket steadily.
                nxClientSocketStream.ReceiveBufferSize = 8192;
                nxClientSocketStream.SendBufferSize = 8192;
				

				// Connect the socket to the remote endpoint. Catch any errors.    
				try
				{
					nxClientSocketStream.Connect(remoteEP);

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
			catch (Exception exMsg)
			{
				isError = true;
				Console.WriteLine(errorMsg = exMsg.ToString());
			}

			return !isError;
		}
		//--

		//--

		// Called by the base class....
		public override void nxSendBytes(byte[] byteData)
		{
			try
			{ 
				// Send the data to the remote device.
				nxClientSocketStream.BeginSend(byteData, 0, byteData.Length, 0,new AsyncCallback(SendCallback),nxClientSocketStream);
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

		private void SendCallback(IAsyncResult ar)
		{
			try
			{ 
				// Retrieve the socket from the state object.    
				Socket client = (Socket)ar.AsyncState;

				// Complete sending the data to the remote device.    
				int bytesSent = client.EndSend(ar);
			}
			catch (Exception e)
			{
				isError = true;
				Console.WriteLine(errorMsg = e.ToString());
			}
		}

		public override void nxDBase_WriteLine(string solvitraMsg)
		{
			byte[] bufferData;

			// ASCII encoding turns any character above 127 into '?', so commands must be plain
			// ASCII.
			bufferData = Encoding.ASCII.GetBytes(solvitraMsg);
			nxSendBytes(bufferData);

		}

		//---- Reading Barrier : Only Server can read  data ----// 
		//------------------------------------------------------//
		public override void nxReadBytes(byte[] byteData)
		{
		}

		//---- Reading External device  ----// 
		//---------------------------------//
		public override void nxGet_FileSystemMetaData(ref NX_FILE_SYSTEM_METADATA_STRUCT_ITEM fmi)
		{
			nxDBase_SendCmd_GetDataBlock(NXDevice_Constants.MX_BA_FILE_SYSTEM_METADATA_BLOCK, 1);
			Thread.Sleep(50);
			if (nxWaitForReply(nxClientSocketStream))
			{
				int totalBytesCount_Received = 0;
				int bytesCount_Received = 0;
				// One data block; reading goes on, segment by segment, until the whole block is in.
				byte[] rxBuffer = new byte[NXDevice_Constants.BlockByteSize];
				

				while (totalBytesCount_Received < rxBuffer.Length && nxWaitForReply(nxClientSocketStream) && (bytesCount_Received = nxClientSocketStream.Available) > 0)
				{
					// Caps each read to the space left, so a reply longer than the buffer leaves
					// its excess on the socket for the next request to read.
					bytesCount_Received = Math.Min(bytesCount_Received, rxBuffer.Length - totalBytesCount_Received);
					totalBytesCount_Received += nxClientSocketStream.Receive(rxBuffer, totalBytesCount_Received,
						bytesCount_Received, SocketFlags.None);

				}

				fmi = NXBufferOverlayHelper<NX_FILE_SYSTEM_METADATA_STRUCT_ITEM>.ByteArrayToObject(rxBuffer);
			}
		}
		//--
		public override void nxGet_FirmwareVersion(ref string msg)
		{
			nxDBase_SendCmd_GetFirmwareVersion();
			Thread.Sleep(50);
			if (nxWaitForReply(nxClientSocketStream))
			{
				int nRxDataBytes = 0;
				int byteArrayLen = 0;
				byte[] rxBuffer = new byte[1024];

				while ((byteArrayLen = nxClientSocketStream.Available) > 0 && nRxDataBytes < rxBuffer.Length)
				{
					byteArrayLen = Math.Min(byteArrayLen, rxBuffer.Length - nRxDataBytes);
					nRxDataBytes += nxClientSocketStream.Receive(rxBuffer, nRxDataBytes, byteArrayLen, SocketFlags.None);
				}

				msg = Encoding.ASCII.GetString(rxBuffer, 0, nRxDataBytes);
			}
		}
		//---
		public void nxFormat_SdCard(ref string msg) 
		{
			nxDBase_SendCmd_Format_SdCard();
			Thread.Sleep(50);
			if (nxWaitForReply(nxClientSocketStream))
			{
				int nRxDataBytes = 0;
				int byteArrayLen = 0;
				byte[] rxBuffer = new byte[1024];

				while ((byteArrayLen = nxClientSocketStream.Available) > 0 && nRxDataBytes < rxBuffer.Length)
				{
					byteArrayLen = Math.Min(byteArrayLen, rxBuffer.Length - nRxDataBytes);
					nRxDataBytes += nxClientSocketStream.Receive(rxBuffer, nRxDataBytes, byteArrayLen, SocketFlags.None);
				}

				msg = Encoding.ASCII.GetString(rxBuffer, 0, nRxDataBytes);
			}
		}
		public void nxDevice_Set_Cmd_Mode(ref string msg)
		{
			nxDBase_SendCmd_SetCmdMode();
			Thread.Sleep(50);
			if (nxWaitForReply(nxClientSocketStream))
			{
				int nRxDataBytes = 0;
				int byteArrayLen = 0;
				byte[] rxBuffer = new byte[1024];

				while ((byteArrayLen = nxClientSocketStream.Available) > 0 && nRxDataBytes < rxBuffer.Length)
				{
					byteArrayLen = Math.Min(byteArrayLen, rxBuffer.Length - nRxDataBytes);
					nRxDataBytes += nxClientSocketStream.Receive(rxBuffer, nRxDataBytes, byteArrayLen, SocketFlags.None);
				}

				msg = Encoding.ASCII.GetString(rxBuffer, 0, nRxDataBytes);
			}
		}
		//---
		public void nxDevice_Set_Data_Mode(ref string msg)
		{
			nxDBase_SendCmd_SetDataMode();
			Thread.Sleep(50);
			if (nxWaitForReply(nxClientSocketStream))
			{
				int nRxDataBytes = 0;
				int byteArrayLen = 0;
				byte[] rxBuffer = new byte[1024];

				while ((byteArrayLen = nxClientSocketStream.Available) > 0 && nRxDataBytes < rxBuffer.Length)
				{
					byteArrayLen = Math.Min(byteArrayLen, rxBuffer.Length - nRxDataBytes);
					nRxDataBytes += nxClientSocketStream.Receive(rxBuffer, nRxDataBytes, byteArrayLen, SocketFlags.None);
				}

				msg = Encoding.ASCII.GetString(rxBuffer, 0, nRxDataBytes);
			}
		}
		//---
		//- returns count of bytes received
		//- byteBlockRx[] must be under 512 in size.
		public override int nxGet_SingleBlock(uint blockAddress, ref byte[] byteBlockRx)
		{
			nxDBase_SendCmd_GetDataBlock(blockAddress, 1);
			Thread.Sleep(50);

			int byteIterator = 0;
			int byteArrayCount = 0;
			
			byteBlockRx = new byte[NXDevice_Constants.BlockByteSize];

			// Reads until the whole block is in, or no more arrives within 5 s.
			while (byteIterator < byteBlockRx.Length && nxWaitForReply(nxClientSocketStream) && (byteArrayCount = nxClientSocketStream.Available) > 0)
			{
				byteArrayCount = Math.Min(byteArrayCount, byteBlockRx.Length - byteIterator);
				byteIterator += nxClientSocketStream.Receive(byteBlockRx, byteIterator, byteArrayCount, SocketFlags.None);
			}

			return byteIterator;

		}
		public override void nxGet_FileList_MetaData(ref List<NX_File_MetaData_Item> fmiList)
		{
			if (nxClientSocketStream != null)
			{
				fmiList = new List<NX_File_MetaData_Item>();
				// Always reads exactly 20 file slots, one 512-byte block each, regardless of how
				// many are in use.
				for (int fileListCount = 0; fileListCount < NXDevice_Constants.mxFS_MaxFileCount; fileListCount++)
				{
					uint startBlockAddress = nxDBase_GetFile_StartBlockAddress(fileListCount);
					nxDBase_SendCmd_GetDataBlock(startBlockAddress, 1);
					Thread.Sleep(50);

					int totalBytesCount_Received = 0;
					int bytesCount_Received = 0;
					byte[] rxBuffer = new byte[NXDevice_Constants.BlockByteSize];

					while (totalBytesCount_Received < rxBuffer.Length && nxWaitForReply(nxClientSocketStream) && (bytesCount_Received = nxClientSocketStream.Available) > 0)
					{
						bytesCount_Received = Math.Min(bytesCount_Received, rxBuffer.Length - totalBytesCount_Received);
						totalBytesCount_Received += nxClientSocketStream.Receive(rxBuffer, totalBytesCount_Received,
							bytesCount_Received, SocketFlags.None);
					}

					NX_FILE_METADATA_STRUCT_ITEM fmi = NXBufferOverlayHelper<NX_FILE_METADATA_STRUCT_ITEM>.ByteArrayToObject(rxBuffer);

					NX_File_MetaData_Item nxFile_MetaData_Item = new NX_File_MetaData_Item()
					{
						BlockLabel = fmi.BlockLabel,
						BlockAddressOf_File = fmi.BlockAddressOf_File,
						DataBlockCount = fmi.DataBlockCount,
						FileUsedCount = fmi.FileUsedCount,
						year = fmi.year,
						mon = fmi.mon,
						day = fmi.day,
						hour = fmi.hour,
						min = fmi.min,
						sec = fmi.sec
					};

					fmiList.Add(nxFile_MetaData_Item);
				}
			}
		}
		/// <summary>
		/// The receiver thread is started before the command is sent so it is already polling when
		/// the reply begins.
		/// </summary>
		public void nxGet_MultiBlocksAsync(uint dataBlockAddress, uint BlockCount)
		{
			if (nxClientSocketStream != null)
			{
				multiBlockParameterItem = new NXMultiBlockParameterItem(dataBlockAddress, BlockCount);

				if (NXDeviceClient_SocketStreamThread != null)
				{
					// Thread.Abort ends a previous transfer mid-stream; its unread bytes stay on
					// the socket and are taken as the start of the new transfer.
					NXDeviceClient_SocketStreamThread.Abort();
					NXDeviceClient_SocketStreamThread = null;
				}

				NXDeviceClient_SocketStreamThread = new Thread(new ThreadStart(NXDeviceStreamingThread));
				NXDeviceClient_SocketStreamThread.Start();

				nxDBase_SendCmd_GetDataBlock(multiBlockParameterItem.dataBlock_StartAddress, multiBlockParameterItem.BlockCount);
			}
		}
		//---

		private void nxDBase_SendMultiCmd_GetDataBlock_Async(uint BlockAddress, uint BlockCount)
		{
		}

		// DeviceStreamingThread
		private void NXDeviceStreamingThread()
		{
			int byteBufferSize = 0;

			// This is the number of bytes we exected to recieve...
			int expectedNumberOf_BytesToBeReceived = multiBlockParameterItem.Get_ExpectedNumberOfBytes();

			int nRxDataBytes = 0;

			// One percent of the block count; for fewer than 100 blocks this is 0, so the
			// increment below is 0 and a progress event fires after every receive.
			int blockCountProgressDelim = (int)multiBlockParameterItem.BlockCount / 100; 
			int blockCntProgressinc = blockCountProgressDelim;
			int blockCntProgress = 0; 

			// Loop this thread until all the data has been received, or none comes for 5 s....
			while (nRxDataBytes < expectedNumberOf_BytesToBeReceived && nRxDataBytes < multiBlockParameterItem.rxBuffer.Length && nxWaitForReply(nxClientSocketStream))
			{
				byteBufferSize = Math.Min(nxClientSocketStream.Available, multiBlockParameterItem.rxBuffer.Length - nRxDataBytes);
				if (byteBufferSize > 0)
				{
					nRxDataBytes += nxClientSocketStream.Receive(multiBlockParameterItem.rxBuffer, nRxDataBytes,
						byteBufferSize, SocketFlags.None);

					// Whole 512-byte blocks received so far, e.g. 1300 bytes gives 2.
					blockCntProgress = nRxDataBytes / NXDevice_Constants.BlockByteSize;

                    if (blockCntProgress >= blockCountProgressDelim)
                    {
						if (OnMultiBlocksAsync_ProgressEvent_Handler != null)
							OnMultiBlocksAsync_ProgressEvent_Handler(this,
								new OnMultiBlocksAsync_ProgressEventArgs() { BlockCountReceived = blockCntProgress });

                        // With 500 blocks the step is 5, so events fire near blocks 5, 10, 15; one
                        // large receive that crosses several steps raises only one event.
                        blockCountProgressDelim += blockCntProgressinc;
                    }
				}
			}

			// Raised on this worker thread, so handlers touching UI must marshal to their own
			// thread.
			if (OnMultiBlocksAsync_CompletedEvent_Handler != null)
				OnMultiBlocksAsync_CompletedEvent_Handler(this, new OnMultiBlocksAsync_CompletedEventArgs() { multiBlockParameterItem = multiBlockParameterItem });
		}

	}
}
