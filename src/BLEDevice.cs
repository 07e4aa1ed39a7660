/*
 * Holds one Bluetooth LE device's details as public fields, filled from a BTDevice at construction
 * and refreshed from one later through Update.
 */
using GalaxyBookManager.Properties;
using System.Collections.Concurrent;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

namespace GalaxyBookManager
{
    public class BLEDevice
    {
        public string DeviceName;
        public string DeviceNameScanResponse;
        public string ManufacturerDataScanResponse;
        public string MacAddress;
        public string BLEMacAddress;
        public string Status;
        public string SequenceNumber;
        public string DeviceCode;
        public string Sync;
        public bool   bOpenSocket;

        public BLEDevice()
        { }

        /// <summary>
        /// Copies five fields from btDevice, sets SequenceNumber to empty and bOpenSocket to false,
        /// and leaves BLEMacAddress and both scan-response fields null.
        /// </summary>
        public BLEDevice(BTDevice btDevice)
        {
            DeviceName = btDevice.DeviceName;
            MacAddress = btDevice.MacAddress;
            Status = btDevice.Status;
            DeviceCode = btDevice.DeviceCode;
            SequenceNumber = string.Empty;
            Sync = btDevice.Sync;
            bOpenSocket = false;
        }

        /// <summary>
        /// Copies the same five fields as the constructor, but keeps SequenceNumber, bOpenSocket,
        /// BLEMacAddress and the scan-response fields, so values set after construction survive a
        /// refresh.
        /// </summary>
        public void Update(BTDevice btDevice)
        {
            DeviceName = btDevice.DeviceName;
            MacAddress = btDevice.MacAddress;
            Status = btDevice.Status;
            DeviceCode = btDevice.DeviceCode;
            Sync = btDevice.Sync;
        }
    }

}
