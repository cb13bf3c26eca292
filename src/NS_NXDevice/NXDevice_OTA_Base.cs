/*
 * Builds the byte frames of the device's command protocol and declares the operations that a
 * transport overrides. Each command method assembles a frame and hands it to nxSendBytes. A frame
 * is a fixed four-byte prefix, three command bytes, one more byte, then any address, count or
 * payload, ending in CR LF. nxSendBytes does nothing here, so frames reach a device only through a
 * derived class. The config reads likewise depend on an override of nxGet_SingleBlock; in this
 * class it returns 0, so they report false. Configuration goes out as one block padded to
 * BlockByteSize.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Windows.Forms;


namespace NS_NXDevice
{
    public class NXDevice_OTA_Base
    {
        public virtual void nxDispose()
        {

        }

        /// <summary>
        /// Waits until the socket has bytes to read. False when there is no connected socket, the
        /// device has closed the link, or nothing arrives for 5 s.
        /// </summary>
        public static bool nxWaitForReply(Socket socket)
        {
            // Poll reports the socket readable both when data is waiting and when the link has
            // closed. The Available check tells the two apart, since a closed link has nothing
            // queued.
            return socket != null && socket.Connected && socket.Poll(5000000, SelectMode.SelectRead) && socket.Available > 0;
        }


        public UInt32 nxDBase_GetFile_StartBlockAddress(int idx)
        {
            // Each file has a fixed slot of mxFile_MaximumBlockCount blocks after
            // NX_BSA_FILE_ZERO, so file 2 starts at NX_BSA_FILE_ZERO + 2 ×
            // mxFile_MaximumBlockCount.
            return (UInt32)(NXDevice_Constants.NX_BSA_FILE_ZERO + idx * NXDevice_Constants.mxFile_MaximumBlockCount);
        }


        public virtual void nxSendBytes(byte[] bytearray)
        {
        }

        public virtual void nxDBase_WriteLine(string solvitraMsg)
        {
        }

        public void nxConfig0_WriteBlock(MX_CONFIG_0_STRUCT_ITEM cfg)
        {
            // The label is overwritten before serialising, so the sent block always carries this
            // label.
            cfg.BlockLabel = "Config_0";

            byte[] byteArray = NXBufferOverlayHelper<MX_CONFIG_0_STRUCT_ITEM>.ObjectToByteArray(cfg);
            List<byte> extendedBytes = new List<byte>();
            for (int i = 0; i < byteArray.Length; i++)
            {
                extendedBytes.Add(byteArray[i]);
            }
            // Pads with zeros so the device receives exactly one full block. A serialised struct
            // longer than BlockByteSize gets no padding and is then refused by
            // nxSendCmd_WriteDataBlock.
            for (int i = byteArray.Length; i < NXDevice_Constants.BlockByteSize; i++)
            {
                extendedBytes.Add(0x00);
            }

            nxSendCmd_WriteDataBlock(NXDevice_Constants.MX_BA_CONFIG_0_BLOCK, extendedBytes.ToArray());
        }

        public virtual int nxGet_SingleBlock(UInt32 blockAddress, ref byte[] byteBlockRx)
        {
            return 0;
        }

        public bool nxConfig0_ReadBlock(ref MX_CONFIG_0_STRUCT_ITEM cfg)
        {
            byte[] byteBlockRx = null;
            // Only a positive byte count counts as a reply. With the base nxGet_SingleBlock, which
            // returns 0, this method returns false and leaves cfg as it was.
            int rxByteCount = nxGet_SingleBlock(NXDevice_Constants.MX_BA_CONFIG_0_BLOCK, ref byteBlockRx);
            if (rxByteCount > 0)
            {
                // Only the six fields below are copied into cfg; any other field of the caller's
                // struct keeps its value.
                MX_CONFIG_0_STRUCT_ITEM cfgRx = NXBufferOverlayHelper<MX_CONFIG_0_STRUCT_ITEM>.ByteArrayToObject(byteBlockRx);
                cfg.nxSerialNo = cfgRx.nxSerialNo;
                cfg.BlockLabel = cfgRx.BlockLabel;
                cfg.nxModel = cfgRx.nxModel;
                cfg.nxSSID = cfgRx.nxSSID;
                cfg.nxSSID_Password = cfgRx.nxSSID_Password;
                cfg.nxDeviceName = cfgRx.nxDeviceName;

                return true;
            }
            else return false;
        }

        public bool NXN_Config0_ReadBlock(ref MX_CONFIG_0_STRUCT_ITEM cfg)
        {
            byte[] byteBlockRx = null;
            int rxByteCount = nxGet_SingleBlock(NXDevice_Constants.MX_BA_CONFIG_0_BLOCK, ref byteBlockRx);
            if (rxByteCount > 0)
            {
                // Reads the same block address as nxConfig0_ReadBlock, but overlays the bytes with
                // the NXNET layout before copying the same six fields into the MX struct.
                NXNET_CONFIG_0_STRUCT_ITEM cfgRx = NXBufferOverlayHelper<NXNET_CONFIG_0_STRUCT_ITEM>.ByteArrayToObject(byteBlockRx);
                cfg.nxSerialNo = cfgRx.nxSerialNo;
                cfg.BlockLabel = cfgRx.BlockLabel;
                cfg.nxModel = cfgRx.nxModel;
                cfg.nxSSID = cfgRx.nxSSID;
                cfg.nxSSID_Password = cfgRx.nxSSID_Password;
                cfg.nxDeviceName = cfgRx.nxDeviceName;

                return true;
            }
            else return false;
        }



        /// <summary>
        /// The frame is eight fixed bytes, the four address bytes, the payload and CR LF, so a
        /// payload of n bytes gives 14 + n bytes on the wire.
        /// </summary>
        public void nxSendCmd_WriteDataBlock(UInt32 BlockAddress, byte[] bytesPayload)
        {
            /* SET DATA BLOCK */
            // #SOLVITRA333ADDR[3:0](512 bytesMax)CrLf */
            if (bytesPayload.Length > NXDevice_Constants.BlockByteSize)
            {
                // An oversized payload is reported in a modal box and nothing is sent; no
                // exception reaches the caller.
                MessageBox.Show("SetDataBlock: > 512 bytes", "ERROR");
            }
            else
            {
                // Address bytes are in the host's byte order as BitConverter gives it, lowest byte
                // first on a little-endian machine. For example, address 0x00000105 goes out as 05
                // 01 00 00.
                Byte[] byteArray4 = BitConverter.GetBytes(BlockAddress);
                List<byte> commandBytes = new List<byte> {
                    0x24, 0x4d, 0x54, 0x58, 0x33, 0x33, 0x33, 0xff,
                    byteArray4[0], byteArray4[1], byteArray4[2], byteArray4[3]
                };
                for (int ii = 0; ii < bytesPayload.Length; ii++)
                {
                    commandBytes.Add(bytesPayload[ii]);
                }
                //CrLF
                commandBytes.Add(0x0d);
                commandBytes.Add(0x0a);
                nxSendBytes(commandBytes.ToArray());
            }
        }


        /// <summary>
        /// Requests BlockCount consecutive blocks from BlockAddress with a fixed 18-byte frame:
        /// eight fixed bytes, the address and the count (both in BitConverter byte order), then CR
        /// LF. Only the request is sent; the caller reads the reply.
        /// </summary>
        public void nxDBase_SendCmd_GetDataBlock(UInt32 BlockAddress, UInt32 BlockCount)
        {
            /* GET DATA BLOCK */
            // #SOLVITRA222ADDR[3:0]CNT[3:0]CrLf */
            Byte[] byteArray4_A = BitConverter.GetBytes(BlockAddress);
            Byte[] byteArray4_C = BitConverter.GetBytes(BlockCount);

            List<byte> bytesToSend = new List<byte> {
                 0x24, 0x4d, 0x54, 0x58, /* SOLVITRA */
                 0x32, 0x32, 0x32, 0x08,
                 byteArray4_A[0], byteArray4_A[1], byteArray4_A[2], byteArray4_A[3],
                 byteArray4_C[0], byteArray4_C[1], byteArray4_C[2], byteArray4_C[3],
                 0x0d, 0x0a
            };
            nxSendBytes(bytesToSend.ToArray());
        }

        /// <summary>
        /// Uses the same 18-byte frame as nxDBase_SendCmd_GetDataBlock except for the seventh and
        /// eighth bytes. The Bluetooth streaming download uses this variant.
        /// </summary>
        public void nxDBase_SendCmd_GetDataBlockDummy(UInt32 BlockAddress, UInt32 BlockCount)
        {
            /* GET DATA BLOCK */
            // #SOLVITRA223ADDR[3:0]CNT[3:0]CrLf */
            Byte[] byteArray4_A = BitConverter.GetBytes(BlockAddress);
            Byte[] byteArray4_C = BitConverter.GetBytes(BlockCount);

            List<byte> bytesCommand = new List<byte> {
                 0x24, 0x4d, 0x54, 0x58, /* SOLVITRA */
                 0x32, 0x32, 0x33, 0x10,
                 byteArray4_A[0], byteArray4_A[1], byteArray4_A[2], byteArray4_A[3],
                 byteArray4_C[0], byteArray4_C[1], byteArray4_C[2], byteArray4_C[3],
                 0x0d, 0x0a
            };
            nxSendBytes(bytesCommand.ToArray());
        }



        /// <summary>
        /// The parameterless commands all use a 10-byte frame: prefix, three command bytes, a zero
        /// byte and CR LF. Only the command bytes differ between them, and none of these methods
        /// reads a reply.
        /// </summary>
        public void nxDBase_SendCmd_NXDevice_PowerOff()
        {
            /* COMMAND = 999 */
            // #SOLVITRA999ffrr<CR><LF> */
            List<byte> bytesCommand = new List<byte> {
                0x24, 0x4d, 0x54, 0x58,
                0x39, 0x39, 0x39, 0x00,
                0x0d, 0x0a
            };
            nxSendBytes(bytesCommand.ToArray());
        }

        public void nxDBase_SendCmd_GetFirmwareVersion()
        {
            /* COMMAND = 111 */
            // #SOLVITRA111ffrr<CR><LF> */
            List<byte> bytesCommand = new List<byte> {
                0x24, 0x4d, 0x54, 0x58,
                0x31, 0x31, 0x31, 0x00,
                0x0d, 0x0a
            };
            nxSendBytes(bytesCommand.ToArray());
        }


        public void nxDBase_SendCmd_Format_SdCard()
        {
            /* COMMAND = 010 */
            // #SOLVITRA010ffrr<CR><LF> */
            List<byte> bytesCommand = new List<byte> {
                0x24, 0x4d, 0x54, 0x58,
                0x30, 0x31, 0x30, 0x00,
                0x0d, 0x0a
            };
            nxSendBytes(bytesCommand.ToArray());
        }


        public void nxDBase_SendCmd_SetDataMode()
        {
            /* COMMAND = 130 */
            // #SOLVITRA130ffrr<CR><LF> */

            List<byte> bytesCommand = new List<byte> {
                0x24, 0x4d, 0x54, 0x58,
                0x31, 0x33, 0x30, 0x00,
                0x0d, 0x0a
            };
            nxSendBytes(bytesCommand.ToArray());
        }

        public void nxDBase_SendCmd_SetCmdMode()
        {
            /* COMMAND = 120 */
            // #SOLVITRA120ffrr<CR><LF> */

            List<byte> bytesCommand = new List<byte> {
                0x24, 0x4d, 0x54, 0x58,
                0x31, 0x32, 0x30, 0x00,
                0x0d, 0x0a
            };
            nxSendBytes(bytesCommand.ToArray());
        }

        public void nxDBase_SendCmd_ClientStop()
        {
            /* COMMAND = 980 */
            // #SOLVITRA980ffrr<CR><LF> */

            List<byte> bytesCommand = new List<byte> {
                0x24, 0x4d, 0x54, 0x58,
                0x39, 0x38, 0x30, 0x00,
                0x0d, 0x0a
            };
            nxSendBytes(bytesCommand.ToArray());
        }

        public void nxDBase_GetSingleBlock(UInt32 BlockAddress)
        {
        }

        public virtual void nxReadBytes(byte[] byteData)
        {

        }

        /// <summary>
        /// The base versions of these readers do nothing and leave the ref argument as passed; the
        /// Bluetooth class overrides them.
        /// </summary>
        public virtual void nxGet_FileSystemMetaData(ref NX_FILE_SYSTEM_METADATA_STRUCT_ITEM fmi)
        {

        }

        public virtual void nxGet_FileList_MetaData(ref List<NX_File_MetaData_Item> fmiList)
        {

        }

        public virtual void nxGet_FirmwareVersion(ref string msg)
        {

        }
    }
}
