namespace ZensaLix
{
    using System;
    using System.Globalization;
    using System.Net;
    using System.Threading;
    using CommunicationInterfaces;

    /// <summary>
    /// Reader class for the QR15 model: eight input and eight output pins, and firmware 2.04 or
    /// newer. Each constructor claims a named system mutex for the connection, checks the model and
    /// firmware, turns on checksums and end-of-frame markers, then reads the serial number and
    /// hardware version.
    /// </summary>
    public class QR15 : MLXReader
    {
        #region Constructors and destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="QR15"/> class via Etherner / TCP-IP
        /// </summary>
        /// <param name="ipAddress">the IP address of the reader</param>
        /// <param name="tcpPort">TCP port</param>
        /// <exception cref="CommunicationInterfaces.EthernetInterface">Thrown when the interface to the device could not be created</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown when the parameter was not correct</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when a problem occurs while establishing connection with the reader</exception>
        public QR15(string ipAddress, int tcpPort)
        {
            // These limits are set before any check so they hold on the object even if a later
            // step throws.
            this.local_numberInputPins = 8;
            this.local_numberOutputPins = 8;
            // Compared as major plus minor/100, so 2.04 means major 02 and minor 04 in the
            // revision reply.
            this.local_minFirmwareVersion = 2.04;
            this.local_readerType = ReaderType.QR15;

            // exceptions
            if (tcpPort > 65535 || tcpPort < 1)
            {
                // The port is checked before the mutex is created, so a bad port never leaves a
                // mutex behind.
                throw new ArgumentOutOfRangeException("tcpPort", "QR15(string, int): tcpPort ahs to be between 1 and 65535!");
            }

            // Only the format is checked here. Nothing is sent to the address until the interface
            // is opened below.
            if (!IPAddress.TryParse(ipAddress, out _))
            {
                throw new ArgumentOutOfRangeException("ipAddress", "QR15(string, int): ipAddress was not a valid IP address!");
            }

            // initialization
            try
            {
                bool createdNew = false;
                // The mutex is named after the IP address string, so two reader objects in any
                // process cannot share one address. The same address written two different ways
                // gives two different names.
                this.local_mutex = new Mutex(false, ipAddress, out createdNew);
                // When the flag is false, a mutex with this name already existed, so some other
                // code already has this reader open.
                if (createdNew == false)
                {
                    throw new InvalidOperationException("QR15(string, int): " + ipAddress + " is already being used by other software");
                }

                // Waits at most 50 ms. Initially-owned is false above, so ownership is only taken
                // here.
                if (this.local_mutex.WaitOne(50, false) == false)
                {
                    throw new InvalidOperationException("QR15(string, int): Couldn't acquire port");
                }

                // From here on a failure reaches the outer catch, which tries to reset and close
                // this handle.
                this.local_devicehandle = new EthernetInterface(ipAddress, tcpPort);
                this.local_IPAddress = ipAddress;
                this.local_TCPPort = tcpPort;
                // Replies are split on carriage return, which matches the "\r" sent after each raw
                // command below.
                this.local_devicehandle.setnewline("\r");
                // Each constructor starts with this tag type; it is pushed to the reader by
                // _SetTagType before the mutex is released.
                this.local_lastTagType = TagType.ISO15693ASK100;

                // Holds each raw reply in turn: first the revision line, then the checksum reply.
                string reply = string.Empty;

                // Check type
                this.local_devicehandle.send("REV\r");
                // REV and CON use the raw send/read pair with an explicit "\r", because checksums
                // and end-of-frame are not on yet. The framed sendRequest/readAnswer pair is only
                // used after EOF.
                reply = this.local_devicehandle.read();

                // The model name is padded with spaces to 15 characters, so a longer model name
                // that begins with "QR15" does not match.
                if (!(reply.StartsWith("QR15           ")))
                {
                    // The reply's first 15 characters hold the model name, which is shown in the
                    // message.
                    throw new InvalidOperationException("Wrong reader type detected: " + reply.Substring(0, 15));
                }

                // get versions
                this.local_firmwareVersion = reply.Substring(reply.Length - 4, 2) + "." + reply.Substring(reply.Length - 2, 2);
                // For this model, versions are counted from the end of the reply. The last four
                // characters are firmware and the four before them are hardware. For example,
                // "...01020204" gives hardware "01.02" and firmware "02.04".
                this.local_hardwareVersion = reply.Substring(reply.Length - 8, 2) + "." + reply.Substring(reply.Length - 6, 2);

                // Example: "0204" gives 2 + 4/100 = 2.04, which passes. "0203" gives 2.03, which
                // is below the minimum and throws.
                if (double.Parse(reply.Substring(reply.Length - 4, 2)) + (double.Parse(reply.Substring(reply.Length - 2, 2)) / 100.0) < this.local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " + this.local_minFirmwareVersion.ToString("00.00", CultureInfo.InvariantCulture));
                }

                // authorize CRC checks
                this.local_devicehandle.send("CON\r");
                reply = this.local_devicehandle.read();

                // The reply must contain this exact text. Any other reply, including an empty one,
                // aborts creation.
                if (!(reply.Contains("OK! 9356")))
                {
                    throw new InvalidOperationException("Couldn't turn on CRC checking between reader and computer!");
                }

                // enable EOF (end of frame) after each line
                this.local_devicehandle.sendRequest("EOF");
                // From here on replies arrive as a list of lines. Exactly one line that starts
                // with "OK!" counts as success.
                Answer eofAnswer = this.local_devicehandle.readAnswer();
                if (eofAnswer.answerstrings.Count != 1 || !(eofAnswer.answerstrings[0].StartsWith("OK!")))
                {
                    throw new InvalidOperationException("Couldn't turn on EOF");
                }

                // get reader serial number
                this.local_devicehandle.sendRequest("RSN");
                // A missing or malformed serial number does not stop creation. It only sets the
                // value to "Unknown".
                try
                {
                    Answer sn = this.local_devicehandle.readAnswer();
                    // Zero or several lines both count as failure.
                    if (sn.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    // throws an exception if it does not start with a digit
                    int.Parse(sn.answerstrings[0].Substring(0, 1));
                    // The whole line is stored as the serial number. Only its first character is
                    // checked.
                    this.local_Serialnumber = sn.answerstrings[0];
                }
                catch (InvalidOperationException)
                {
                    this.local_Serialnumber = "Unknown";
                }
                catch (FormatException)
                {
                    this.local_Serialnumber = "Unknown";
                }

                // get reader hardware version
                this.local_devicehandle.sendRequest("RHR");
                // Like the serial number, a failure here does not stop creation.
                try
                {
                    Answer hv = this.local_devicehandle.readAnswer();
                    if (hv.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    // throws an exception if it does not start with a digit
                    int.Parse(hv.answerstrings[0].Substring(0, 1));
                    // This replaces the hardware version taken from REV above. Example: "0102"
                    // becomes "01.02". If this step fails, the value becomes "Unknown" instead.
                    this.local_hardwareVersion = hv.answerstrings[0].Substring(0, 2) + "." + hv.answerstrings[0].Substring(2, 2);
                }
                catch (InvalidOperationException)
                {
                    this.local_hardwareVersion = "Unknown";
                }
                catch (FormatException)
                {
                    this.local_hardwareVersion = "Unknown";
                }

                // Sent while the mutex is still held, so the tag type is set before any other
                // caller can reach the reader.
                this._SetTagType(this.local_lastTagType);

                // release mutex
                this.local_mutex.ReleaseMutex();

                // enable antennas
                this.AntennaSelected(this.local_currentAntenna);
            }
            catch (Exception e)
            {
                // Try to reset the reader and close communication
                try
                {
                    // RST is sent both raw and framed, because the failure may happen before or
                    // after the framed mode is turned on. Errors are ignored because the handle
                    // may be null or already broken.
                    this.local_devicehandle.send("RST\r");
                    this.local_devicehandle.sendRequest("RST");
                    this.local_devicehandle.CloseConnection();
                }
                catch
                {
                    // Ignore
                }

                try
                {
                    // Close only drops this handle. The original exception is wrapped and thrown
                    // below.
                    try { this.local_mutex.ReleaseMutex(); } catch { }
                    this.local_mutex.Close();
                }
                catch
                {
                    // Ignore
                }

                // wrap the actual exception
                throw new InvalidOperationException("QR15(string, int): Reader object could not be created", e);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QR15"/> class via RS485
        /// </summary>
        /// <param name="portName">name of the port (e.g. COM3)</param>
        /// <exception cref="CommunicationInterfaces.SerialInterface">Thrown when the interface to the device could not be created</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when a problem occurs while establishing connection with the reader</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown when the serial port is not usable</exception>
        public QR15(string portName)
        {
            // Same limits as the network constructor. There is no argument check because any port
            // name is passed straight to the mutex and the serial interface.
            this.local_numberInputPins = 8;
            this.local_numberOutputPins = 8;
            this.local_minFirmwareVersion = 2.04;
            this.local_readerType = ReaderType.QR15;

            // if we get an error, release mutex if it is taken.
            try
            {
                bool createdNew = false;
                // The mutex is named after the port name, so two objects cannot open the same
                // port.
                this.local_mutex = new Mutex(false, portName, out createdNew);
                if (createdNew == false)
                {
                    throw new InvalidOperationException("QR15(string): " + portName + " is already being used by other software");
                }

                if (this.local_mutex.WaitOne(50, false) == false)
                {
                    throw new InvalidOperationException("QR15(string): Couldn't acquire port");
                }

                // initialize the reader
                this.local_devicehandle = new SerialInterface(115200, portName);
                this.local_COMPort = portName;
                this.local_devicehandle.setnewline("\r");
                this.local_lastTagType = TagType.ISO15693ASK100;

                string reply = string.Empty;

                // Check type
                this.local_devicehandle.send("REV\r");
                reply = this.local_devicehandle.read();

                // Same model check as the network constructor. The following steps must run in the
                // same order: REV, CON, EOF, RSN, RHR.
                if (!(reply.StartsWith("QR15           ")))
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + reply.Substring(0, 15));
                }

                // get versions
                this.local_firmwareVersion = reply.Substring(reply.Length - 4, 2) + "." + reply.Substring(reply.Length - 2, 2);
                // Counted from the end of the revision reply, as in the network constructor.
                this.local_hardwareVersion = reply.Substring(reply.Length - 8, 2) + "." + reply.Substring(reply.Length - 6, 2);

                if (double.Parse(reply.Substring(reply.Length - 4, 2)) + (double.Parse(reply.Substring(reply.Length - 2, 2)) / 100.0) < this.local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " + this.local_minFirmwareVersion.ToString("00.00", CultureInfo.InvariantCulture));
                }

                // authorize CRC checks
                this.local_devicehandle.send("CON\r");
                reply = this.local_devicehandle.read();

                if (!(reply.Contains("OK! 9356")))
                {
                    throw new InvalidOperationException("Couldn't turn on CRC checking between reader and computer!");
                }

                // enable EOF (end of frame) after each line
                this.local_devicehandle.sendRequest("EOF");
                Answer eofAnswer = this.local_devicehandle.readAnswer();
                if (eofAnswer.answerstrings.Count != 1 || !(eofAnswer.answerstrings[0].StartsWith("OK!")))
                {
                    throw new InvalidOperationException("Couldn't turn on EOF");
                }

                // get reader serial number
                this.local_devicehandle.sendRequest("RSN");
                try
                {
                    Answer sn = this.local_devicehandle.readAnswer();
                    if (sn.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    // throws an exception if it does not start with a digit
                    int.Parse(sn.answerstrings[0].Substring(0, 1));
                    this.local_Serialnumber = sn.answerstrings[0];
                }
                catch (InvalidOperationException)
                {
                    this.local_Serialnumber = "Unknown";
                }
                catch (FormatException)
                {
                    this.local_Serialnumber = "Unknown";
                }

                // get reader hardware version
                this.local_devicehandle.sendRequest("RHR");
                try
                {
                    Answer hv = this.local_devicehandle.readAnswer();
                    if (hv.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    // throws an exception if it does not start with a digit
                    int.Parse(hv.answerstrings[0].Substring(0, 1));
                    this.local_hardwareVersion = hv.answerstrings[0].Substring(0, 2) + "." + hv.answerstrings[0].Substring(2, 2);
                }
                catch (InvalidOperationException)
                {
                    this.local_hardwareVersion = "Unknown";
                }
                catch (FormatException)
                {
                    this.local_hardwareVersion = "Unknown";
                }

                // Runs before the mutex is released, as in the network constructor.
                this._SetTagType(this.local_lastTagType);

                // release mutex
                this.local_mutex.ReleaseMutex();

                // enable antennas
                this.AntennaSelected(this.local_currentAntenna);
            }
            catch (ObjectDisposedException e)
            {
                // An unusable port skips the reset attempt and is passed on as
                // ObjectDisposedException instead of InvalidOperationException.
                try
                {
                    try { this.local_mutex.ReleaseMutex(); } catch { }
                    this.local_mutex.Close();
                }
                catch
                {
                    // Ignore
                }

                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception e)
            {
                // Try to reset the reader and close communication
                try
                {
                    // Same reset and close as the network constructor; any error here is ignored.
                    this.local_devicehandle.send("RST\r");
                    this.local_devicehandle.sendRequest("RST");
                    this.local_devicehandle.CloseConnection();
                }
                catch
                {
                    // Ignore
                }

                try
                {
                    try { this.local_mutex.ReleaseMutex(); } catch { }
                    this.local_mutex.Close();
                }
                catch
                {
                    // Ignore
                }

                // wrap the actual exception
                throw new InvalidOperationException("QR15(string): Reader object could not be created", e);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QR15"/> class via USB
        /// </summary>
        /// <param name="device">the usb device object from the USBFind function</param>
        /// <exception cref="CommunicationInterfaces.SerialInterface">Thrown when the interface to the device could not be created</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when a problem occurs while establishing connection with the reader</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown when the serial port is not usable</exception>
        public QR15(USBDevice device)
        {
            // Same limits as the other constructors.
            this.local_numberInputPins = 8;
            this.local_numberOutputPins = 8;
            this.local_minFirmwareVersion = 2.04;
            this.local_readerType = ReaderType.QR15;

            // if we get an error, release mutex if it is taken.
            try
            {
                bool createdNew = false;
                // For USB the mutex is named after the device's serial number, so the same device
                // cannot be opened twice, whatever port it appears on.
                this.local_mutex = new Mutex(false, device.SerialNumber, out createdNew);
                if (createdNew == false)
                {
                    throw new InvalidOperationException("QR15(USBDevice): " + device.SerialNumber + " is already being used by other software");
                }

                if (this.local_mutex.WaitOne(50, false) == false)
                {
                    throw new InvalidOperationException("QR15(USBDevice): Couldn't acquire port");
                }

                // initialize the reader
                this.local_devicehandle = new USBInterface(device._usbdev, 115200);
                // Stores the search object itself, not the interface created on the line above.
                this.USBInterface = device;
                this.local_devicehandle.setnewline("\r");
                this.local_lastTagType = TagType.ISO15693ASK100;

                string reply = string.Empty;

                // Check type
                this.local_devicehandle.send("REV\r");
                reply = this.local_devicehandle.read();

                // Same model check and step order as the other constructors.
                if (!(reply.StartsWith("QR15           ")))
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + reply.Substring(0, 15));
                }

                // get versions
                this.local_firmwareVersion = reply.Substring(reply.Length - 4, 2) + "." + reply.Substring(reply.Length - 2, 2);
                this.local_hardwareVersion = reply.Substring(reply.Length - 8, 2) + "." + reply.Substring(reply.Length - 6, 2);

                if (double.Parse(reply.Substring(reply.Length - 4, 2)) + (double.Parse(reply.Substring(reply.Length - 2, 2)) / 100.0) < this.local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " + this.local_minFirmwareVersion.ToString("00.00", CultureInfo.InvariantCulture));
                }

                // authorize CRC checks
                this.local_devicehandle.send("CON\r");
                reply = this.local_devicehandle.read();

                if (!(reply.Contains("OK! 9356")))
                {
                    throw new InvalidOperationException("Couldn't turn on CRC checking between reader and computer!");
                }

                // enable EOF (end of frame) after each line
                this.local_devicehandle.sendRequest("EOF");
                Answer eofAnswer = this.local_devicehandle.readAnswer();
                if (eofAnswer.answerstrings.Count != 1 || !(eofAnswer.answerstrings[0].StartsWith("OK!")))
                {
                    throw new InvalidOperationException("Couldn't turn on EOF");
                }

                // get reader serial number
                this.local_devicehandle.sendRequest("RSN");
                try
                {
                    Answer sn = this.local_devicehandle.readAnswer();
                    if (sn.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    // throws an exception if it does not start with a digit
                    int.Parse(sn.answerstrings[0].Substring(0, 1));
                    this.local_Serialnumber = sn.answerstrings[0];
                }
                catch (InvalidOperationException)
                {
                    this.local_Serialnumber = "Unknown";
                }
                catch (FormatException)
                {
                    this.local_Serialnumber = "Unknown";
                }

                // get reader hardware version
                this.local_devicehandle.sendRequest("RHR");
                try
                {
                    Answer hv = this.local_devicehandle.readAnswer();
                    if (hv.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    // throws an exception if it does not start with a digit
                    int.Parse(hv.answerstrings[0].Substring(0, 1));
                    this.local_hardwareVersion = hv.answerstrings[0].Substring(0, 2) + "." + hv.answerstrings[0].Substring(2, 2);
                }
                catch (InvalidOperationException)
                {
                    this.local_hardwareVersion = "Unknown";
                }
                catch (FormatException)
                {
                    this.local_hardwareVersion = "Unknown";
                }

                this._SetTagType(this.local_lastTagType);

                // release mutex
                this.local_mutex.ReleaseMutex();

                // enable antennas
                this.AntennaSelected(this.local_currentAntenna);
            }
            catch (ObjectDisposedException e)
            {
                // An unusable device is passed on as ObjectDisposedException, without a reset
                // attempt.
                try
                {
                    try { this.local_mutex.ReleaseMutex(); } catch { }
                    this.local_mutex.Close();
                }
                catch
                {
                    // Ignore
                }

                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception e)
            {
                // Try to reset the reader and close communication
                try
                {
                    // Same reset and close as the other constructors.
                    this.local_devicehandle.send("RST\r");
                    this.local_devicehandle.sendRequest("RST");
                    this.local_devicehandle.CloseConnection();
                }
                catch
                {
                    // Ignore
                }

                try
                {
                    try { this.local_mutex.ReleaseMutex(); } catch { }
                    this.local_mutex.Close();
                }
                catch
                {
                    // Ignore
                }

                // wrap the actual exception
                throw new InvalidOperationException("QR15(USBDevice): Reader object could not be created", e);
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="QR15"/> class.
        /// </summary>
        ~QR15()
        {
            // call finalizers with false parameter
            this.Dispose(false);
        }
        #endregion
    }
}
