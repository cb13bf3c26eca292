// NXNET_DEVICE_Constants.cs: defines that are defined in the Firmware and must also be defined in the Client APP
namespace NX_WirelessCommsLIB
{
    public static class NXNET_Device_Constants
    {
        /// <summary>
        /// 512 payload bytes plus an 8-byte header and a 2-byte footer make 522.
        /// </summary>
        public const int    BlockByteSize       = 512 + 10;         // Adding 10 Bytes for Frame Structure
        public const string nxBTPairing_Pin     = "1234";
    }
}
