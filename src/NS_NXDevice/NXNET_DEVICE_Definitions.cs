/*
 * Framed counterparts of the block records for the network link. Each wraps the record body
 * between an 8-byte message header and a 2-byte footer. Pack = 1 keeps every field contiguous, so
 * the header occupies offsets 0–7, the body starts at 8, and the footer follows the body's last
 * byte.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;


namespace NS_NXDevice
{
    /// <summary>
    /// The header is two sync bytes, a class byte, an ID byte, and a 32-bit payload length:
    /// 1+1+1+1+4 = 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8)]
    public struct NXNET_MSG_HDR_STRUCT
    {
        public byte nxSyncByte0;
        public byte nxSyncByte1;
        public byte nxClass;
        public byte nxID;
        /// <summary>
        /// The payload length is marshaled in the host's byte order, since no conversion is applied
        /// here.
        /// </summary>
        public uint nxPayLoadLength;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 2)]
    public struct NXNET_MSG_FOOTER_STRUCT
    {
        public byte CK_A;
        public byte CK_B;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 176)]
    public struct NXNET_CONFIG_0_STRUCT_ITEM
    {
        /// <summary>
        /// The header struct is embedded inline, not by reference, so its 8 bytes come first in the
        /// marshaled layout.
        /// </summary>
        public NXNET_MSG_HDR_STRUCT nxMsgHdr;

        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string BlockLabel;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string nxDeviceName; 
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string nxSSID;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string nxSSID_Password;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 38)]
        public string nxSerialNo;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string nxModel;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string nxOwner;

        public NXNET_MSG_FOOTER_STRUCT  nxMsgFtr;
    }

    /// <summary>
    /// The layout is 8 header bytes, the 52-byte file metadata body, and 2 footer bytes, giving 62.
    /// This shifts every body field by 8, so BlockAddressOf_File lands at offset 40 instead of 32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 62)]
    public struct NXNET_FILE_METADATA_STRUCT_ITEM
    {
        public NXNET_MSG_HDR_STRUCT nxMsgHdr;

        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string BlockLabel;
        public uint BlockAddressOf_File;
        public uint DataBlockCount;
        public uint FileUsedCount;

        public byte TimeBase;
        public ushort year;
        public byte mon;
        public byte day;
        public byte hour;
        public byte min;
        public byte sec;

        public NXNET_MSG_FOOTER_STRUCT nxMsgFooter;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 44)]
    public struct NXNET_FILE_SYSTEM_METADATA_STRUCT_ITEM
    {
        public NXNET_MSG_HDR_STRUCT nxMsgHdr;

        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string BlockLabel;
        public uint TotalFileCount;
        public uint idxNextFileItem;
        public uint MaxFileCount;

        public NXNET_MSG_FOOTER_STRUCT nxMsgFtr;
    }
}
