/*
 * Runs an asynchronous Bluetooth device inquiry and collects what it finds. nxDiscoverDevices
 * drops any earlier component and list, then starts a fresh inquiry. Each progress report adds its
 * devices to DeviceList and raises the progress event with just that batch. Completion disposes
 * the component and raises the completed event. Callers read the full result from DeviceList, or
 * through nxGetDeviceInfo_FromList.
 */
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System;
using System.Collections.Generic;

namespace NS_NXDevice
{
    /// <summary>
    /// Holds one batch of discovered devices for the progress and completed events.
    /// </summary>
    public class OnDiscover_BTDevices_EventArgs : EventArgs
    {
        public OnDiscover_BTDevices_EventArgs()
        {
            BTDeviceItemList = new List<NXBlueToothDeviceInfoItem>();
        }
        public List<NXBlueToothDeviceInfoItem> BTDeviceItemList { get; set; }
    }

    public class NXDevice_BluetoothDiscover
    {


        /// <summary>
        /// Indexes DeviceList in the order the devices were reported. An index outside the list
        /// throws ArgumentOutOfRangeException, and indices from an earlier run no longer apply once
        /// a new inquiry starts.
        /// </summary>
        public BluetoothDeviceInfo nxGetDeviceInfo_FromList(int idx)
        {
            return DeviceList[idx].DeviceInfo;
        }

        private BluetoothComponent bluetoothComponent = null;


        public List<NXBlueToothDeviceInfoItem> DeviceList = new List<NXBlueToothDeviceInfoItem>();
        public event OnDiscover_BTDevices_CompletedEvent OnDiscover_BTDevices_CompletedEvent_Handler = null;
        public event OnDiscover_BTDevices_ProgressEvent OnDiscover_BTDevices_ProgressEvent_Handler = null;
        public void nxDiscoverDevices()
        {
            DeviceList = new List<NXBlueToothDeviceInfoItem>();

            // Unhooking before disposal keeps an older inquiry from adding devices to the new list
            // or raising events after the restart.
            if (bluetoothComponent != null)
            {
                bluetoothComponent.DiscoverDevicesComplete -= bluetoothComponent_DiscoverDevicesComplete;
                bluetoothComponent.DiscoverDevicesProgress -= bluetoothComponent_DiscoverDevicesProgress;
                bluetoothComponent.Dispose();
                bluetoothComponent = null;
            }

            bluetoothComponent = new BluetoothComponent();
            bluetoothComponent.DiscoverDevicesComplete += bluetoothComponent_DiscoverDevicesComplete;
            bluetoothComponent.DiscoverDevicesProgress += bluetoothComponent_DiscoverDevicesProgress;

            // Asks for at most 250 devices, with the authenticated, remembered and unknown
            // categories all included. The call returns at once, and results arrive through the
            // two handlers.
            bluetoothComponent.DiscoverDevicesAsync(250, true, true, true, true, null);
        }

        private void bluetoothComponent_DiscoverDevicesProgress(object sender, DiscoverDevicesEventArgs e)
        {
            OnDiscover_BTDevices_EventArgs onUpdateArgs = new OnDiscover_BTDevices_EventArgs();
            foreach (BluetoothDeviceInfo d in e.Devices)
            {
                // Two separate item objects are built, so the event batch and DeviceList share no
                // instances.
                onUpdateArgs.BTDeviceItemList.Add(new NXBlueToothDeviceInfoItem(d));
                DeviceList.Add(new NXBlueToothDeviceInfoItem(d));
            }
            OnDiscover_BTDevices_ProgressEvent_Handler?.Invoke(this, onUpdateArgs);
        }

        private void bluetoothComponent_DiscoverDevicesComplete(object sender, DiscoverDevicesEventArgs e)
        {
            // The component is used once: it is released here, and the next nxDiscoverDevices call
            // builds a new one.
            bluetoothComponent.DiscoverDevicesComplete -= bluetoothComponent_DiscoverDevicesComplete;
            bluetoothComponent.DiscoverDevicesProgress -= bluetoothComponent_DiscoverDevicesProgress;
            bluetoothComponent.Dispose();
            bluetoothComponent = null;

            // These args are empty; the discovered devices are only in DeviceList.
            OnDiscover_BTDevices_CompletedEvent_Handler?.Invoke(this, new OnDiscover_BTDevices_EventArgs());
        }
    }
}
