/*
 * Converts between byte arrays and marshalable structs of type T. To read, it pins the bytes and
 * has the marshaller lay the struct over them; to write, it marshals a struct into unmanaged
 * memory and copies it back out. BufferToObject reads a length-prefixed SPI frame, and the
 * ByteArrayToObject overloads read a struct directly at an offset after EnsureLength checks the
 * size. ObjectToByteArray does the reverse.
 */
using System;
using System.Runtime.InteropServices;

namespace NS_NXDevice
{
    public class NXBufferOverlayHelper<T> where T : struct
    {
        public static T BufferToObject(byte[] buffer)
        {
            //Allow the bufffer to cross 32 bit alingment. mostly to allow SPI transmitted structures that cross 32bit lines
            int offset = 4;

            //Re-construct the datasize of the buffer send
            int structureBufferSize = (ushort)((buffer[3] << 8) + (buffer[2]));
            if (structureBufferSize < Marshal.SizeOf(typeof(T)))
                throw new ArgumentException("Buffer is smaller than the target structure.", "buffer");
            
            //Create a new buffer array 
            byte[] structureBytes = new byte[structureBufferSize];
            
            // Pull out the data 
            Buffer.BlockCopy(buffer, offset + 4, structureBytes, 0, structureBufferSize); //4 == empty 32bits to account for command overhead for SPI.

            //put the structure into a pinned object
            GCHandle handle = GCHandle.Alloc(structureBytes, GCHandleType.Pinned);
            T structure = default(T);
            try
            {
                //Convert !
                structure = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                //Free that pinned memory 
                handle.Free();
            }

            //Return
            return structure;
        }

        public static T ByteArrayToObject(byte[] b)
        {
            EnsureLength(b, 0);
            // The array is pinned so the garbage collector cannot move it while PtrToStructure
            // reads through its address; the handle is freed in finally even if marshalling
            // throws.
            GCHandle pinnedPacket = GCHandle.Alloc(b, GCHandleType.Pinned);
            T PacketResult = default(T);

            try
            {
                PacketResult = (T)Marshal.PtrToStructure(pinnedPacket.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                pinnedPacket.Free();
            }

            return PacketResult;
        }

       
        public static T ByteArrayToObject(byte[] b, int offset)
        {
            EnsureLength(b, offset);
            GCHandle pinnedPacket = GCHandle.Alloc(b, GCHandleType.Pinned);
            T PacketResult = default(T);

            try
            {
                // UnsafeAddrOfPinnedArrayElement gives the address of b[offset] inside the array
                // pinned just above.
                PacketResult = (T)Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(b,offset), typeof(T));
            }
            finally
            {
                pinnedPacket.Free();
            }

            return PacketResult;
        }

        private static void EnsureLength(byte[] b, int offset)
        {
            if (b == null)
                throw new ArgumentNullException("b");
            // Offsets from 0 up to Length minus the struct size pass, e.g. a 20-byte array and a
            // 16-byte T allow offsets 0 to 4 and reject 5.
            if (offset < 0 || offset > b.Length || b.Length - offset < Marshal.SizeOf(typeof(T)))
                throw new ArgumentOutOfRangeException("offset", "Buffer is smaller than the target structure.");
        }

        public static byte[] ObjectToByteArray(T t)
        {
            // The struct is marshalled into new unmanaged memory of its marshalled size and copied
            // back into a managed array; fDeleteOld is false because the fresh block holds nothing
            // to release.
            int rawSize = Marshal.SizeOf<T>(t);
            IntPtr rawDatas = Marshal.AllocHGlobal(rawSize);
            byte[] _rawData;
            try
            {
                Marshal.StructureToPtr(t, rawDatas, false);
                _rawData = new byte[rawSize];
                Marshal.Copy(rawDatas, _rawData, 0, rawSize);
            }
            finally
            {
                Marshal.FreeHGlobal(rawDatas);
            }
            return _rawData;
        }
    }
}
