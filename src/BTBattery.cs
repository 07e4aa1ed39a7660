/*
 * Holds the outcome of a battery query for one Bluetooth device: a success flag, identity fields
 * copied from either a classic or a BLE device, and levels for the case and each earbud, kept as
 * strings.
 */
namespace GalaxyBookManager
{
    public class BTBattery
    {
        public bool bResult;
        public string DeviceName;
        public string MacAddress;
        public string DeviceCode;
        public string Case;
        public string Left;      //PULSE = Left
        public string Right;     //PULSE = Right
        public string Earbuds;   //PULSE = Left/Right (UNKNOWN)

        /// <summary>
        /// Sets only the result flag and leaves every identity and level field null.
        /// </summary>
        public BTBattery(bool result)
        {
            this.bResult = result;
        }

        /// <summary>
        /// The level fields are not set here and stay null until a caller assigns them.
        /// </summary>
        public BTBattery(BTDevice btDevice, bool result)
        {
            this.DeviceName = btDevice.DeviceName;
            this.MacAddress = btDevice.MacAddress;
            this.DeviceCode = btDevice.DeviceCode;
            this.bResult = result;
        }

        public BTBattery(BLEDevice bleDevice, bool result)
        {
            this.DeviceName = bleDevice.DeviceName;
            this.MacAddress = bleDevice.MacAddress;
            this.DeviceCode = bleDevice.DeviceCode;
            this.bResult = result;
        }
    }
}
