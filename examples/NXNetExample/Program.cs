/*
 * Connects to an NX device and prints four state values. It then lists the files that hold data
 * and downloads one of them with the multi-block reader. The streaming threads must be started
 * before NX_Session_Download. Completion arrives through an event that releases the main thread,
 * which then stops the threads, closes the link and writes the received buffer to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NS_NXDevice;
using NX_WirelessCommsLIB;

namespace NXNetExample
{
    /// <summary>
    /// Example: connects to an NX device, prints its state and file list, and saves one file
    /// downloaded with NX_Session_Download.
    /// Usage: NXNetExample ADDRESS PORT OUT_FILE [FILE_INDEX]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: NXNetExample ADDRESS PORT OUT_FILE [FILE_INDEX]");
                return 2;
            }
            var device = new NXNET_NXDevice_WiFi_90();
            if (!device.ConnectionOpen(args[0], int.Parse(args[1])))
                return 1;

            // Each getter overwrites this one string through its ref parameter.
            string value = "";
            device.nxGet_FirmwareVersion(ref value);
            Console.WriteLine("Firmware: " + value);
            device.nxGet_BatteryChargingState(ref value);
            Console.WriteLine("Battery charging state: " + value);
            device.nxGet_BatteryVolts(ref value);
            Console.WriteLine("Battery volts: " + value);
            device.nxGet_NXDeviceTemperature(ref value);
            Console.WriteLine("Temperature: " + value);

            List<NX_File_MetaData_Item> files = null;
            device.nxGet_FileList_MetaData(ref files);
            // Entries with no data blocks are dropped, so FILE_INDEX counts only the printed
            // files. An index outside that list, or an empty list, throws.
            files = files.Where(f => f.DataBlockCount > 0).ToList();
            for (int i = 0; i < files.Count; i++)
                Console.WriteLine("[{0}] {1}", i, files[i]);

            NX_File_MetaData_Item file = files[args.Length > 3 ? int.Parse(args[3]) : 0];
            var done = new ManualResetEventSlim();
            OnMultiBlocksAsync_CompletedEventArgs result = null;
            device.OnMultiBlocksAsync_ProgressEvent_Handler += (s, e) => Console.Write("\rBlocks received: {0}", e.BlockCountReceived);
            // The completion handler stores the result before it releases the main thread, so
            // result is set once done.Wait returns.
            device.OnMultiBlocksAsync_CompletedEvent_Handler += (s, e) => { result = e; done.Set(); };
            // Waits with no limit; the program returns only after the completed event fires, which
            // also happens on a timeout, as TimeoutError reports.
            device.nxMultiBlock_StartThreads();
            device.NX_Session_Download(new NXMultiBlockParameterItem(file.BlockAddressOf_FileData, file.DataBlockCount));
            done.Wait();
            device.NXDevice_Stop_NXDeviceStreamingThread();
            device.ConnectionClose();
            Console.WriteLine();
            if (result.TimeoutError)
            {
                Console.Error.WriteLine("Download timed out");
                return 1;
            }

            // The file is saved as whole 512-byte blocks.
            using (var output = File.Create(args[2]))
                output.Write(result.multiBlockParameterItem.rxBuffer, 0, result.multiBlockParameterItem.Get_ExpectedNumberOfBytes());
            Console.WriteLine("Saved {0} ({1} blocks) to {2}", file.BlockLabel, file.DataBlockCount, args[2]);
            return 0;
        }
    }
}
