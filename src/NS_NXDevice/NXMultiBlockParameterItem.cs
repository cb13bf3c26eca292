/*
 * Holds one multi-block download: the requested range, the chunk being fetched and the buffer the
 * reader fills. The constructor sizes rxBuffer and sets both chunk sizes to the whole block count,
 * replacing the 1000 default.
 */
using NS_NXDevice;
using System;
using System.Net.Sockets;

namespace NS_NXDevice
{
    public class NXMultiBlockParameterItem
    {
        public UInt32 dataBlock_StartAddress;
        public UInt32 BlockCount;

        /// <summary>
        /// One past the last requested block; the caller fills it in.
        /// </summary>
        public UInt32 dataBlock_CountAddress;
        public UInt32 working_GetNBlocks;
        public UInt32 workingDataBlock_StartAddress;
        public UInt32 default_GetNBlocks_Count = 1000;
        public byte[] rxBuffer = null;


        public NXMultiBlockParameterItem(UInt32 _dataBlock_StartAddress, UInt32 _BlockCount)
        {
            dataBlock_StartAddress = _dataBlock_StartAddress;
            BlockCount = _BlockCount;
            // This is UInt32 arithmetic, unchecked by default, so a very large count wraps.
            Allocate_RxBufferArray(BlockCount * NXDevice_Constants.BlockByteSize);

            default_GetNBlocks_Count = BlockCount;
            working_GetNBlocks = BlockCount;
        }

        public UInt32 working_GetNBlocks_AsBytes()
        {
            return working_GetNBlocks * NXDevice_Constants.BlockByteSize;
        }

        /// <summary>
        /// Returns the same value as working_GetNBlocks_AsBytes, as an int.
        /// </summary>
        public int Get_ExpectedNumberOfBytes()
        {
            return (int)working_GetNBlocks * NXDevice_Constants.BlockByteSize;
        }


        public void Allocate_RxBufferArray(UInt32 nBytes)
        {
            // The 2048 spare bytes past the expected size take reads that run over it.
            rxBuffer = new byte[nBytes + 2048];
        }
    }
}
