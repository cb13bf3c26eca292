/*
 * Client-side command set for an NX device over a connected socket. It builds fixed-header binary
 * command frames, sends them asynchronously through nxSendBytes, and records failures in isError
 * and errorMsg. Block reads and metadata queries are virtual and return nothing here, so reading a
 * config block depends on a derived class overriding nxGet_Block, while writes go straight out
 * through nxSendCmd_WriteDataBlock. nxClientSocketStream must be assigned before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using NS_NXDevice;
using System.Windows.Forms;

namespace NX_WirelessCommsLIB
{
   
    public class NXDevice_NxNet_Base
    {
        public Socket nxClientSocketStream = null;
        public string errorMsg { get; set; }
        public bool isError = false;


// General Methods
        public void nxReadBytes(byte[] byteData)
        { }
        /// <summary>
        /// Sends the text as ASCII bytes with no terminator added; characters outside ASCII go out
        /// as '?'.
        /// </summary>
        public void nxDBase_WriteLine(string solvitraMsg)
        {
            byte[] byteData = Encoding.ASCII.GetBytes(solvitraMsg);
            nxSendBytes(byteData);
        }
        /// <summary>
        /// A null nxClientSocketStream or a failing socket lands in one of the catches, so failures
        /// show only in isError and errorMsg and never reach the caller as exceptions.
        /// </summary>
        public void nxSendBytes(byte[] byteData)
        {
            try
            {
                nxClientSocketStream.BeginSend(byteData, 0, byteData.Length, SocketFlags.None,
                    new AsyncCallback(SendCallback), nxClientSocketStream);

            }
            catch (SocketException soex)
            {
                isError = true;
                Console.WriteLine("SocketException : {0}", errorMsg = soex.ToString());
            }
            catch (Exception ex)
            {
                isError = true;
                Console.WriteLine("Unexpected exception : {0}", errorMsg = ex.ToString());
            }
        }
        /// <summary>
        /// The sent byte count is discarded; only failures are recorded.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                int bytesSent = handler.EndSend(ar);
            }
            catch (Exception e)
            {
                isError = true;
                Console.WriteLine(errorMsg = e.ToString());
            }
        }
        /// <summary>
        /// Empty hook for derived classes; the base class holds nothing to release.
        /// </summary>
        public virtual void nxDispose() { }
 
 // Database
        public uint nxDBase_GetFile_StartBlockAddress(int idx)
        {
            // Each file owns a fixed run of mxFile_MaximumBlockCount blocks after
            // NX_BSA_FILE_ZERO, e.g. idx 2 starts at NX_BSA_FILE_ZERO + 2 ×
            // mxFile_MaximumBlockCount. The sum is computed as int before the cast.
            return (UInt32)(NXDevice_Constants.NX_BSA_FILE_ZERO + idx * NXDevice_Constants.mxFile_MaximumBlockCount);
        }



        // NX_Device Methods

        public void nxConfig0_WriteBlock(NS_NXDevice.MX_CONFIG_0_STRUCT_ITEM cfg)
        {
            {
                // cfg is a struct passed by value, so setting the label changes only the copy
                // being serialized, not the caller's variable.
                cfg.BlockLabel = "Config_0";
                byte[] byteConfigBuffer = NXBufferOverlayHelper<NS_NXDevice.MX_CONFIG_0_STRUCT_ITEM>.ObjectToByteArray(cfg);
                List<byte> cfgBytes = new List<byte>();
                for (int i = 0; i < byteConfigBuffer.Length; i++)
                {
                    cfgBytes.Add(byteConfigBuffer[i]);
                }
                // Zero padding brings the data to exactly BlockByteSize, e.g. a 300-byte struct
                // with a 512-byte block gets 212 zeros. A struct already larger gets no padding
                // and is then refused by nxSendCmd_WriteDataBlock.
                for (int i = byteConfigBuffer.Length; i < NXDevice_Constants.BlockByteSize; i++)
                {
                    cfgBytes.Add(0);
                }
                nxSendCmd_WriteDataBlock(NXDevice_Constants.MX_BA_CONFIG_0_BLOCK, cfgBytes.ToArray());
            }
        }
        /// <summary>
        /// Returns 0 here, so nxConfig0_ReadBlock reports false unless a derived class fills
        /// byteBlockRx and returns a positive count.
        /// </summary>
        public virtual int nxGet_Block(UInt32 blockAddress, ref byte[] byteBlockRx)
        {
            return 0;
        }
        public bool nxConfig0_ReadBlock(ref MX_CONFIG_0_STRUCT_ITEM cfg)
        {
            byte[] byteBlock = null;
            int bytesRead = nxGet_Block(NXDevice_Constants.MX_BA_CONFIG_0_BLOCK, ref byteBlock);
            if (bytesRead > 0)
            {
                // The block must be at least the struct's marshalled size or EnsureLength throws;
                // only its leading bytes are used. On a false return, cfg is left unchanged.
                cfg = NXBufferOverlayHelper<MX_CONFIG_0_STRUCT_ITEM>.ByteArrayToObject(byteBlock);
                return true;
            }
            else return false;
        }
        /// <summary>
        /// SOLVITRA Command: Set Data to Arbitrary SD card DataBlock
        /// </summary>
        /// <param name="BlockAddress"></param>
        /// <param name="bytesPayload"></param>
        public void nxSendCmd_WriteDataBlock(UInt32 BlockAddress, byte[] bytesPayload)
        {
            // An oversized payload is refused with a message box and nothing is sent; the box
            // blocks the calling thread until it is dismissed.
            if (bytesPayload.Length > NXDevice_Constants.BlockByteSize)
                MessageBox.Show("SetDataBlock: > 512 bytes", "ERROR");
            else
            {
                // BitConverter writes the address in the machine's byte order, low byte first on
                // little-endian hardware.
                byte[] byteBlockAddress = BitConverter.GetBytes(BlockAddress);
                // Frame layout: eight fixed header bytes, four address bytes, the payload, then
                // two terminator bytes, e.g. a 512-byte payload gives a 526-byte frame.
                List<byte> commandBytes = new List<byte>() { 0x24, 0x4D, 0x54, 0x58, 0x33, 0x33, 0x33, 0xFF, byteBlockAddress[0], 
                                                                                                    byteBlockAddress[1],
                                                                                                    byteBlockAddress[2], 
                                                                                                    byteBlockAddress[3] };
                for (int i = 0; i < bytesPayload.Length; i++)
                {
                    commandBytes.Add(bytesPayload[i]);
                }
                commandBytes.Add(0x0D);
                commandBytes.Add(0x0A);
                nxSendBytes(commandBytes.ToArray());
            }
        }
        /// <summary>
        /// Get Data Block command. 
        /// </summary>
        /// <param name="BlockAddress"></param>
        /// <param name="BlockCount"></param>
        public void nxDBase_SendCmd_GetDataBlock(UInt32 BlockAddress, UInt32 BlockCount)
        {
            byte[] byteBlockAddress = BitConverter.GetBytes(BlockAddress);
            byte[] byteBlockCount = BitConverter.GetBytes(BlockCount);
            // Read request frame of 18 bytes: eight header bytes, four address bytes, four count
            // bytes and the two-byte terminator; no reply is read here.
            List<byte> commandBytes = new List<byte>() { 0x24, 0x4D, 0x54, 0x58, 0x32, 0x32, 0x32, 0x10,
                                                                            byteBlockAddress[0], byteBlockAddress[1],
        
                                                                            byteBlockAddress[2], byteBlockAddress[3],
        
                                                                            byteBlockCount[0], byteBlockCount[1],
        
                                                                            byteBlockCount[2], byteBlockCount[3],
                                                                            0x0D, 0x0A};
            nxSendBytes(commandBytes.ToArray());
        }
        public void nxDBase_SendCmd_GetDataBlockDummy(UInt32 BlockAddress, UInt32 BlockCount)
        {
            byte[] byteBlockAddress = BitConverter.GetBytes(BlockAddress);
            byte[] byteBlockCount = BitConverter.GetBytes(BlockCount);
            // Same 18-byte layout as nxDBase_SendCmd_GetDataBlock, differing only in the seventh
            // header byte.
            List<byte> commandBytes = new List<byte>() { 0x24, 0x4D, 0x54, 0x58, 0x32, 0x32, 0x33, 0x10,
                                                                            byteBlockAddress[0], byteBlockAddress[1],
        
                                                                            byteBlockAddress[2], byteBlockAddress[3],
        
                                                                            byteBlockCount[0], byteBlockCount[1],
        
                                                                            byteBlockCount[2], byteBlockCount[3],
                                                                            0x0D, 0x0A};
            nxSendBytes(commandBytes.ToArray());
        }
        public void nxDBase_SendCmd_GetFirmwareVersion()
        {
            // Each fixed command from here down is a 10-byte frame: seven command bytes, a zero,
            // then the terminator; they differ only in bytes five to seven.
            List<byte> commandBytes = new List<byte>() { 0x24, 0x4D, 0x54, 0x58, 0x31, 0x31, 0x31, 0x00, 0x0D, 0x0A};
            nxSendBytes(commandBytes.ToArray());
        }
        public void nxDBase_SendCmd_Format_SdCard()
        {
            // Sent as soon as the method is called, with no confirmation step and no reply
            // awaited.
            List<byte> commandBytes = new List<byte>() { 0x24, 0x4D, 0x54, 0x58, 0x30, 0x31, 0x30, 0x00, 0x0D, 0x0A};
            nxSendBytes(commandBytes.ToArray());
        }
        /// <summary>
        /// SOLVITRA Command: Client Request to Set the Node Device to Streaming Data Mode
        /// </summary>
        public void nxDBase_SendCmd_SetDataMode()
        {
            List<byte> commandBytes = new List<byte>() { 0x24, 0x4D, 0x54, 0x58, 0x31, 0x33, 0x30, 0x00, 0x0D, 0x0A }; 
            nxSendBytes(commandBytes.ToArray());
        }
        /// <summary>
        /// SOLVITRA Command: Client Request to Set the Node Device to Command Line Mode
        /// </summary>
        public void nxDBase_SendCmd_SetCmdMode()
        {
            List<byte> commandBytes = new List<byte>() { 0x24, 0x4D, 0x54, 0x58, 0x31, 0x32, 0x30, 0x00, 0x0D, 0x0A};
            nxSendBytes(commandBytes.ToArray());
        }
        public void nxDBase_SendCmd_ClientStop()
        {
            List<byte> commandBytes = new List<byte>() { 0x24, 0x4D, 0x54, 0x58, 0x39, 0x38, 0x30, 0x00, 0x0D, 0x0A};
            nxSendBytes(commandBytes.ToArray());
        }

        public void nxDBase_GetSingleBlock(UInt32 BlockAddress)
        {
        }
        /// <summary>
        /// Virtual hooks with empty bodies: the ref arguments come back unchanged unless a derived
        /// class overrides them.
        /// </summary>
        public virtual void nxGet_FileSystemMetaData(ref NX_FILE_SYSTEM_METADATA_STRUCT_ITEM fmi)
        { }
        public virtual void nxGet_FileList_MetaData(ref List<NX_File_MetaData_Item> fmiList)
        { }
        public virtual void nxGet_FirmwareVersion(ref string msg)
        { }
    }
}
