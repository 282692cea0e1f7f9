/*
 * Constructs an MLXReader-based object for a QuasarMX reader over Ethernet, a serial port or USB.
 * The three constructors differ only in the interface they open, the name of a named mutex and
 * their error text. Each creates the mutex and refuses to continue if one of that name already
 * exists, then checks that the REV reply names the reader and reports firmware of at least 2.04.
 * It switches on CRC with CON and EOF, reads the serial number and hardware version with "Unknown"
 * fallbacks, applies the default tag type and selects the antenna. Other failures try to reset and
 * close the interface, free the mutex and throw a wrapped exception.
 */
using System;
using CommunicationInterfaces;


namespace ZensaLix
{
    /// <summary>
    /// Provides access to a QuasarMX device
    /// </summary>
    public class QuasarMX : MLXReader
    {
        #region "Constructors"
        /// <summary> 
        /// Creates a QuasarMX object representing a QuasarMX device at an IP address
        /// </summary>
        /// <param name="ipAddress">Ethernet IP address of the reader</param>
        /// <param name="tcpPort">Ethernet TCP port of the reader</param>
        public QuasarMX(string ipAddress, int tcpPort)
        {
            // Pin counts and the firmware floor are set before anything can throw. The value 2.04
            // is compared later with the version parsed from the REV reply.
            local_numberInputPins = 2;
            local_numberOutputPins = 4;
            local_minFirmwareVersion = 2.04;

            local_readerType = ReaderType.QuasarMX;

            // Both argument checks run before the try block, so their ArgumentOutOfRangeException
            // reaches the caller unwrapped and no mutex is created.
            if ((tcpPort > 65535) | (tcpPort < 1))
            {
                throw new ArgumentOutOfRangeException("tcpPort", "QuasarMX(string, int): tcpPort ahs to be between 1 and 65535!");
            }

            // IPAddress.TryParse accepts only a literal IPv4 or IPv6 address, so a host name is
            // rejected here. The parsed value itself is discarded.
            if (!System.Net.IPAddress.TryParse(ipAddress, out System.Net.IPAddress _))
            {
                throw new ArgumentOutOfRangeException("ipAddress", "QuasarMX(string, int): ipAddress was not a valid IP address!");
            }

            //open communication interface
            try
            {
                // The mutex is named after the IP address, and createdNew is false whenever a
                // mutex of that name already exists, for example while another object for the same
                // address still holds its handle. The constructor releases ownership at the end
                // but leaves local_mutex open on success, so it is the open handle, not ownership,
                // that keeps the name taken.
                local_mutex = new System.Threading.Mutex(false, ipAddress, out bool createdNew);
                if (!createdNew)
                {
                    throw new System.InvalidOperationException("QuasarMX(string, int): " + ipAddress + " is already being used by other software");
                }

                // Ownership taken here is held through the whole handshake and released only after
                // _SetTagType. A wait longer than 50 ms counts as failure.
                if (!local_mutex.WaitOne(50, false))
                {
                    throw new System.InvalidOperationException("QuasarMX(string, int): Couldn't acquire port");
                }

                local_devicehandle = new EthernetInterface(ipAddress, tcpPort);
                local_IPAddress = ipAddress;
                local_TCPPort = tcpPort;

                // The MX exchange uses a single carriage return as its line ending. ISO15693ASK100
                // is stored as the tag type and applied at the end of setup.
                local_devicehandle.setnewline("\r");
                local_lastTagType = TagType.ISO15693ASK100;

                string returnString = "";

                // REV is sent as a raw line before CRC is enabled, and its reply must start with
                // the reader name padded with spaces to 15 characters. A reply shorter than 15
                // characters makes the Substring in the error message throw, which the outer catch
                // wraps the same way.
                local_devicehandle.send("REV\r");
                returnString = local_devicehandle.read();

                if (!returnString.StartsWith("QUASAR_MX      "))
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + returnString.Substring(0, 15));
                }

                // The last eight characters hold two version pairs. For example, a reply ending in
                // "01020204" gives hardware "01.02" and firmware "02.04".
                local_firmwareVersion = returnString.Substring(returnString.Length - 4, 2) + "." + returnString.Substring(returnString.Length - 2, 2);
                // This hardware version is kept only when the RHR answer below is usable with a
                // digit first; an RHR fallback replaces it with "Unknown".
                local_hardwareVersion = returnString.Substring(returnString.Length - 8, 2) + "." + returnString.Substring(returnString.Length - 6, 2);

                // The firmware is rebuilt as a number from its two pairs. "02" and "04" give 2 +
                // 4/100 = 2.04, which is not below the floor and passes, while an ending of "0203"
                // gives 2.03 and is rejected. A non-numeric pair makes double.Parse throw a
                // FormatException, which ends construction through the outer catch.
                if ((double.Parse(returnString.Substring(returnString.Length - 4, 2)) + double.Parse(returnString.Substring(returnString.Length - 2, 2)) / 100) < local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " +
                        local_minFirmwareVersion.ToString("00.00", System.Globalization.CultureInfo.InvariantCulture));
                }

                // CON is still sent as a raw line, and its reply must contain the exact text "OK!
                // 9356". From the EOF request on, commands go through sendRequest and replies come
                // back as an Answer whose answerstrings are checked, not through raw send and
                // read.
                local_devicehandle.send("CON\r");
                returnString = local_devicehandle.read();
                if (!returnString.Contains("OK! 9356"))
                {
                    throw new InvalidOperationException("Couldn't turn on CRC checking between reader and computer!");
                }

                // EOF succeeds only when the answer holds exactly one line starting with "OK!". No
                // lines, or several, abort construction.
                local_devicehandle.sendRequest("EOF");
                Answer ans = local_devicehandle.readAnswer();
                if (ans.answerstrings.Count != 1 || !ans.answerstrings[0].StartsWith("OK!"))
                {
                    throw new InvalidOperationException("Couldn't turn on EOF");
                }

                // The first character of the single answer line must parse as an integer. The
                // parsed value is discarded, because the call is only that check. Two answer
                // lines, or a first character such as "E", give "Unknown". An empty line makes
                // Substring throw an ArgumentOutOfRangeException, which these catches do not take,
                // so construction aborts.
                local_devicehandle.sendRequest("RSN");
                try
                {
                    ans = local_devicehandle.readAnswer();
                    if (ans.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    int.Parse(ans.answerstrings[0].Substring(0, 1));
                    local_Serialnumber = ans.answerstrings[0];
                }
                catch (InvalidOperationException)
                {
                    // ObjectDisposedException derives from InvalidOperationException, so a
                    // disposed interface during this readAnswer also lands here and gives
                    // "Unknown" without reaching the ObjectDisposedException branch below.
                    local_Serialnumber = "Unknown";
                }
                catch (FormatException)
                {
                    local_Serialnumber = "Unknown";
                }

                // RHR gets the same first-character check as RSN. A valid answer beginning "0102"
                // becomes hardware version "01.02", while an answer of one to three characters
                // throws from Substring and aborts construction.
                local_devicehandle.sendRequest("RHR");
                try
                {
                    ans = local_devicehandle.readAnswer();
                    if (ans.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    int.Parse(ans.answerstrings[0].Substring(0, 1));
                    local_hardwareVersion = ans.answerstrings[0].Substring(0, 2) + "." + ans.answerstrings[0].Substring(2, 2);
                }
                catch (InvalidOperationException)
                {
                    local_hardwareVersion = "Unknown";
                }
                catch (FormatException)
                {
                    local_hardwareVersion = "Unknown";
                }



                // _SetTagType runs while the mutex is still owned; then ownership is released.
                // AntennaSelected runs last, with whatever local_currentAntenna already holds,
                // because this constructor never assigns it. If AntennaSelected fails, the catch
                // blocks still run, and their ReleaseMutex call fails on the already released
                // mutex and is ignored.
                this._SetTagType(local_lastTagType);
                local_mutex.ReleaseMutex();
                this.AntennaSelected(local_currentAntenna);
            }
            catch (ObjectDisposedException exep)
            {
                // This branch neither sends RST nor closes the interface. It only frees the mutex
                // and throws a new ObjectDisposedException carrying the original. It has to stay
                // above catch (Exception), which the language requires for the more specific type.
                try
                {
                    try { local_mutex.ReleaseMutex(); } catch { }
                    local_mutex.Close();
                }
                catch { }
                //We get this exception if the reader has been yanked while the program was running
                throw new ObjectDisposedException("Communication interface", exep);
            }
            catch (Exception exep)
            {
                // If the failure came before the interface was opened, as with a mutex conflict,
                // these calls fail and the empty catch absorbs that. The raw RST goes first, then
                // RST through sendRequest, and a throw from either skips everything after it,
                // including CloseConnection.
                try
                {
                    //try to close it anyway
                    local_devicehandle.send("RST\r");
                    local_devicehandle.sendRequest("RST");
                    local_devicehandle.CloseConnection();
                }
                catch
                { }
                try
                {
                    // The mutex is released if it is still held, then closed; errors while closing
                    // are ignored so the original failure is the one reported.
                    try { local_mutex.ReleaseMutex(); } catch { }
                    local_mutex.Close();
                }
                catch { }
                // Every failure other than ObjectDisposedException ends here, including a mutex
                // conflict and a bad REV reply, wrapped in one InvalidOperationException with the
                // original as inner exception.
                throw new InvalidOperationException("QuasarMX(string, int): Reader object could not be created", exep);
            }
        }


        /// <summary> 
        /// Creates a QuasarMX object representing a QuasarMX device at a COM Port
        /// </summary>
        /// <param name="portName">COM Port of the reader</param>
        public QuasarMX(string portName)
        {
            local_numberInputPins = 2;
            local_numberOutputPins = 4;
            local_minFirmwareVersion = 2.04;


            local_readerType = ReaderType.QuasarMX;

            //open communication interface
            try
            {
                // The port name is used directly as the mutex name, with no check beforehand. An
                // invalid name only fails inside SerialInterface after the mutex exists, and the
                // catch then closes the mutex again.
                local_mutex = new System.Threading.Mutex(false, portName, out bool createdNew);
                if (!createdNew)
                {
                    throw new System.InvalidOperationException("QuasarMX(string): " + portName + " is already being used by other software");
                }

                if (!local_mutex.WaitOne(50, false))
                {
                    throw new System.InvalidOperationException("QuasarMX(string): Couldn't acquire port");
                }

                // The link runs at 115200 baud, unlike the 9600 used for the MR1 and SR serial
                // links.
                local_devicehandle = new SerialInterface(115200, portName);
                local_COMPort = portName;

                local_devicehandle.setnewline("\r");
                local_lastTagType = TagType.ISO15693ASK100;

                string returnString = "";

                local_devicehandle.send("REV\r");
                returnString = local_devicehandle.read();

                if (!returnString.StartsWith("QUASAR_MX      "))
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + returnString.Substring(0, 15));
                }

                local_firmwareVersion = returnString.Substring(returnString.Length - 4, 2) + "." + returnString.Substring(returnString.Length - 2, 2);
                local_hardwareVersion = returnString.Substring(returnString.Length - 8, 2) + "." + returnString.Substring(returnString.Length - 6, 2);

                if ((double.Parse(returnString.Substring(returnString.Length - 4, 2)) + double.Parse(returnString.Substring(returnString.Length - 2, 2)) / 100) < local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " +
                        local_minFirmwareVersion.ToString("00.00", System.Globalization.CultureInfo.InvariantCulture));
                }

                local_devicehandle.send("CON\r");
                returnString = local_devicehandle.read();
                // The reply is read with plain read(), because the switch to sendRequest and
                // readAnswer only begins with EOF.
                if (!returnString.Contains("OK! 9356"))
                {
                    throw new InvalidOperationException("Couldn't turn on CRC checking between reader and computer!");
                }

                local_devicehandle.sendRequest("EOF");
                Answer ans = local_devicehandle.readAnswer();
                if (ans.answerstrings.Count != 1 || !ans.answerstrings[0].StartsWith("OK!"))
                {
                    throw new InvalidOperationException("Couldn't turn on EOF");
                }

                local_devicehandle.sendRequest("RSN");
                try
                {
                    ans = local_devicehandle.readAnswer();
                    if (ans.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    int.Parse(ans.answerstrings[0].Substring(0, 1));
                    local_Serialnumber = ans.answerstrings[0];
                }
                catch (InvalidOperationException)
                {
                    local_Serialnumber = "Unknown";
                }
                catch (FormatException)
                {
                    local_Serialnumber = "Unknown";
                }

                local_devicehandle.sendRequest("RHR");
                try
                {
                    ans = local_devicehandle.readAnswer();
                    if (ans.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    int.Parse(ans.answerstrings[0].Substring(0, 1));
                    local_hardwareVersion = ans.answerstrings[0].Substring(0, 2) + "." + ans.answerstrings[0].Substring(2, 2);
                }
                catch (InvalidOperationException)
                {
                    local_hardwareVersion = "Unknown";
                }
                catch (FormatException)
                {
                    local_hardwareVersion = "Unknown";
                }




                // The closing order matches the Ethernet constructor: tag type under the mutex,
                // then release, then antenna selection.
                this._SetTagType(local_lastTagType);
                local_mutex.ReleaseMutex();
                this.AntennaSelected(local_currentAntenna);
            }
            catch (ObjectDisposedException exep)
            {
                try
                {
                    try { local_mutex.ReleaseMutex(); } catch { }
                    local_mutex.Close();
                }
                catch { }
                //We get this exception if the reader has been yanked while the program was running
                throw new ObjectDisposedException("Communication interface", exep);
            }
            catch (Exception exep)
            {

                try
                {
                    //Try to close it anyway
                    local_devicehandle.send("RST\r");
                    local_devicehandle.sendRequest("RST");
                    local_devicehandle.CloseConnection();
                }
                catch
                { }
                try
                {
                    try { local_mutex.ReleaseMutex(); } catch { }
                    local_mutex.Close();
                }
                catch { }
                // The original exception becomes the inner exception. The message prefix names
                // this constructor so the three failure paths can be told apart.
                throw new InvalidOperationException("QuasarMX(string): Reader object could not be created", exep);
            }
        }


        /// <summary> 
        /// Creates a QuasarMX object representing a QuasarMX device connected via USB
        /// </summary>
        /// <param name="device">USB device name of the reader</param>
        public QuasarMX(USBDevice device)
        {
            local_numberInputPins = 2;
            local_numberOutputPins = 4;
            local_minFirmwareVersion = 2.04;
            local_readerType = ReaderType.QuasarMX;

            //open communication interface
            try
            {
                // The USB device's serial number names the mutex, so a second object for the same
                // reader is refused while the first one keeps its handle open.
                local_mutex = new System.Threading.Mutex(false, device.SerialNumber, out bool createdNew);
                if (!createdNew)
                {
                    throw new System.InvalidOperationException("QuasarMX(USBDevice): " + device.SerialNumber + " is already being used by other software");
                }

                if (!local_mutex.WaitOne(50, false))
                {
                    throw new System.InvalidOperationException("QuasarMX(USBDevice): Couldn't acquire port");
                }

                // The device's _usbdev member and 115200 are passed to USBInterface. Opening
                // happens inside the try here, unlike the USB constructors of MR1 and SR, so a
                // failure also frees the mutex and is wrapped.
                local_devicehandle = new USBInterface(device._usbdev, 115200);
                this.USBInterface = device;

                local_devicehandle.setnewline("\r");
                local_lastTagType = TagType.ISO15693ASK100;

                string returnString = "";

                local_devicehandle.send("REV\r");
                returnString = local_devicehandle.read();

                if (!returnString.StartsWith("QUASAR_MX      "))
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + returnString.Substring(0, 15));
                }

                local_firmwareVersion = returnString.Substring(returnString.Length - 4, 2) + "." + returnString.Substring(returnString.Length - 2, 2);
                local_hardwareVersion = returnString.Substring(returnString.Length - 8, 2) + "." + returnString.Substring(returnString.Length - 6, 2);

                if ((double.Parse(returnString.Substring(returnString.Length - 4, 2)) + double.Parse(returnString.Substring(returnString.Length - 2, 2)) / 100) < local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " +
                        local_minFirmwareVersion.ToString("00.00", System.Globalization.CultureInfo.InvariantCulture));
                }

                local_devicehandle.send("CON\r");
                returnString = local_devicehandle.read();
                if (!returnString.Contains("OK! 9356"))
                {
                    throw new InvalidOperationException("Couldn't turn on CRC checking between reader and computer!");
                }

                local_devicehandle.sendRequest("EOF");
                Answer ans = local_devicehandle.readAnswer();
                if (ans.answerstrings.Count != 1 || !ans.answerstrings[0].StartsWith("OK!"))
                {
                    throw new InvalidOperationException("Couldn't turn on EOF");
                }

                local_devicehandle.sendRequest("RSN");
                try
                {
                    ans = local_devicehandle.readAnswer();
                    if (ans.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    int.Parse(ans.answerstrings[0].Substring(0, 1));
                    local_Serialnumber = ans.answerstrings[0];
                }
                catch (InvalidOperationException)
                {
                    local_Serialnumber = "Unknown";
                }
                catch (FormatException)
                {
                    local_Serialnumber = "Unknown";
                }

                local_devicehandle.sendRequest("RHR");
                try
                {
                    ans = local_devicehandle.readAnswer();
                    if (ans.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }

                    int.Parse(ans.answerstrings[0].Substring(0, 1));
                    local_hardwareVersion = ans.answerstrings[0].Substring(0, 2) + "." + ans.answerstrings[0].Substring(2, 2);
                }
                catch (InvalidOperationException)
                {
                    local_hardwareVersion = "Unknown";
                }
                catch (FormatException)
                {
                    local_hardwareVersion = "Unknown";
                }



                // ISO15693ASK100 is applied as the starting tag type before the mutex is released.
                this._SetTagType(local_lastTagType);
                local_mutex.ReleaseMutex();
                this.AntennaSelected(local_currentAntenna);
            }
            catch (ObjectDisposedException exep)
            {
                try
                {
                    try { local_mutex.ReleaseMutex(); } catch { }
                    local_mutex.Close();
                }
                catch { }
                //We get this exception if the reader has been yanked while the program was running
                throw new ObjectDisposedException("Communication interface", exep);
            }
            catch (Exception exep)
            {

                try
                {
                    //Try to close it anyway
                    local_devicehandle.send("RST\r");
                    local_devicehandle.sendRequest("RST");
                    local_devicehandle.CloseConnection();
                }
                catch
                { }
                try
                {
                    try { local_mutex.ReleaseMutex(); } catch { }
                    local_mutex.Close();
                }
                catch { }
                // Any failure outside ObjectDisposedException surfaces with this
                // constructor-specific message and the original as inner exception.
                throw new InvalidOperationException("QuasarMX(USBDevice): Reader object could not be created", exep);
            }
        }


        #region "Destructors and Dispose"
        /// <summary>
        /// Clears any leftover interfaces or resources
        /// </summary>
        ~QuasarMX()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }
        #endregion
        #endregion
    }
}
