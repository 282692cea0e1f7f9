using CommunicationInterfaces;
using System;
using System.Globalization;
using System.Net;
using System.Threading;

namespace ZensaLix
{
    /// <summary>
    /// Reader driver for the Dwarf15 model with eight input and eight output pins. It follows the
    /// same start-up sequence as DeskID_ISO but also has a TCP constructor.
    /// </summary>
    public class Dwarf15 : MLXReader
    {

        /// <summary>
        /// Opens the reader over TCP. Port and address are checked before the try block, so bad
        /// arguments throw ArgumentOutOfRangeException directly and no mutex is created.
        /// </summary>
        public Dwarf15(string ipAddress, int tcpPort)
        {
            local_numberInputPins = 8;  //Input pins available on device
            local_numberOutputPins = 8; //Output pins available on device
            local_minFirmwareVersion = 2.04;  //minimum supported firmware version
            local_readerType = ReaderType.Dwarf15; //This is a Dwarf15
            // TCP ports run from 1 to 65535. Port 0 is rejected as well.
            if ((tcpPort > 65535) || (tcpPort < 1))
            {
                throw new ArgumentOutOfRangeException("tcpPort", "Dwarf15(string, int): tcpPort ahs to be between 1 and 65535!");
            }
            // Only a literal IPv4 or IPv6 address passes. Host names are rejected here.
            if (!IPAddress.TryParse(ipAddress, out _))
            {
                throw new ArgumentOutOfRangeException("ipAddress", "Dwarf15(string, int): ipAddress was not a valid IP address!");
            }
            try
            {
                bool createdNew;
                // The mutex is named by the address text only, not the port. Two connections to
                // the same address on different ports therefore exclude each other.
                local_mutex = new Mutex(false, ipAddress, out createdNew);
                if (!createdNew)
                {
                    throw new InvalidOperationException("Dwarf15(string, int): " + ipAddress + " is already being used by other software");
                }
                // The mutex was just created, so the 50 ms wait normally succeeds at once. It only
                // bounds the time spent waiting.
                if (!local_mutex.WaitOne(50, false))
                {
                    throw new InvalidOperationException("Dwarf15(string, int): Couldn't acquire port");
                }
                local_devicehandle = new EthernetInterface(ipAddress, tcpPort);
                local_IPAddress = ipAddress;
                local_TCPPort = tcpPort;

                local_devicehandle.setnewline("\r");
                // This is the default tag type applied by _SetTagType before the mutex is
                // released.
                local_lastTagType = TagType.ISO15693ASK100;
// Begin Look for correct reader type
                string ret = "";
                local_devicehandle.send("REV\r");                                      //after connection, the reader sends us the reader and firmwareversion.
                ret = local_devicehandle.read();                                       //read it *HERE

                // The model name is padded with spaces to 15 characters. The Substring in the
                // error message needs at least 15 characters, otherwise it throws into the outer
                // catch.
                if (!ret.StartsWith("DWARF15        "))          //Reader Type has to be DWARF15
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + ret.Substring(0, 15));
                }
               
                // The last eight characters of REV are hardware major, hardware minor, firmware
                // major and firmware minor. A reply ending in 01000210 gives hardware 01.00 and
                // firmware 02.10.
                local_firmwareVersion = ret.Substring(ret.Length - 4, 2) + "." + ret.Substring(ret.Length - 2, 2);
                local_hardwareVersion = ret.Substring(ret.Length - 8, 2) + "." + ret.Substring(ret.Length - 6, 2);
                // The firmware is compared as major + minor / 100, so 02.10 is 2.1 and is accepted
                // against the minimum of 2.04. Non-numeric pairs throw FormatException into the
                // outer catch.
                if (((double.Parse(ret.Substring(ret.Length - 4, 2))) + (double.Parse(ret.Substring(ret.Length - 2, 2)) / 100)) < local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " + local_minFirmwareVersion.ToString("00.00", CultureInfo.InvariantCulture));
                }
// end look for correct reader type
// Begin enable CRC check
                local_devicehandle.send("CON\r");
                // CRC is switched on with a raw exchange. Everything after this uses sendRequest
                // and readAnswer.
                ret = local_devicehandle.read();
                if (ret.Contains("OK! 9356") == false)
                {
                    throw new InvalidOperationException("Couldn't turn on CRC checking between reader and computer!");
                }
// End enable CRC check

                //Enable EOF for all commands
                local_devicehandle.sendRequest("EOF");             //Send all commmands with EOF
                Answer answer = local_devicehandle.readAnswer();   //Read feedback
                // Exactly one OK! line is required to continue. Without EOF framing the later
                // answers are not read as whole answers.
                if ((answer.answerstrings.Count != 1) || (!answer.answerstrings[0].StartsWith("OK!")))     //string should be: OK!
                {
                    throw new InvalidOperationException("Couldn't turn on EOF");
                }
                // Serialnumber
                local_devicehandle.sendRequest("RSN");              //Send request serialnumber
                // A missing serial number does not stop construction. Any
                // InvalidOperationException or FormatException here only sets "Unknown".
                try
                {
                    answer = local_devicehandle.readAnswer();       //Read feedback
                    if (answer.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }
                    // Only the first character must be a digit. The full answer line is kept.
                    if (!int.TryParse(answer.answerstrings[0].Substring(0, 1), out _))    //Not all documented readers supported that command, so make it optional
                    {
                        throw new InvalidOperationException("Serialnumber of reader wasn't a number");
                    }
                    local_Serialnumber = answer.answerstrings[0]; //Answer was correct
                }
                catch (InvalidOperationException) //Catch excepetions we can handle locally and where we don't need to roll back
                {
                    local_Serialnumber = "Unknown";
                }
                catch (FormatException)
                {
                    local_Serialnumber = "Unknown";
                }
                                
                //hw version
                local_devicehandle.sendRequest("RHR");              //Send request hardwareRelease
                // The hardware version from RHR replaces the REV value. If RHR fails, the REV
                // value is lost and "Unknown" is kept instead.
                try
                {
                    answer = local_devicehandle.readAnswer();       //Read feedback

                    if (answer.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }
                    if (!int.TryParse(answer.answerstrings[0].Substring(0, 1), out _))    //Not all documented readers supported that command, so make it optional
                    {
                        throw new InvalidOperationException("hardwareVersion of reader wasn't a number");
                    }

                    // The first two pairs of the answer become major.minor, so 0102 gives 01.02.
                    local_hardwareVersion = answer.answerstrings[0].Substring(0, 2) + "." + answer.answerstrings[0].Substring(2, 2); //Answer was correct
           
                }
                catch (InvalidOperationException) //Catch excepetions we can handle locally and where we don't need to roll back
                {
                    local_hardwareVersion = "Unknown";
                }
                catch (FormatException)
                {
                    local_hardwareVersion = "Unknown";
                }
                // The tag type is set while the mutex is still owned. Antenna selection follows
                // after release.
                _SetTagType(local_lastTagType); //Set the default tagtype
                // Ownership is released, but the handle stays open, so the address name stays
                // taken for this object's lifetime.
                local_mutex.ReleaseMutex();
                AntennaSelected(local_currentAntenna);
            }
            catch (Exception e)
            {
                //Clean up our none/bad leftovers
                try { local_devicehandle.send("RST\r"); local_devicehandle.sendRequest("RST"); } catch { }
                try { local_devicehandle.CloseConnection(); } catch { }
                try { local_mutex.ReleaseMutex(); } catch { }
                try { local_mutex.Close(); } catch { }
                throw new InvalidOperationException("Dwarf15(string, int): Reader object could not be created", e); //Pass the exception on to the application
            }
        }

        /// <summary>
        /// Opens the reader on a serial port at 115200 baud. The sequence and failure handling
        /// match the DeskID_ISO serial constructor.
        /// </summary>
        public Dwarf15(string portName)
        {
            local_numberInputPins = 8;  //Input pins available on device
            local_numberOutputPins = 8; //Output pins available on device
            local_minFirmwareVersion = 2.04;  //minimum supported firmware version
            local_readerType = ReaderType.Dwarf15; //This is a Dwarf15
            try
            {
                bool createdNew;
                // The mutex is named by the port name. If the name already exists, construction
                // stops before the port is opened.
                local_mutex = new Mutex(false, portName, out createdNew);
                if (!createdNew)
                {
                    throw new InvalidOperationException("Dwarf15(string): " + portName + " is already being used by other software");
                }
                if (!local_mutex.WaitOne(50, false))
                {
                    throw new InvalidOperationException("Dwarf15(string): Couldn't acquire port");
                }
                local_devicehandle = new SerialInterface(115200, portName);
                local_COMPort = portName;

                local_devicehandle.setnewline("\r");
                local_lastTagType = TagType.ISO15693ASK100;
// Begin Look for correct reader type
                string ret = "";
                local_devicehandle.send("REV\r");                                      //after connection, the reader sends us the reader and firmwareversion.
                ret = local_devicehandle.read();                                       //read it *HERE

                // The model name padded to 15 characters must lead the reply. Shorter replies
                // throw while the message is built and end in the outer catch.
                if (!ret.StartsWith("DWARF15        "))          //Reader Type has to be DWARF15
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + ret.Substring(0, 15));
                }
                
                // The last eight characters hold hardware then firmware as two-digit pairs, so
                // 01000204 gives hardware 01.00 and firmware 02.04.
                local_firmwareVersion = ret.Substring(ret.Length - 4, 2) + "." + ret.Substring(ret.Length - 2, 2);
                local_hardwareVersion = ret.Substring(ret.Length - 8, 2) + "." + ret.Substring(ret.Length - 6, 2);
                // Firmware 02.04 is read as 2 + 4/100 and compared with local_minFirmwareVersion.
                if (((double.Parse(ret.Substring(ret.Length - 4, 2))) + (double.Parse(ret.Substring(ret.Length - 2, 2)) / 100)) < local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " + local_minFirmwareVersion.ToString("00.00", CultureInfo.InvariantCulture));
                }
// end look for correct reader type
// Begin enable CRC check
                local_devicehandle.send("CON\r");
                // The exact acknowledgement must appear in the reply. Otherwise CRC mode is not
                // assumed and construction stops.
                ret = local_devicehandle.read();
                if (ret.Contains("OK! 9356") == false)
                {
                    throw new InvalidOperationException("Couldn't turn on CRC checking between reader and computer!");
                }
// End enable CRC check
                //Enable EOF for all commands
                local_devicehandle.sendRequest("EOF");             //Send all commmands with EOF
                Answer answer = local_devicehandle.readAnswer();   //Read feedback
                if ((answer.answerstrings.Count != 1) || (!answer.answerstrings[0].StartsWith("OK!")))     //string should be: OK!
                {
                    throw new InvalidOperationException("Couldn't turn on EOF");
                }
                // Serialnumber
                local_devicehandle.sendRequest("RSN");              //Send request serialnumber
                // Serial number failures are handled here and leave "Unknown". Construction does
                // not stop.
                try
                {
                    answer = local_devicehandle.readAnswer();       //Read feedback
                    if (answer.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }
                    if (!int.TryParse(answer.answerstrings[0].Substring(0, 1), out _))    //Not all documented readers supported that command, so make it optional
                    {
                        throw new InvalidOperationException("Serialnumber of reader wasn't a number");
                    }
                    local_Serialnumber = answer.answerstrings[0]; //Answer was correct
                }
                catch (InvalidOperationException) //Catch excepetions we can handle locally and where we don't need to roll back
                {
                    local_Serialnumber = "Unknown";
                }
                catch (FormatException)
                {
                    local_Serialnumber = "Unknown";
                }
                
                //hw version
                local_devicehandle.sendRequest("RHR");              //Send request hardwareRelease
                // RHR replaces the REV hardware version. On failure the value becomes "Unknown".
                try
                {
                    answer = local_devicehandle.readAnswer();       //Read feedback
                    if (answer.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }
                    if (!int.TryParse(answer.answerstrings[0].Substring(0, 1), out _))    //Not all documented readers supported that command, so make it optional
                    {
                        throw new InvalidOperationException("hardwareVersion of reader wasn't a number");
                    }

                    local_hardwareVersion = answer.answerstrings[0].Substring(0, 2) + "." + answer.answerstrings[0].Substring(2, 2); //Answer was correct
     
                }
                catch (InvalidOperationException) //Catch excepetions we can handle locally and where we don't need to roll back
                {
                    local_hardwareVersion = "Unknown";
                }
                catch (FormatException)
                {
                    local_hardwareVersion = "Unknown";
                }

                _SetTagType(local_lastTagType); //Set the default tagtype
                // The mutex handle stays open after release, so the port name stays taken.
                local_mutex.ReleaseMutex();
                AntennaSelected(local_currentAntenna);
            }
            catch (ObjectDisposedException e)
            {
                // A disposed interface is passed on unwrapped, without a reset attempt.
                try { local_mutex.ReleaseMutex(); } catch { }
                try { local_mutex.Close(); } catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception e)
            {
                //Clean up our none/bad leftovers
                try { local_devicehandle.send("RST\r"); local_devicehandle.sendRequest("RST"); } catch { }
                try { local_devicehandle.CloseConnection(); } catch { }
                try { local_mutex.ReleaseMutex(); } catch { }
                try { local_mutex.Close(); } catch { }
                throw new InvalidOperationException("Dwarf15(string): Reader object could not be created", e); //Pass the exception on to the application
            }
        }

        /// <summary>
        /// Opens the reader over USB at 115200 baud. The mutex is named by the device serial
        /// number.
        /// </summary>
        public Dwarf15(USBDevice device)
        {
            local_numberInputPins = 8;  //Input pins available on device
            local_numberOutputPins = 8; //Output pins available on device
            local_minFirmwareVersion = 2.04;  //minimum supported firmware version
            local_readerType = ReaderType.Dwarf15; //This is a Dwarf15
            try
            {
                bool createdNew;
                // Another holder of this serial number's mutex makes createdNew false and stops
                // construction.
                local_mutex = new Mutex(false, device.SerialNumber, out createdNew);
                if (!createdNew)
                {
                    throw new InvalidOperationException("Dwarf15(USBDevice): " + device.SerialNumber + " is already being used by other software");
                }
                if (!local_mutex.WaitOne(50, false))
                {
                    throw new InvalidOperationException("Dwarf15(USBDevice): Couldn't acquire port");
                }
                local_devicehandle = new USBInterface(device._usbdev, 115200);
                USBInterface = device;

                local_devicehandle.setnewline("\r");
                local_lastTagType = TagType.ISO15693ASK100;
// Begin Look for correct reader type
                string ret = "";
                local_devicehandle.send("REV\r");                                      //after connection, the reader sends us the reader and firmwareversion.
                ret = local_devicehandle.read();                                       //read it *HERE

                // The model name padded to 15 characters must lead the reply. Shorter replies end
                // in the outer catch through the Substring in the message.
                if (!ret.StartsWith("DWARF15        "))          //Reader Type has to be DWARF15
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + ret.Substring(0, 15));
                }

                // The last eight characters give hardware then firmware as two-digit pairs.
                local_firmwareVersion = ret.Substring(ret.Length - 4, 2) + "." + ret.Substring(ret.Length - 2, 2);
                local_hardwareVersion = ret.Substring(ret.Length - 8, 2) + "." + ret.Substring(ret.Length - 6, 2);

                // The firmware is taken as major + minor / 100, so 02.04 is 2 + 4/100.
                if (((double.Parse(ret.Substring(ret.Length - 4, 2))) + (double.Parse(ret.Substring(ret.Length - 2, 2)) / 100)) < local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " + local_minFirmwareVersion.ToString("00.00", CultureInfo.InvariantCulture));
                }
// end look for correct reader type
// Begin enable CRC check
                local_devicehandle.send("CON\r");
                ret = local_devicehandle.read();
                if (ret.Contains("OK! 9356") == false)
                {
                    throw new InvalidOperationException("Couldn't turn on CRC checking between reader and computer!");
                }
// End enable CRC check
                //Enable EOF for all commands
                local_devicehandle.sendRequest("EOF");             //Send all commmands with EOF
                Answer answer = local_devicehandle.readAnswer();   //Read feedback
                if ((answer.answerstrings.Count != 1) || (!answer.answerstrings[0].StartsWith("OK!")))     //string should be: OK!
                {
                    throw new InvalidOperationException("Couldn't turn on EOF");
                }
                // Serialnumber
                local_devicehandle.sendRequest("RSN");              //Send request serialnumber
                // Only the serial number is optional here. EOF and CRC failures above abort
                // construction.
                try
                {
                    answer = local_devicehandle.readAnswer();       //Read feedback
                    if (answer.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }
                    if (!int.TryParse(answer.answerstrings[0].Substring(0, 1), out _))    //Not all documented readers supported that command, so make it optional
                    {
                        throw new InvalidOperationException("Serialnumber of reader wasn't a number");
                    }
                    local_Serialnumber = answer.answerstrings[0]; //Answer was correct
                }
                catch (InvalidOperationException) //Catch excepetions we can handle locally and where we don't need to roll back
                {
                    local_Serialnumber = "Unknown";
                }
                catch (FormatException)
                {
                    local_Serialnumber = "Unknown";
                }

                //hw version
                local_devicehandle.sendRequest("RHR");              //Send request hardwareRelease
                // RHR overrides the REV hardware version, or sets it to "Unknown" on failure.
                try
                {
                    answer = local_devicehandle.readAnswer();       //Read feedback
                    if (answer.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }
                    if (!int.TryParse(answer.answerstrings[0].Substring(0, 1), out _))    //Not all documented readers supported that command, so make it optional
                    {
                        throw new InvalidOperationException("hardwareVersion of reader wasn't a number");
                    }
                    local_hardwareVersion = answer.answerstrings[0].Substring(0, 2) + "." + answer.answerstrings[0].Substring(2, 2); //Answer was correct
   
                }
                catch (InvalidOperationException) //Catch excepetions we can handle locally and where we don't need to roll back
                {
                    local_hardwareVersion = "Unknown";
                }
                catch (FormatException)
                {
                    local_hardwareVersion = "Unknown";
                }
                _SetTagType(local_lastTagType); //Set the default tagtype
                // Ownership is released, but the handle stays open so the serial number name stays
                // taken.
                local_mutex.ReleaseMutex();
                AntennaSelected(local_currentAntenna);
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.ReleaseMutex(); } catch { }
                try { local_mutex.Close(); } catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception e)
            {
                //Clean up our none/bad leftovers
                try { local_devicehandle.send("RST\r"); local_devicehandle.sendRequest("RST"); } catch { }
                try { local_devicehandle.CloseConnection(); } catch { }
                try { local_mutex.ReleaseMutex(); } catch { }
                try { local_mutex.Close(); } catch { }
                throw new InvalidOperationException("Dwarf15(USBDevice): Reader object could not be created", e); //Pass the exception on to the application
            }
        }

        /// <summary>
        /// The finalizer only runs Dispose(false). Cleanup of the connection and mutex is left to
        /// the base class.
        /// </summary>
        ~Dwarf15()
        {
            Dispose(false);
        }
    }
}
