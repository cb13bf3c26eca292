/*
 * Holds a block start address, a block count and a byte buffer.
 */
namespace NS_NXDevice
{
    public class MX_DataArrayItem
    {
        public uint BlockStartAddress { get; set; }
        public uint BlockCount { get; set; }
        public byte[] byteData = new byte[1];
    }
}
