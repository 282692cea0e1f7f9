using CommunicationInterfaces;
using System;
using System.Globalization;
using System.Threading;

namespace ZensaLix
{
    /// <summary>
    /// Reader driver for the DeskID_ISO model with no input or output pins. Each constructor claims
    /// the port through a named mutex and checks the model and the minimum firmware. It then
    /// switches on CRC and EOF framing and reads the serial number and hardware release.
    /// </summary>
    public class DeskID_ISO : MLXReader
    {
        /// <summary>
        /// Opens the reader on a serial port at 115200 baud. Any failure after the mutex is created
        /// ends in a reset attempt, the mutex being closed, and a wrapped
        /// InvalidOperationException.
        /// </summary>
        public DeskID_ISO(string portName)
        {
            local_numberInputPins = 0; //Input pins available on device
            local_numberOutputPins = 0; //Output pins available on device
            local_minFirmwareVersion = 2.04;  //minimum supported firmware version
            local_readerType = ReaderType.DeskID_ISO; //This is a DeskID_ISO
            try
            {
                bool createdNew;
                // The mutex is named after the port, so another process opening the same port name
                // with this scheme sees createdNew as false. Simply existing blocks them, even
                // after ownership is released further down.
                local_mutex = new Mutex(false, portName, out createdNew);
                if (!createdNew)
                {
                    throw new InvalidOperationException("DeskID_ISO(string): " + portName + " is already being used by other software");
                }
                // The mutex was just created here, so this short wait is normally met at once. The
                // 50 ms bound keeps construction from hanging if it is not.
                if (!local_mutex.WaitOne(50, false))
                {
                    throw new InvalidOperationException("DeskID_ISO(string): Couldn't acquire port");
                }
                local_devicehandle = new SerialInterface(115200, portName);
                local_COMPort = portName;
                local_devicehandle.setnewline("\r");
                // This is the tag type applied by _SetTagType at the end, so any change here
                // changes the default.
                local_lastTagType = TagType.ISO15693ASK100;
// Begin Look for correct reader type
                string ret = "";
                local_devicehandle.send("REV\r");                                      //after connection, the reader sends us the reader and firmwareversion.
                ret = local_devicehandle.read();                                       //read it *HERE

                // The model name is padded with spaces to 15 characters. A reply shorter than 15
                // characters makes the Substring in the message throw, and that too ends in the
                // outer catch.
                if (!ret.StartsWith("DESKID_ISO     "))          //Reader Type has to be DESKID_ISO
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + ret.Substring(0, 15));
                }

                // The last eight characters of the REV reply are hardware major, hardware minor,
                // firmware major and firmware minor, two digits each. A reply ending in 01000204
                // gives hardware 01.00 and firmware 02.04.
                local_firmwareVersion = ret.Substring(ret.Length - 4, 2) + "." + ret.Substring(ret.Length - 2, 2);
                local_hardwareVersion = ret.Substring(ret.Length - 8, 2) + "." + ret.Substring(ret.Length - 6, 2);
                // The firmware is compared as major + minor / 100, so 02.04 becomes 2 + 4/100 and
                // 03.10 becomes 3.1. A non-numeric digit pair throws FormatException, which the
                // outer catch wraps.
                if (((double.Parse(ret.Substring(ret.Length - 4, 2))) + (double.Parse(ret.Substring(ret.Length - 2, 2)) / 100)) < local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " + local_minFirmwareVersion.ToString("00.00", CultureInfo.InvariantCulture));
                }
// end look for correct reader type
// Begin enable CRC check
                local_devicehandle.send("CON\r");
                // CRC is switched on with a raw send. Only after this step are sendRequest and
                // readAnswer used, so those later commands go through the checksummed request
                // path.
                ret = local_devicehandle.read();
                if (ret.Contains("OK! 9356") == false)
                {
                    throw new InvalidOperationException("Couldn't turn on CRC checking between reader and computer!");
                }
// End enable CRC check
                //Enable EOF for all commands
                local_devicehandle.sendRequest("EOF");             //Send all commmands with EOF
                Answer answer = local_devicehandle.readAnswer();   //Read feedback
                // Exactly one answer line starting with OK! is accepted. Anything else aborts
                // construction, because framing is required for everything that follows.
                if ((answer.answerstrings.Count != 1) || (!answer.answerstrings[0].StartsWith("OK!")))     //string should be: OK!
                {
                    throw new InvalidOperationException("Couldn't turn on EOF");
                }
                // Serialnumber
                local_devicehandle.sendRequest("RSN");              //Send request serialnumber
                // Serial number failures are local only. A missing or non-numeric answer leaves
                // "Unknown" and construction continues.
                try
                {
                    answer = local_devicehandle.readAnswer();       //Read feedback
                    if (answer.answerstrings.Count != 1)
                    {
                        throw new InvalidOperationException("Couldn't read serial number of reader");
                    }
                    // Only the first character is checked for a digit. The whole answer line is
                    // kept as the serial number.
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
                // The RHR answer replaces the hardware version taken from REV. If RHR fails, the
                // value becomes "Unknown" rather than keeping the REV value.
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
                    // The first four characters become major.minor, so 0102 gives 01.02.
                    local_hardwareVersion = answer.answerstrings[0].Substring(0,2) +"."+ answer.answerstrings[0].Substring(2,2); //Answer was correct
                }
                catch (InvalidOperationException) //Catch excepetions we can handle locally and where we don't need to roll back
                {
                    local_hardwareVersion = "Unknown";
                }
                catch (FormatException)
                {
                    local_hardwareVersion = "Unknown";
                }
                // The tag type is set while the mutex is still owned. Only the later antenna
                // selection runs after ownership is released.
                _SetTagType(local_lastTagType); //Set the default tagtype
                // Ownership is released, but local_mutex stays open for the object's life. That
                // open handle is what keeps other users of the same name out.
                local_mutex.ReleaseMutex();
                AntennaSelected(local_currentAntenna);
            }
            catch (ObjectDisposedException e)
            {
                // A disposed communication interface is passed on as its own exception type, not
                // wrapped. No reset is tried, since the interface cannot be used.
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
                throw new InvalidOperationException("DeskID_ISO(string): Reader object could not be created", e); //Pass the exception on to the application
            }
        }

        /// <summary>
        /// Opens the reader over USB at 115200 baud. The mutex is named by the device serial
        /// number, so the same physical reader is guarded whichever USB path it appears on.
        /// </summary>
        public DeskID_ISO(USBDevice device)
        {
            local_numberInputPins = 0; //Input pins available on device
            local_numberOutputPins = 0; //Output pins available on device
            local_minFirmwareVersion = 2.04;  //minimum supported firmware version
            local_readerType = ReaderType.DeskID_ISO; //This is a DeskID_ISO
            try
            {
                bool createdNew;
                // Another holder of a mutex with this serial number makes createdNew false and
                // stops construction.
                local_mutex = new Mutex(false, device.SerialNumber, out createdNew);
                if (!createdNew)
                {
                    throw new InvalidOperationException("DeskID_ISO(USBDevice): " + device.SerialNumber + " is already being used by other software");
                }
                if (!local_mutex.WaitOne(50, false))
                {
                    throw new InvalidOperationException("DeskID_ISO(USBDevice): Couldn't acquire port");
                }
                local_devicehandle = new USBInterface(device._usbdev, 115200);
                USBInterface = device;
                local_devicehandle.setnewline("\r");
                local_lastTagType = TagType.ISO15693ASK100;
                // Begin Look for correct reader type
                string ret = "";
                local_devicehandle.send("REV\r");                                      //after connection, the reader sends us the reader and firmwareversion.
                ret = local_devicehandle.read();                                       //read it *HERE

                // The model name is padded with spaces to 15 characters. A reply shorter than that
                // throws while the message is built and still ends in the outer catch.
                if (!ret.StartsWith("DESKID_ISO     "))          //Reader Type has to be DESKID_ISO
                {
                    throw new InvalidOperationException("Wrong reader type detected: " + ret.Substring(0, 15));
                }

                // The version layout is the same as for the serial port: the last eight characters
                // are hardware then firmware, two two-digit pairs each.
                local_firmwareVersion = ret.Substring(ret.Length - 4, 2) + "." + ret.Substring(ret.Length - 2, 2);
                local_hardwareVersion = ret.Substring(ret.Length - 8, 2) + "." + ret.Substring(ret.Length - 6, 2);
                if (((double.Parse(ret.Substring(ret.Length - 4, 2))) + (double.Parse(ret.Substring(ret.Length - 2, 2)) / 100)) < local_minFirmwareVersion)
                {
                    throw new InvalidOperationException("Firmware on device is old - please update to minimum version " + local_minFirmwareVersion.ToString("00.00", CultureInfo.InvariantCulture));
                }
                // end look for correct reader type
                // Begin enable CRC check
                local_devicehandle.send("CON\r");
                ret = local_devicehandle.read();
                // The reply must contain this exact acknowledgement. Otherwise the later framed
                // requests are never sent.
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
                // The mutex handle stays open after release, so the name remains taken until the
                // object is disposed.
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
                throw new InvalidOperationException("DeskID_ISO(USBDevice): Reader object could not be created", e); //Pass the exception on to the application
            }
        }

        /// <summary>
        /// The finalizer only runs Dispose(false). Port and mutex cleanup is left to the base
        /// class.
        /// </summary>
        ~DeskID_ISO()
        {
            Dispose(false);
        }
    }
}
