namespace ZensaLix
{
    using System;
    using System.Globalization;
    using System.Net;
    using System.Threading;
    using CommunicationInterfaces;

    /// <summary>
    /// Class representing a QuasarLR
    /// </summary>
    public class QuasarLR : MLXReader
    {
        /// <summary>
        /// Minimum power setting - for internal use
        /// </summary>
        internal int _minPower = 500;

        /// <summary>
        /// Maximum power setting - for internal use
        /// </summary>
        internal int _maxPower = 8000;

        /// <summary>
        /// Currently requested power setting - for internal use
        /// </summary>
        internal int _currentpower = 500;

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasarLR"/> class via Etherner / TCP-IP
        /// </summary>
        /// <param name="ipAddress">the IP address of the reader</param>
        /// <param name="tcpPort">TCP port</param>
        /// <exception cref="CommunicationInterfaces.EthernetInterface">Thrown when the interface to the device could not be created</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown when the parameter was not correct</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when a problem occurs while establishing connection with the reader</exception>
        public QuasarLR(string ipAddress, int tcpPort)
        {
            // QuasarLR has two inputs, four outputs and a minimum firmware of 1.00.
            this.local_numberInputPins = 2;
            this.local_numberOutputPins = 4;
            this.local_minFirmwareVersion = 1.00;
            this.local_readerType = ReaderType.QuasarLR;

            // exceptions
            if (tcpPort > 65535 || tcpPort < 1)
            {
                // The port is checked before the mutex exists, so nothing needs cleaning up on
                // this throw.
                throw new ArgumentOutOfRangeException("tcpPort", "QuasarLR(string, int): tcpPort ahs to be between 1 and 65535!");
            }

            if (!IPAddress.TryParse(ipAddress, out _))
            {
                throw new ArgumentOutOfRangeException("ipAddress", "QuasarLR(string, int): ipAddress was not a valid IP address!");
            }

            // initialization
            try
            {
                bool createdNew = false;
                // The mutex is named after the IP address string, as for QR15. A second object for
                // the same address fails below.
                this.local_mutex = new Mutex(false, ipAddress, out createdNew);
                if (createdNew == false)
                {
                    throw new InvalidOperationException("QuasarLR(string, int): " + ipAddress + " is already being used by other software");
                }

                // Waits at most 50 ms for the mutex.
                if (this.local_mutex.WaitOne(50, false) == false)
                {
                    throw new InvalidOperationException("QuasarLR(string, int): Couldn't acquire port");
                }

                this.local_devicehandle = new EthernetInterface(ipAddress, tcpPort);
                this.local_IPAddress = ipAddress;
                this.local_TCPPort = tcpPort;
                // Replies are split on carriage return.
                this.local_devicehandle.setnewline("\r");
                this.local_lastTagType = TagType.ISO15693ASK100;

                string reply = string.Empty;

                // Check type
                this.local_devicehandle.send("REV\r");
                // Raw request/reply, because checksums and end-of-frame are not on yet.
                reply = this.local_devicehandle.read();

                // The model name must be padded with spaces to 15 characters.
                if (!(reply.StartsWith("QuasarLR       ")))
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + reply.Substring(0, 15));
                }

                // get versions
                this.local_firmwareVersion = reply.Substring(20, 2) + "." + reply.Substring(22, 2);
                // Unlike QR15, versions sit at fixed offsets. Characters 16 to 19 are hardware and
                // 20 to 23 are firmware. For example, a reply with "01000102" starting at index 16
                // gives hardware "01.00" and firmware "01.02".
                this.local_hardwareVersion = reply.Substring(16, 2) + "." + reply.Substring(18, 2);

                // Example: "0100" gives 1 + 0/100 = 1.00, which meets the minimum exactly and
                // passes.
                if (double.Parse(reply.Substring(20, 2)) + (double.Parse(reply.Substring(22, 2)) / 100.0) < this.local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " + this.local_minFirmwareVersion.ToString("00.00", CultureInfo.InvariantCulture));
                }

                // authorize CRC checks
                this.local_devicehandle.send("CON\r");
                reply = this.local_devicehandle.read();

                // The reply must contain this exact text, or creation is aborted.
                if (!(reply.Contains("OK! 9356")))
                {
                    throw new InvalidOperationException("Couldn't turn on CRC checking between reader and computer!");
                }

                // enable EOF (end of frame) after each line
                this.local_devicehandle.sendRequest("EOF");
                // Exactly one line starting with "OK!" counts as success.
                Answer eofAnswer = this.local_devicehandle.readAnswer();
                if (eofAnswer.answerstrings.Count != 1 || !(eofAnswer.answerstrings[0].StartsWith("OK!")))
                {
                    throw new InvalidOperationException("Couldn't turn on EOF");
                }

                // get reader serial number
                this.local_devicehandle.sendRequest("RSN");
                // A missing or malformed serial number only sets the value to "Unknown".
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
                    // This replaces the hardware version read from REV. If this step fails, the
                    // value becomes "Unknown".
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

                // Sent while the mutex is still held.
                this._SetTagType(this.local_lastTagType);

                // release mutex
                this.local_mutex.ReleaseMutex();

                // enable antennas
                this.AntennaSelected(this.local_currentAntenna);
            }
            catch (ObjectDisposedException e)
            {
                // The ObjectDisposedException catch comes before the general catch, so this case
                // skips the reset and keeps its exception type.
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
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception e)
            {
                // Try to reset the reader and close communication
                try
                {
                    // Reset both raw and framed, because the failure point decides which form the
                    // reader expects. Errors are ignored.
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
                throw new InvalidOperationException("QuasarLR(string, int): Reader object could not be created", e);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasarLR"/> class via RS485
        /// </summary>
        /// <param name="portName">name of the port (e.g. COM3)</param>
        /// <exception cref="CommunicationInterfaces.SerialInterface">Thrown when the interface to the device could not be created</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when a problem occurs while establishing connection with the reader</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown when the serial port is not usable</exception>
        public QuasarLR(string portName)
        {
            // Same limits as the network constructor.
            this.local_numberInputPins = 2;
            this.local_numberOutputPins = 4;
            this.local_minFirmwareVersion = 1.00;
            this.local_readerType = ReaderType.QuasarLR;

            // if we get an error, release mutex if it is taken.
            try
            {
                bool createdNew = false;
                // The mutex is named after the port name.
                this.local_mutex = new Mutex(false, portName, out createdNew);
                if (createdNew == false)
                {
                    throw new InvalidOperationException("QuasarLR(string): " + portName + " is already being used by other software");
                }

                if (this.local_mutex.WaitOne(50, false) == false)
                {
                    throw new InvalidOperationException("QuasarLR(string): Couldn't acquire port");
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

                // The steps from here match the network constructor and must keep the same order.
                if (!(reply.StartsWith("QuasarLR       ")))
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + reply.Substring(0, 15));
                }

                // get versions
                this.local_firmwareVersion = reply.Substring(20, 2) + "." + reply.Substring(22, 2);
                // Fixed offsets, as in the network constructor.
                this.local_hardwareVersion = reply.Substring(16, 2) + "." + reply.Substring(18, 2);

                if (double.Parse(reply.Substring(20, 2)) + (double.Parse(reply.Substring(22, 2)) / 100.0) < this.local_minFirmwareVersion)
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

                // Runs before the mutex is released.
                this._SetTagType(this.local_lastTagType);

                // release mutex
                this.local_mutex.ReleaseMutex();

                // enable antennas
                this.AntennaSelected(this.local_currentAntenna);
            }
            catch (ObjectDisposedException e)
            {
                // Passed on as ObjectDisposedException, without a reset attempt.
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
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception e)
            {
                // Try to reset the reader and close communication
                try
                {
                    // Reset and close; errors are ignored.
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
                throw new InvalidOperationException("QuasarLR(string): Reader object could not be created", e);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasarLR"/> class via USB
        /// </summary>
        /// <param name="device">the usb device object from the USBFind function</param>
        /// <exception cref="CommunicationInterfaces.SerialInterface">Thrown when the interface to the device could not be created</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when a problem occurs while establishing connection with the reader</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown when the serial port is not usable</exception>
        public QuasarLR(USBDevice device)
        {
            // Reads the device handle before any state is set. A null device throws here, outside
            // the try, so the exception is not wrapped.
            _ = device._usbdev;
            this.local_numberInputPins = 2;
            this.local_numberOutputPins = 4;
            this.local_minFirmwareVersion = 1.00;
            this.local_readerType = ReaderType.QuasarLR;

            // if we get an error, release mutex if it is taken.
            try
            {
                bool createdNew = false;
                // The mutex is named after the device's serial number.
                this.local_mutex = new Mutex(false, device.SerialNumber, out createdNew);
                if (createdNew == false)
                {
                    throw new InvalidOperationException("QuasarLR(USBDevice): " + device.SerialNumber + " is already being used by other software");
                }

                if (this.local_mutex.WaitOne(50, false) == false)
                {
                    throw new InvalidOperationException("QuasarLR(USBDevice): Couldn't acquire port");
                }

                // initialize the reader
                this.local_devicehandle = new USBInterface(device._usbdev, 115200);
                this.USBInterface = device;
                this.local_devicehandle.setnewline("\r");
                this.local_lastTagType = TagType.ISO15693ASK100;

                string reply = string.Empty;

                // Check type
                this.local_devicehandle.send("REV\r");
                reply = this.local_devicehandle.read();

                // Same model check and step order as the other QuasarLR constructors.
                if (!(reply.StartsWith("QuasarLR       ")))
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + reply.Substring(0, 15));
                }

                // get versions
                this.local_firmwareVersion = reply.Substring(20, 2) + "." + reply.Substring(22, 2);
                this.local_hardwareVersion = reply.Substring(16, 2) + "." + reply.Substring(18, 2);

                if (double.Parse(reply.Substring(20, 2)) + (double.Parse(reply.Substring(22, 2)) / 100.0) < this.local_minFirmwareVersion)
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
                // Passed on as ObjectDisposedException, without a reset attempt.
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
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception e)
            {
                // Try to reset the reader and close communication
                try
                {
                    // Reset and close; errors are ignored.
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
                throw new InvalidOperationException("QuasarLR(USBDevice): Reader object could not be created", e);
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="QuasarLR"/> class.
        /// </summary>
        ~QuasarLR()
        {
            // call finalizers with false parameter
            this.Dispose(false);
        }

        #region new methods

        /// <summary>
        /// Gets the maximum power setting in mW for the device 
        /// </summary>
        /// <returns>Maximum power setting in mW for the device</returns>
        public int GetMaxPower()
        {
            // Fixed at 8000 mW. It is not read from the device.
            return this._maxPower;
        }

        /// <summary>
        /// Gets the minimum power setting in mW for the device 
        /// </summary>
        /// <returns>Minimum power setting in mW for the device</returns>
        public int GetMinPower()
        {
            // Fixed at 500 mW. It is not read from the device.
            return this._minPower;
        }

        /// <summary>
        /// Gets HF power setting in mW for the device 
        /// </summary>
        /// <returns>HF power setting in mW for the device</returns>
        public int HFPower()
        {
            // Returns the last value accepted by the reader, or 500 if none has been set. The
            // reader itself is not queried.
            return this._currentpower;
        }

        /// <summary>
        /// Sets the transmit power setting in mW on the Quasar LR
        /// </summary>
        /// <param name="setting">Power setting
        /// MinPower to MaxPower are commonly possible, value is limited by the lowest of this limits</param>
        /// <returns>Actual power setting of the device, limited by maximum values</returns>
        /// <exception cref="System.InvalidOperationException">thrown when setting could not be made</exception>
        /// <exception cref="System.ObjectDisposedException">thrown when the reader is not usable</exception>
        public int HFPower(int setting)
        {
            // The value is clamped before rounding. Both limits are multiples of 250, so rounding
            // cannot leave the range.
            if (setting > this._maxPower)
            {
                setting = this._maxPower;
            }

            if (setting < this._minPower)
            {
                setting = this._minPower;
            }

            // round off to multiple of 250 mW
            if ((setting % 250) > 124)
            {
                setting = ((setting / 250) + 1) * 250;
            }
            else
            {
                setting = (setting / 250) * 250;
            }

            // Waits at most 50 ms. A busy reader throws right away, before the try, so no release
            // is attempted.
            if (this.local_mutex.WaitOne(50, false) == false)
            {
                throw new InvalidOperationException("HFPower(int): Reader is busy");
            }

            try
            {
                // Sent in mW as an invariant integer, for example "SET PWR 1250".
                this.local_devicehandle.sendRequest("SET PWR " + setting.ToString());
                Answer setanswer = this.local_devicehandle.readAnswer();

                if (setanswer.answerstrings.Count != 1 || !(setanswer.answerstrings[0].StartsWith("OK!")))
                {
                    throw new InvalidOperationException("Setting HF power failed");
                }

                // Updated only after the reader confirms, so a refused setting keeps the previous
                // value.
                this._currentpower = setting;

                return this._currentpower;
            }
            catch (ObjectDisposedException e)
            {
                // A disposed interface closes the mutex handle and is passed on unwrapped as
                // ObjectDisposedException.
                try
                {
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
                this.local_mutex.ReleaseMutex();
                throw new InvalidOperationException("HFPower(int): Reader / computer communication error", e);
            }
            finally
            {
                // ignore exceptions here, because we might have an exception from
                // reaching this finally new statement - and multiple exceptions are
                // not acceptable
                try
                {
                    // Runs on every path, including after the catches.
                    this.local_mutex.ReleaseMutex();
                }
                catch
                {
                    // Ignore
                }
            }
        }
        #endregion
    }
}
