using InTheHand.Net.Sockets;

namespace NS_NXDevice
{
    /// <summary>
    /// One discovered Bluetooth device, as NXDevice_BluetoothDiscover lists it.
    /// </summary>
    public class NXBlueToothDeviceInfoItem
    {
        public BluetoothDeviceInfo DeviceInfo { get; set; }

        public NXBlueToothDeviceInfoItem(BluetoothDeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }
    }
}
