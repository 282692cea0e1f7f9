using System.Collections.Generic;

namespace ZensaLix
{
    /// <summary>
    /// This class describes USB devices found by USBDeviceFinder
    /// </summary>
    public class USBDevice
    {
        /// <summary>
        /// Description of the found device (USB-ProductName)
        /// </summary>
        public string Description;
        /// <summary>
        /// Serial number of the found device
        /// </summary>
        public string SerialNumber;
        /// <summary>
        /// Device ID
        /// </summary>
        public long ID;
        /// <summary>
        /// Locator ID of the found device
        /// </summary>
        public long LocID;

        /// <summary>
        /// This goes to CommunicationInterfaces.USBInterface
        /// </summary>
        internal CommunicationInterfaces.USBDevice _usbdev;

        /// <summary>
        /// Create a new USBDevice. If you want a list of USBDevices use USBDeviceFinder.FindUSBDevices().
        /// </summary>
        /// <param name="description">Description of the found device</param>
        /// <param name="id">Device ID</param>
        /// <param name="locID">Locator ID</param>
        /// <param name="serialnumber">Serial number</param>
        public USBDevice(string description, long id, long locID, string serialnumber)
        {
            // The inner device is kept so the updater can open this same device; the public fields
            // below are copies taken once and are not synced back if changed later.
            _usbdev = new CommunicationInterfaces.USBDevice(description, id, locID, serialnumber);
            //accessed wrapping
            this.Description = _usbdev.Description;
            this.SerialNumber = _usbdev.SerialNumber;
            this.ID = _usbdev.ID;
            this.LocID = _usbdev.LocID;
        }
    }

    /// <summary>
	/// This class describes a USB finder object.
	/// It helps you to search for USB devices.
	/// </summary>
	public class USBDeviceFinder
    {
        /// <summary>
		/// Creates a new instance of USBDeviceFinder.
		/// This object is used to find all available USB devices on this system.
		/// <param></param>
		/// </summary>
		public USBDeviceFinder()
        {

        }

        /// <summary>
		/// Searches all available USB devices on this system.
		/// <returns>A list of USBDevice objects. If no device is found an empty list is returned</returns>
		/// </summary>
	public List<USBDevice> FindUSBDevices()
        {
            List<CommunicationInterfaces.USBDevice> list;
            // Each call starts a fresh search, so the result reflects devices connected at this
            // moment; earlier lists are not updated.
            list = new CommunicationInterfaces.USBDeviceFinder().FindUSBDevices();
            List<USBDevice> returnList = new List<USBDevice>();
            foreach (CommunicationInterfaces.USBDevice usbdev in list)
            {
                // Wraps each found device in a new public object, so callers never see the
                // CommunicationInterfaces type and can pass the result to firmwareUpdater.
                returnList.Add(new USBDevice(usbdev.Description, usbdev.ID, usbdev.LocID, usbdev.SerialNumber));
            }
            // An empty list, not null, is returned when nothing is found.
            return returnList;
        }
    }
}
