/*
 * Constants and packed structs that describe the device's block storage: 512-byte blocks, a
 * file-system metadata block, one metadata block per file, and a configuration block. Each struct
 * uses Pack = 1 and an explicit Size, so it maps byte for byte onto the start of a received block.
 * Its strings are fixed-width ANSI fields. The two delegates give the signatures for Bluetooth
 * discovery progress and completion events.
 */
using System.Runtime.InteropServices;

namespace NS_NXDevice
{
	public static class NXDevice_Constants
	{
		/// <summary>
		/// Every block read buffer in the client is sized from this value. Each struct below fits
		/// inside one block and occupies only its leading bytes.
		/// </summary>
		public const int BlockByteSize = 512;

		public const int NX_BSA_FILE_ZERO = 1000;
		public const int MX_BA_FILE_SYSTEM_METADATA_BLOCK = 999;

		public const int MX_BA_CONFIG_0_BLOCK = 989;
		public const int MX_BA_CONFIG_1_BLOCK = 989;
		public const int MX_BA_CONFIG_2_BLOCK = 989;
		public const int MX_BA_CONFIG_3_BLOCK = 989;

		public const int mxFile_MaximumBlockCount = 200000;
		public const int mxFile_WithinFile_DataStartBlock_Offset = 1;
		/// <summary>
		/// The file-list fetch issues exactly this many one-block requests, one per file slot.
		/// </summary>
		public const int mxFS_MaxFileCount = 20;

		public const string nxBTPairing_Pin = "1234";

	}

	/// <summary>
	/// The field widths sum to 16+32+32+16+38+32+32 = 198, matching Size. A ByValTStr field keeps
	/// at most SizeConst−1 characters plus a terminating null, so nxSerialNo holds up to 37.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 198)]
	public struct MX_CONFIG_0_STRUCT_ITEM
	{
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
	}

	public delegate void OnDiscover_BTDevices_CompletedEvent(object sender, OnDiscover_BTDevices_EventArgs e);
	public delegate void OnDiscover_BTDevices_ProgressEvent(object sender, OnDiscover_BTDevices_EventArgs e);

	/// <summary>
	/// With Pack = 1 there is no padding: BlockLabel covers 0–31, the three uints start at 32, 36
	/// and 40, TimeBase is at 44, and year sits unaligned at 45–46. mon through sec fill 47–51,
	/// which totals 52.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 52)]
	public struct NX_FILE_METADATA_STRUCT_ITEM
	{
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
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 44)]
	public struct NX_FILE_SYSTEM_METADATA_STRUCT_ITEM
	{
		[MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string BlockLabel;
		public uint TotalFileCount;
		public uint idxNextFileItem;
		public uint MaxFileCount;
	}

}
