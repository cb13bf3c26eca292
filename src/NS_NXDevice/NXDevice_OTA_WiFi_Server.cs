/*
 * Connects one outbound TCP socket to a device and exchanges requests over it, while also owning
 * an AsynchronousSocketListener that ServerStart starts and nxDispose disposes. Base-class
 * nxDBase_SendCmd_* helpers build each command and pass it through nxSendBytes. Each request
 * method then sleeps briefly and reads the reply synchronously from the same socket. A multi-block
 * request instead starts a thread that fills multiBlockParameterItem.rxBuffer and raises progress
 * and completion events. ConnectionOpen must succeed before any request, since every read uses
 * nxClientSocketStream.
 */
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


	public class NXDevice_OTA_WiFi_Server : NXDevice_OTA_Base
	{
        /// <summary>
        /// Holds the text of the last caught exception; later failures overwrite it, and successful
        /// calls never clear it.
        /// </summary>
        public string errorMsg { get; set; }
		/// <summary>
		/// Created in the constructor and set to null by nxDispose, so ServerStart may only be
		/// called before nxDispose.
		/// </summary>
		AsynchronousSocketListener asyncSocketlistener = null;
		//----
		//---
		//This is the socket that connect to another device ( ex. arduino ). 
		// This object can also Send and Receive dat via the async method.
		//Any incomming data will be appended to an internal buffer that is owned by
		// Socket object.
		Socket nxClientSocketStream = null;
		/// <summary>
		/// Any caught failure sets this, and only ConnectionOpen resets it; send failures in
		/// SendCallback set it on a thread-pool thread.
		/// </summary>
		public bool isError = false;

        // This keep track of multiple block get parameters that is in play.
		NXMultiBlockParameterItem multiBlockParameterItem = null;

		/// <summary>
		/// A fresh thread is created for each nxGet_MultiBlocksAsync call and reads from the same
		/// socket as the request methods.
		/// </summary>
		Thread NXDeviceClient_SocketStreamThread = null;

		// The following allows the multiple block get to be done asynchronously.
		public event OnMultiBlocksAsync_CompletedEvent OnMultiBlocksAsync_CompletedEvent_Handler = null;
		/// <summary>
		/// Both events are raised on the streaming thread, not on the caller's thread, so handlers
		/// that touch UI or shared state must marshal or lock.
		/// </summary>
		public delegate void OnMultiBlocksAsync_CompletedEvent(Object sender, OnMultiBlocksAsync_CompletedEventArgs e);
		public class OnMultiBlocksAsync_CompletedEventArgs : EventArgs
		{
			/// <summary>
			/// The handler reads the received bytes from this item's rxBuffer; the args carry no
			/// byte count.
			/// </summary>
			public NXMultiBlockParameterItem multiBlockParameterItem = null;
		}

		public event OnMultiBlocksAsync_ProgressEvent OnMultiBlocksAsync_ProgressEvent_Handler = null;
		public delegate void OnMultiBlocksAsync_ProgressEvent(Object sender, OnMultiBlocksAsync_ProgressEventArgs e);
		public class OnMultiBlocksAsync_ProgressEventArgs : EventArgs
		{
			/// <summary>
			/// Whole blocks received so far, rounded down: nRxDataBytes divided by BlockByteSize.
			/// </summary>
			public int BlockCountReceived = 0;
		}
		//--
		public NXDevice_OTA_WiFi_Server()
        {
			asyncSocketlistener = new AsynchronousSocketListener();
		}
		/// <summary>
		/// Disposes the listener and closes the connected socket.
		/// </summary>
		public override void nxDispose()
		{
			// The listener is disposed before the socket is closed, and both fields are nulled, so
			// a second nxDispose call does nothing.
			if (asyncSocketlistener != null)
			{
				asyncSocketlistener.Dispose();
				asyncSocketlistener = null;
			}
			if (nxClientSocketStream != null)
			{
				nxClientSocketStream.Close();
				nxClientSocketStream = null;
			}
		}
		public void ServerStart()
		{
			asyncSocketlistener.ServerStart();
		}
		/// <summary>
		/// Opens a client connection despite the class name. IPAddress.Parse throws FormatException
		/// on malformed text, and the outer catch handles that; the inner catches handle only
		/// Connect failures.
		/// </summary>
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
                // Cleared before connecting so that an earlier failure does not make this call
                // return false.
                isError = false;
                nxClientSocketStream = new Socket(AddressFamily.InterNetwork,
                    SocketType.Stream, ProtocolType.Tcp);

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

			// True only when no catch block ran during this call.
			return !isError;
		}
		//--

		//--

		// Called by the base class....
		public override void nxSendBytes(byte[] byteData)
		{
			// BeginSend returns before the data is sent, so failures that occur later surface only
			// in SendCallback as isError and errorMsg, not to this caller.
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

		/// <summary>
		/// Ends the send on the socket passed as state, which is the one used by BeginSend even if
		/// ConnectionOpen has since replaced the field.
		/// </summary>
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
			// Gives the device time to start replying before Available is polled.
			Thread.Sleep(50);
			// When no reply comes, fmi keeps whatever value the caller passed in.
			if (nxWaitForReply(nxClientSocketStream))
			{
				int totalBytesCount_Received = 0;
				int bytesCount_Received = 0;
				byte[] rxBuffer = new byte[NXDevice_Constants.BlockByteSize];
				

				// The size check runs before the wait, so a full buffer ends the loop without
				// waiting again; Math.Min keeps each Receive inside the buffer even if more bytes
				// are queued.
				while (totalBytesCount_Received < rxBuffer.Length && nxWaitForReply(nxClientSocketStream) && (bytesCount_Received = nxClientSocketStream.Available) > 0)
				{
					bytesCount_Received = Math.Min(bytesCount_Received, rxBuffer.Length - totalBytesCount_Received);
					totalBytesCount_Received += nxClientSocketStream.Receive(rxBuffer, totalBytesCount_Received,
						bytesCount_Received, SocketFlags.None);

				}

				// The whole buffer is overlaid even on a short read; bytes that never arrived
				// remain zero from the array's allocation.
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
				// Replies longer than 64 bytes are cut off, and the remaining bytes stay queued on
				// the socket for the next read.
				byte[] rxBuffer = new byte[64];

				// Reads only bytes that have already arrived; there is no wait inside the loop, so
				// bytes that arrive later are not included.
				while ((byteArrayLen = nxClientSocketStream.Available) > 0 && nRxDataBytes < rxBuffer.Length)
				{
					byteArrayLen = Math.Min(byteArrayLen, rxBuffer.Length - nRxDataBytes);
					nRxDataBytes += nxClientSocketStream.Receive(rxBuffer, nRxDataBytes, byteArrayLen, SocketFlags.None);
				}

				msg = Encoding.ASCII.GetString(rxBuffer, 0, nRxDataBytes);
			}
		}
		//---

		public override void nxGet_FileList_MetaData(ref List<NX_File_MetaData_Item> fmiList)
		{
			if (nxClientSocketStream != null)
			{
				// Replaces the caller's list with one entry per file slot, making
				// mxFS_MaxFileCount sequential single-block requests.
				fmiList = new List<NX_File_MetaData_Item>();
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

					// A slot that returned nothing still adds an entry, overlaid on an all-zero
					// buffer.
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
		/// multiBlockParameterItem is replaced here and read by the new thread; the caller must not
		/// issue other requests on this socket until the completed event fires.
		/// </summary>
		public void nxGet_MultiBlocksAsync(uint dataBlockAddress, uint BlockCount)
		{
			if (nxClientSocketStream != null)
			{
				multiBlockParameterItem = new NXMultiBlockParameterItem(dataBlockAddress, BlockCount);

				// The reader starts before the command is sent, so it is already waiting when the
				// first bytes arrive.
				NXDeviceClient_SocketStreamThread = new Thread(new ThreadStart(NXDeviceStreamingThread));
				NXDeviceClient_SocketStreamThread.Start();

				nxDBase_SendCmd_GetDataBlock(dataBlockAddress, BlockCount);
			}
		}
		//---
		// DeviceStreamingThread
		private void NXDeviceStreamingThread()
		{
			int byteBufferSize = 0;

			// This is the number of bytes we exected to recieve...
			int expectedNumberOf_BytesToBeReceived = multiBlockParameterItem.Get_ExpectedNumberOfBytes();

			int nRxDataBytes = 0;

			//These are the number of blocks that we dot end the progress for....
			int blockCountProgressDelim_Threshold = 1;
			int blockCnt_ProgressDelim_Inc = 10;
			// Progress step by transfer size: below 250 blocks use 10, below 1000 use 20,
			// otherwise 50. For example, 600 blocks give events at 1, 21, 41, and so on.
			if (multiBlockParameterItem.BlockCount < 250)
				blockCnt_ProgressDelim_Inc = 10;
			else if (multiBlockParameterItem.BlockCount < 1000)
				blockCnt_ProgressDelim_Inc = 20;
			else
				blockCnt_ProgressDelim_Inc = 50;

			int blockCntProgress = 0;

			// Loop this thread until all the data has been received, or none comes for 5 s....
			while (nRxDataBytes < expectedNumberOf_BytesToBeReceived && nRxDataBytes < multiBlockParameterItem.rxBuffer.Length && nxWaitForReply(nxClientSocketStream))
			{
				// Available can be 0 after the wait; in that case nothing is read and the loop
				// waits again.
				byteBufferSize = Math.Min(nxClientSocketStream.Available, multiBlockParameterItem.rxBuffer.Length - nRxDataBytes);
				if (byteBufferSize > 0)
				{
					nRxDataBytes += nxClientSocketStream.Receive(multiBlockParameterItem.rxBuffer, nRxDataBytes,
						byteBufferSize, SocketFlags.None);
					blockCntProgress = nRxDataBytes / NXDevice_Constants.BlockByteSize;
                    // Fires once the whole-block count reaches the current threshold, with the
                    // blocks received so far.
                    if(blockCntProgress >= blockCountProgressDelim_Threshold)
                    {
						if (OnMultiBlocksAsync_ProgressEvent_Handler != null)
							OnMultiBlocksAsync_ProgressEvent_Handler(this,
								new OnMultiBlocksAsync_ProgressEventArgs() { BlockCountReceived = blockCntProgress });

						// The threshold rises by one step per event. If one Receive jumps from 0
						// to 25 blocks with a step of 10, the event reports 25 and the threshold
						// moves only to 11, so the next receives fire again until the threshold
						// catches up.
						blockCountProgressDelim_Threshold += blockCnt_ProgressDelim_Inc;
                    }
				}
			}

			// Raised whether every expected byte arrived or the wait ended first, so the handler
			// cannot tell a full transfer from a partial one through these args.
			if (OnMultiBlocksAsync_CompletedEvent_Handler != null) 
				OnMultiBlocksAsync_CompletedEvent_Handler(this, new OnMultiBlocksAsync_CompletedEventArgs() { multiBlockParameterItem = multiBlockParameterItem });
		}

	}
}
