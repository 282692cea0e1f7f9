// Replacement for the maker's CommunicationInterfaces library (not available here): a USB-serial
// reader, found as a link in /dev/serial/by-id (or in the folder that the environment variable
// COMMUNICATIONINTERFACES_USB_DIR names) and opened as a serial line.
using System;
using System.Collections.Generic;
using System.IO;

namespace CommunicationInterfaces
{
    /// <summary>
    /// A USB device as the finder lists it.
    /// </summary>
    public class USBDevice
    {
        public string Description;
        public string SerialNumber;
        public long ID;
        public long LocID;

        public USBDevice(string description, long id, long locID, string serialnumber)
        {
            Description = description;
            ID = id;
            LocID = locID;
            SerialNumber = serialnumber;
        }
    }

    /// <summary>
    /// Lists the USB-serial devices: links named usb-&lt;vendor&gt;_&lt;product&gt;_&lt;serial&gt;-if00-port0.
    /// </summary>
    public class USBDeviceFinder
    {
        internal static string Folder
        {
            get { return Environment.GetEnvironmentVariable("COMMUNICATIONINTERFACES_USB_DIR") ?? "/dev/serial/by-id"; }
        }

        public List<USBDevice> FindUSBDevices()
        {
            List<USBDevice> found = new List<USBDevice>();
            if (!Directory.Exists(Folder))
            {
                return found;
            }
            foreach (string path in Directory.GetFileSystemEntries(Folder, "usb-*"))
            {
                string name = Path.GetFileName(path).Substring(4);
                int end = name.LastIndexOf("-if", StringComparison.Ordinal);
                int cut = name.LastIndexOf('_', end < 0 ? name.Length - 1 : end);
                if (end < 0 || cut < 0)
                {
                    continue;
                }
                found.Add(new USBDevice(name.Substring(0, cut).Replace('_', ' '), 0, 0, name.Substring(cut + 1, end - cut - 1)));
            }
            return found;
        }
    }

    /// <summary>
    /// The serial line of a USB device, picked by its serial number.
    /// </summary>
    public class USBInterface : SerialInterface
    {
        public USBInterface(USBDevice device, int baudRate)
            : base(baudRate, PortOf(device))
        {
        }

        private static string PortOf(USBDevice device)
        {
            foreach (string path in Directory.GetFileSystemEntries(USBDeviceFinder.Folder, "usb-*_" + device.SerialNumber + "-if*"))
            {
                return path;
            }
            throw new IOException("USB device " + device.SerialNumber + " not found");
        }
    }
}
