/*
 * Supplies one fixed device command as raw bytes.
 */
using System.Collections.Generic;

namespace WindowsFormsApp1
{
    class NX_Device_Commands
    {
        public static byte[] nxGetFirmwareVersion_CmdBytes()
        {
            List<byte> list = new List<byte> { 0x24, 0x4D, 0x54, 0x58, 0x31, 0x31, 0x31, 0x00, 0x0D, 0x0A };
            // ToArray returns a new array per call, so callers may modify it.
            return list.ToArray();
        }
    }
}
