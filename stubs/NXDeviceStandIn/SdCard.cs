// STAND-IN for the NX device's SD card (part of the NX device stand-in, see Program.cs).
// File i of the card folder (sorted, at most 20) has its header block at 1000 + i*200000 and its
// data from the next block on; block 999 holds the file system record.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NS_NXDevice;

namespace NXDeviceStandIn
{
    public class SdCard
    {
        readonly string label;
        readonly List<FileInfo> files;
        readonly Dictionary<uint, byte[]> writtenBlocks = new Dictionary<uint, byte[]>();

        public SdCard(string folder)
        {
            var dir = new DirectoryInfo(folder);
            label = dir.Name;
            files = dir.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).Take(NXDevice_Constants.mxFS_MaxFileCount).ToList();
        }

        static uint HeaderBlock(int idx)
        {
            return (uint)(NXDevice_Constants.NX_BSA_FILE_ZERO + idx * NXDevice_Constants.mxFile_MaximumBlockCount);
        }

        static uint BlockCount(FileInfo f)
        {
            return (uint)((f.Length + NXDevice_Constants.BlockByteSize - 1) / NXDevice_Constants.BlockByteSize);
        }

        static byte[] AsBlock(byte[] bytes)
        {
            Array.Resize(ref bytes, NXDevice_Constants.BlockByteSize);
            return bytes;
        }

        public byte[] Read(uint block)
        {
            lock (this)
            {
                if (writtenBlocks.TryGetValue(block, out byte[] written))
                    return (byte[])written.Clone();

                if (block == NXDevice_Constants.MX_BA_FILE_SYSTEM_METADATA_BLOCK)
                    return AsBlock(NXBufferOverlayHelper<NX_FILE_SYSTEM_METADATA_STRUCT_ITEM>.ObjectToByteArray(new NX_FILE_SYSTEM_METADATA_STRUCT_ITEM
                    {
                        BlockLabel = label,
                        TotalFileCount = (uint)files.Count,
                        idxNextFileItem = (uint)files.Count,
                        MaxFileCount = NXDevice_Constants.mxFS_MaxFileCount
                    }));

                for (int i = 0; i < files.Count; i++)
                {
                    uint header = HeaderBlock(i);
                    if (block == header)
                        return AsBlock(NXBufferOverlayHelper<NX_FILE_METADATA_STRUCT_ITEM>.ObjectToByteArray(Header(files[i], header)));
                    if (block > header && block <= header + BlockCount(files[i]))
                        return FileBlock(files[i], block - header - 1);
                }
                return new byte[NXDevice_Constants.BlockByteSize];
            }
        }

        static NX_FILE_METADATA_STRUCT_ITEM Header(FileInfo f, uint header)
        {
            DateTime t = f.LastWriteTimeUtc;
            return new NX_FILE_METADATA_STRUCT_ITEM
            {
                BlockLabel = f.Name,
                BlockAddressOf_File = header,
                DataBlockCount = BlockCount(f),
                FileUsedCount = (uint)f.Length,
                year = (ushort)t.Year,
                mon = (byte)t.Month,
                day = (byte)t.Day,
                hour = (byte)t.Hour,
                min = (byte)t.Minute,
                sec = (byte)t.Second
            };
        }

        static byte[] FileBlock(FileInfo f, uint index)
        {
            var block = new byte[NXDevice_Constants.BlockByteSize];
            using (var s = f.OpenRead())
            {
                s.Position = (long)index * block.Length;
                int n = 0, got;
                while (n < block.Length && (got = s.Read(block, n, block.Length - n)) > 0) n += got;
            }
            return block;
        }

        public void Write(uint block, byte[] data)
        {
            lock (this) writtenBlocks[block] = AsBlock(data);
        }

        /// <summary>Empties the file table; returns how many files it held.</summary>
        public int Format()
        {
            lock (this)
            {
                int count = files.Count;
                files.Clear();
                return count;
            }
        }
    }
}
