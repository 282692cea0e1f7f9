/*
 * Flashes a reader's firmware from a text flash file over a USB, Ethernet or serial link. Each
 * constructor opens the link and sends REV, or V at the bootloader rate over USB and serial. From
 * the reply it learns the reader type, the hardware and firmware versions and whether the
 * bootloader is already running. It then reads the file header and body and checks type and
 * hardware version unless forced. updateFirmware drives the bootloader: it enters it if needed,
 * writes all but the last two 140-character blocks to flash and those two to eeprom, raising
 * FWUpdateProgressEvent before each block. Dispose or the finalizer then sends g and closes the
 * link, at most once per instance.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;

namespace ZensaLix
{
	/// <summary>
	/// This class helps you to flash the firmware of AlroTor readers
	/// </summary>
	public class firmwareUpdater
    {
        /// <summary>
        /// Event handler to indicate flash progress
        /// </summary>
        public event EventHandler FWUpdateProgressEvent;

        /// <summary>
        /// This is not accessible since we use CommunicationInterfaces and not ZensaLix implementation
        /// </summary>
        internal CommunicationInterfaces.ICommunicationInterface _Reader;
        /// <summary>
        /// Reader type name taken from the REV or V reply; the file's type must start with it
        /// unless force is set. It stays empty if no reply passes checkString.
        /// </summary>
        internal string ReaderTypeName = "";
        /// <summary>
        /// Hardware version reported by the reader, built from two two-digit fields as major plus
        /// minor/100, e.g. digits 01 and 02 give 1.02; compared with FileHWVersion.
        /// </summary>
        internal double HWreq;
        /// <summary>
        /// Firmware version parsed the same way as HWreq; stored but not used in any check here.
        /// </summary>
        internal double FWver;
        /// <summary>
        /// Bootloader version line, filled only when the reader answers from its bootloader.
        /// </summary>
        internal string BTLver = "";
        /// <summary>
        /// True when the constructor found the bootloader already running; updateFirmware then
        /// skips the BTL entry handshake.
        /// </summary>
        internal bool _isBTL;
        /// <summary>
        /// Versions parsed from the file's second line, in the same major plus minor/100 form as
        /// HWreq.
        /// </summary>
        internal double FileHWVersion;
        internal double FileSWVersion;
        /// <summary>
        /// Everything after the two header lines, sent to the reader in 140-character blocks cut by
        /// index.
        /// </summary>
        internal string _FirmwareFileContents = "";
        /// <summary>
        /// Reader type field of the file header, 15 or 16 characters wide depending on the header
        /// line length.
        /// </summary>
        internal string FileReaderType = "";
        /// <summary>
        /// Guards Dispose so the g command and CloseConnection run at most once through it.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Baud rates for application firmware and bootloader; when they differ updateFirmware
        /// switches the link between them around the BTL command.
        /// </summary>
        private int _fwBdrate;
        private int _btlBdrate;
        /// <summary>
        /// Number of whole 140-character blocks in the file body; trailing characters short of a
        /// full block are not sent.
        /// </summary>
        private int _UpdateSteps;

        /// <summary>
        /// Constructor for USB reader firmware updater
        /// </summary>
        /// <param name="device">USB device to update</param>
        /// <param name="type">Reader type</param>
        /// <param name="FWfilename">Firmware file path</param>
        /// <param name="fwBaudrate">Firmware baudrate</param>
        /// <param name="btlBaudrate">Bootloader baudrate</param>
        /// <param name="force">If true, hwversion and readertype are not checked</param>
        public firmwareUpdater(USBDevice device, ReaderType type, string FWfilename, int fwBaudrate, int btlBaudrate, bool force)
        {
            // Readers of these two types are rejected before any link is opened; every other type
            // goes on.
            switch (type)
            {
                case ReaderType.QuasarMR1:
                    {
                        throw new InvalidOperationException("QuasarMR1 readers cannot update firmware");
                    }
                case ReaderType.QuasarSR:
                    {
                        throw new InvalidOperationException("QuasarSR readers cannot update firmware");
                    }
            }

            _btlBdrate = btlBaudrate;
            _fwBdrate = fwBaudrate;

            //open USB device
            try
            {
                // The link is first opened at the firmware rate, because a running application is
                // expected to answer REV.
                _Reader = new CommunicationInterfaces.USBInterface(device._usbdev, _fwBdrate);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Couldn't open device", e);
            }

            // Every failure from here on closes the current link and is rethrown wrapped, so a
            // failed constructor leaves no open port behind.
            try
            {
                _Reader.send("REV\r");
                string data;
                data = _Reader.read();

                // A reply made only of letters, digits, spaces and underscores counts as readable,
                // meaning something answered at this rate; anything else leads to the
                // bootloader-rate retry below.
                if (checkString(data))
                {
                    //firmware running
                    if (_fwBdrate == _btlBdrate)
                    {
                        // With equal rates both firmware and bootloader can answer REV, so length
                        // decides: a trimmed reply over 16 characters holds the type name plus
                        // eight version digits; a shorter one is the bootloader's name alone, with
                        // versions on later reads.
                        if (data.Trim().Length > 16)
                        {
                            // The last eight characters are hardware major, hardware minor,
                            // firmware major, firmware minor, two digits each: a reply ending
                            // 01020305 gives HWreq 1.02 and FWver 3.05, and the trimmed text
                            // before them is the type name.
                            HWreq = double.Parse(data.Substring(data.Length - 8, 2))
                                + (double.Parse(data.Substring(data.Length - 6, 2)) / 100);
                            FWver = double.Parse(data.Substring(data.Length - 4, 2))
                                + (double.Parse(data.Substring(data.Length - 2, 2)) / 100);
                            ReaderTypeName = data.Substring(0, data.Length - 8).Trim();
                        }
                        else //bootloader
                        {
                            // Bootloader answer: name first, then a line whose first eight
                            // characters hold the same four two-digit fields, then the bootloader
                            // version line.
                            _isBTL = true;
                            ReaderTypeName = data.Trim();
                            data = _Reader.read();
                            HWreq = double.Parse(data.Substring(0, 2))
                                + (double.Parse(data.Substring(2, 2)) / 100);
                            FWver = double.Parse(data.Substring(4, 2))
                                + (double.Parse(data.Substring(6, 2)) / 100);
                            BTLver = _Reader.read();
                        }
                    }
                    else
                    {
                        // With different rates the reply at the firmware rate is always parsed as
                        // name plus version digits, never as a bootloader answer.
                        HWreq = double.Parse(data.Substring(data.Length - 8, 2))
                            + (double.Parse(data.Substring(data.Length - 6, 2)) / 100);
                        FWver = double.Parse(data.Substring(data.Length - 4, 2))
                            + (double.Parse(data.Substring(data.Length - 2, 2)) / 100);
                        ReaderTypeName = data.Substring(0, data.Length - 8).Trim();
                    }
                }
                else
                {
                    //bootloader?
                    _Reader.CloseConnection();
                    // Unreadable reply: the link is reopened at the bootloader rate and V is sent,
                    // and a readable answer is parsed like the bootloader answer above.
                    try
                    {
                        _Reader = new CommunicationInterfaces.USBInterface(device._usbdev, _btlBdrate);
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException("Couldn't reopen device at bootloader baud rate", e);
                    }
                    _Reader.send("V");
                    data = _Reader.read();
                    // If the V reply also fails the check, the fields keep their defaults: an
                    // empty ReaderTypeName, which every file type starts with, and HWreq 0, so
                    // only the hardware check or force decides.
                    if (checkString(data))
                    {
                        _isBTL = true;
                        ReaderTypeName = data.Trim();
                        data = _Reader.read();
                        HWreq = double.Parse(data.Substring(0, 2))
                            + (double.Parse(data.Substring(2, 2)) / 100);
                        FWver = double.Parse(data.Substring(4, 2))
                            + (double.Parse(data.Substring(6, 2)) / 100);
                        BTLver = _Reader.read();
                    }
                }
                // The flash file must open with the signature line; its second line holds the type
                // field followed by eight version digits.
                StreamReader reader = new StreamReader(FWfilename);

                data = reader.ReadLine();
                if (!data.StartsWith("AlroTor GmbH Flash File"))
                {
                    throw new InvalidOperationException("Invalid firmware file");
                }
                data = reader.ReadLine();
                // A 23-character header line means a 15-character type field, any other length a
                // 16-character one; e.g. a 24-character line gives the type from characters 0-15
                // and digits from offset 16.
                if (data.Length == 23)
                {
                    FileReaderType = data.Substring(0, 15).Trim();
                }
                else
                {
                    FileReaderType = data.Substring(0, 16).Trim();
                }

                int offset = (data.Length == 23) ? 15 : 16;

                // Same two-digits-per-field form as the reader's versions: digits 0102 at the
                // offset give 1.02.
                FileHWVersion = double.Parse(data.Substring(offset, 2)) + (double.Parse(data.Substring(offset + 2, 2)) / 100);
                FileSWVersion = double.Parse(data.Substring(offset + 4, 2)) + (double.Parse(data.Substring(offset + 6, 2)) / 100);

                _FirmwareFileContents = reader.ReadToEnd();
                // Integer division: a 1400-character body gives 10 steps, and a 1450-character
                // body also gives 10.
                _UpdateSteps = _FirmwareFileContents.Length / 140;
                reader.Close();

                // Prefix match, so a file type that extends the reader's reported name is
                // accepted; force skips both this and the hardware check.
                if (!FileReaderType.StartsWith(ReaderTypeName) && !force)
                {
                    throw new InvalidOperationException("Reader type does not match between firmware file and old firmware");
                }
                // Both sides come from the same two-digit parse, so equal digit pairs give equal
                // doubles.
                if (FileHWVersion != HWreq && !force)
                {
                    throw new InvalidOperationException("Hardware requirement and hardware version do not match");
                }
            }
            catch (Exception e)
            {
                // Closes whichever interface is current, which is the one reopened at the
                // bootloader rate if that reopen happened.
                _Reader.CloseConnection();
                throw new InvalidOperationException("firmwareUpdater could not be started. Error: " + e.Message, e);
            }
            isDisposed = false;
        }

        internal bool checkString(string toCheck)
        {
            // Encoding.ASCII turns non-ASCII characters into ?, which fails the check below. An
            // empty string has no bytes and so passes.
            byte[] bytes = Encoding.ASCII.GetBytes(toCheck);
            //(byte)' ' = 32;
            //(byte)'0' = 48; //(byte)'9' = 57;
            //(byte)'A' = 65; //(byte)'Z' = 90;
            //(byte)'a' = 97; //(byte)'z' = 122;
            //(byte)'_' = 95;
            foreach (byte b in bytes)
            {
                // Each byte must be a space, digit, uppercase or lowercase letter, or underscore;
                // the first other byte rejects the whole string.
                if (b != 32) //check ' '
                {
                    if ((b < 48) || (b > 57)) //check 0-9
                    {
                        if ((b < 65) || (b > 90)) //check A-Z
                        {
                            if ((b < 97) || (b > 122)) //check a-z
                            {
                                if (b != 95) // check _
                                {
                                    return false; //nothing matched, not allowed character
                                }
                            }
                        }
                    }
                }
            }
            return true; //nothing failed, yay
        }

        /// <summary>
        /// Constructor for ethernet reader firmware updater
        /// </summary>
        /// <param name="deviceIP">IP address of ethernet reader</param>
        /// <param name="TCPport">TCP port of ethernet reader</param>
        /// <param name="type">Reader type</param>
        /// <param name="FWfilename">path to firmware update file</param>
        /// <param name="force">If true, hwversion and readertype are not checked</param>
        public firmwareUpdater(IPAddress deviceIP, int TCPport, ReaderType type, string FWfilename, bool force)
        {
            switch (type)
            {
                case ReaderType.QuasarMR1:
                    {
                        throw new InvalidOperationException("QuasarMR1 readers cannot update firmware");
                    }
                case ReaderType.QuasarSR:
                    {
                        throw new InvalidOperationException("QuasarSR readers cannot update firmware");
                    }
            }

            // The port must be a valid TCP port number before any connection is tried.
            if ((TCPport > 65535) || (TCPport < 1))
            {
                throw new ArgumentOutOfRangeException("TCPport",
                    "firmwareUpdater: TCPport has to be between 1 and 65535!");
            }

            // Both rates are set equal, so updateFirmware never calls setBaudRate on the Ethernet
            // link.
            _btlBdrate = 115200;
            _fwBdrate = 115200;

            //open ethernet reader
            try
            {
                _Reader = new CommunicationInterfaces.EthernetInterface(deviceIP.ToString(), TCPport);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Couldn't open device", e);
            }

            try
            {
                _Reader.send("REV\r");
                string data;
                data = _Reader.read();

                // Same REV parsing as the equal-rate USB and serial paths: a long reply is name
                // plus versions, a short one is the bootloader name. An unreadable reply throws,
                // since there is no baud rate to retry with.
                if (checkString(data))
                {
                    //firmware running
                    if (data.Trim().Length > 16) //not that the reader on power up
                    {
                        HWreq = double.Parse(data.Substring(data.Length - 8, 2))
                            + (double.Parse(data.Substring(data.Length - 6, 2)) / 100);
                        FWver = double.Parse(data.Substring(data.Length - 4, 2))
                            + (double.Parse(data.Substring(data.Length - 2, 2)) / 100);
                        ReaderTypeName = data.Substring(0, data.Length - 8).Trim();
                    }
                    else //bootloader
                    {
                        _isBTL = true;
                        ReaderTypeName = data.Trim();
                        data = _Reader.read();
                        HWreq = double.Parse(data.Substring(0, 2))
                            + (double.Parse(data.Substring(2, 2)) / 100);
                        FWver = double.Parse(data.Substring(4, 2))
                            + (double.Parse(data.Substring(6, 2)) / 100);
                        BTLver = _Reader.read();
                    }
                }
                else
                {
                    //Oha, this shouldn't happen with ethernet readers.
                    throw new InvalidOperationException("Baud rate setting of Ethernet connection is incorrect - couldn't send / receive properly!");
                }
                // File header parsing and the type and hardware checks match the USB constructor.
                StreamReader reader = new StreamReader(FWfilename);

                data = reader.ReadLine();
                if (!data.StartsWith("AlroTor GmbH Flash File"))
                {
                    throw new InvalidOperationException("Invalid firmware file");
                }
                data = reader.ReadLine();
                if (data.Length == 23)
                {
                    FileReaderType = data.Substring(0, 15).Trim();
                }
                else
                {
                    FileReaderType = data.Substring(0, 16).Trim();
                }

                int offset = (data.Length == 23) ? 15 : 16;

                FileHWVersion = double.Parse(data.Substring(offset, 2)) + (double.Parse(data.Substring(offset + 2, 2)) / 100);
                FileSWVersion = double.Parse(data.Substring(offset + 4, 2)) + (double.Parse(data.Substring(offset + 6, 2)) / 100);

                _FirmwareFileContents = reader.ReadToEnd();
                _UpdateSteps = _FirmwareFileContents.Length / 140;
                reader.Close();

                if (!FileReaderType.StartsWith(ReaderTypeName) && !force)
                {
                    throw new InvalidOperationException("Reader type does not match between firmware file and old firmware");
                }
                if (FileHWVersion != HWreq && !force)
                {
                    throw new InvalidOperationException("Hardware requirement and hardware version do not match");
                }
            }
            catch (Exception e)
            {
                // No reopen happens on this path, so this closes the original Ethernet link.
                _Reader.CloseConnection();
                throw new InvalidOperationException("firmwareUpdater could not be started. Error: " + e.Message, e);
            }
            isDisposed = false;
        }

        /// <summary>
        /// Constructor for serial port reader firmware updater
        /// </summary>
        /// <param name="deviceCOMport">COM port of the reader to update</param>
        /// <param name="type">Reader type</param>
        /// <param name="FWfilename">Firmware file path</param>
        /// <param name="fwBaudrate">Firmware baudrate</param>
        /// <param name="btlBaudrate">Bootloader baudrate</param>
        /// <param name="force">If true, hwversion and readertype are not checked</param>
        public firmwareUpdater(string deviceCOMport, ReaderType type, string FWfilename, int fwBaudrate, int btlBaudrate, bool force)
        {
            switch (type)
            {
                case ReaderType.QuasarMR1:
                    {
                        throw new InvalidOperationException("QuasarMR1 readers cannot update firmware");
                    }
                case ReaderType.QuasarSR:
                    {
                        throw new InvalidOperationException("QuasarSR readers cannot update firmware");
                    }
            }

            _btlBdrate = btlBaudrate;
            _fwBdrate = fwBaudrate;

            //open serial port
            try
            {
                // The serial link opens at the firmware rate first, as in the USB path.
                _Reader = new CommunicationInterfaces.SerialInterface(_fwBdrate, deviceCOMport);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Couldn't open COM port", e);
            }

            try
            {
                _Reader.send("REV\r");
                string data;
                data = _Reader.read();

                // From here the serial path mirrors the USB constructor step for step; the COM
                // port is reopened at the bootloader rate when REV gets no readable answer.
                if (checkString(data))
                {
                    //firmware running
                    if (_fwBdrate == _btlBdrate)
                    {
                        if (data.Trim().Length > 16) //not that the reader on power up
                        {
                            HWreq = double.Parse(data.Substring(data.Length - 8, 2))
                                + (double.Parse(data.Substring(data.Length - 6, 2)) / 100);
                            FWver = double.Parse(data.Substring(data.Length - 4, 2))
                                + (double.Parse(data.Substring(data.Length - 2, 2)) / 100);
                            ReaderTypeName = data.Substring(0, data.Length - 8).Trim();
                        }
                        else //bootloader
                        {
                            _isBTL = true;
                            ReaderTypeName = data.Trim();
                            data = _Reader.read();
                            HWreq = double.Parse(data.Substring(0, 2))
                                + (double.Parse(data.Substring(2, 2)) / 100);
                            FWver = double.Parse(data.Substring(4, 2))
                                + (double.Parse(data.Substring(6, 2)) / 100);
                            BTLver = _Reader.read();
                        }
                    }
                    else
                    {
                        HWreq = double.Parse(data.Substring(data.Length - 8, 2))
                            + (double.Parse(data.Substring(data.Length - 6, 2)) / 100);
                        FWver = double.Parse(data.Substring(data.Length - 4, 2))
                            + (double.Parse(data.Substring(data.Length - 2, 2)) / 100);
                        ReaderTypeName = data.Substring(0, data.Length - 8).Trim();
                    }
                }
                else
                {
                    //bootloader?
                    _Reader.CloseConnection();
                    try
                    {
                        _Reader = new CommunicationInterfaces.SerialInterface(_btlBdrate, deviceCOMport);
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException("Couldn't reopen COM device at bootloader baud rate", e);
                    }
                    _Reader.send("V");
                    data = _Reader.read();
                    if (checkString(data))
                    {
                        _isBTL = true;
                        ReaderTypeName = data.Trim();
                        data = _Reader.read();
                        HWreq = double.Parse(data.Substring(0, 2))
                            + (double.Parse(data.Substring(2, 2)) / 100);
                        FWver = double.Parse(data.Substring(4, 2))
                            + (double.Parse(data.Substring(6, 2)) / 100);
                        BTLver = _Reader.read();
                    }
                }
                StreamReader reader = new StreamReader(FWfilename);

                data = reader.ReadLine();
                if (!data.StartsWith("AlroTor GmbH Flash File"))
                {
                    throw new InvalidOperationException("Invalid firmware file");
                }
                data = reader.ReadLine();
                if (data.Length == 23)
                {
                    FileReaderType = data.Substring(0, 15).Trim();
                }
                else
                {
                    FileReaderType = data.Substring(0, 16).Trim();
                }

                int offset = (data.Length == 23) ? 15 : 16;

                FileHWVersion = double.Parse(data.Substring(offset, 2)) + (double.Parse(data.Substring(offset + 2, 2)) / 100);
                FileSWVersion = double.Parse(data.Substring(offset + 4, 2)) + (double.Parse(data.Substring(offset + 6, 2)) / 100);

                _FirmwareFileContents = reader.ReadToEnd();
                _UpdateSteps = _FirmwareFileContents.Length / 140;
                reader.Close();

                if (!FileReaderType.StartsWith(ReaderTypeName) && !force)
                {
                    throw new InvalidOperationException("Reader type does not match between firmware file and old firmware");
                }
                if (FileHWVersion != HWreq && !force)
                {
                    throw new InvalidOperationException("Hardware requirement and hardware version do not match");
                }
            }
            catch (Exception e)
            {
                _Reader.CloseConnection();
                throw new InvalidOperationException("firmwareUpdater could not be started. Error: " + e.Message, e);
            }
            isDisposed = false;
        }

        /// <summary>
        /// Runs the same g-and-close sequence as Dispose if the instance was never disposed; the
        /// disposing flag is not looked at.
        /// </summary>
        ~firmwareUpdater()
        {
            Dispose(false);
        }

        /// <summary>
        /// Legacy: aborts the firmware update and sets the device into application mode. Use Dispose() from now on.
        /// </summary>
        [Obsolete]
        public void Close()
        { //exit bootloader, if could not update firmware successfully
            // Sends g and closes without touching isDisposed, so a later Dispose or the finalizer
            // sends g again; all errors are swallowed.
            try
            {
                _Reader.send("g");
                _Reader.CloseConnection();
            }
            catch { }
        }

        /// <summary>
        /// Aborts the firmware update and sets the device into application mode.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Never use this function. Use Dispose() instead.
        /// </summary>
        /// <param name="disposing">Particularly useless parameter</param>
        protected virtual void Dispose(bool disposing)
        {
            // Exceptions from send or close are swallowed and the flag is set either way, so a
            // failed attempt is not retried.
            if (!isDisposed)
            {
                //exit bootloader, if could not update firmware successfully
                try
                {
                    _Reader.send("g");
                    _Reader.CloseConnection();
                }
                catch { }
            }
            isDisposed = true;
        }

        /// <summary>
        /// Returns the number of lines of the firmware file.
        /// This can be used to create a progress bar fitting to the FWUpdateProgressEvent
        /// </summary>
        /// <returns>Number of update steps</returns>
        public int GetUpdateStepMax()
        {
            // Equals the number of FWUpdateProgressEvent raises in a complete updateFirmware run,
            // because every block is preceded by one event.
            return _UpdateSteps;
        }

        /// <summary>
        /// Updates the firmware using the firmware file passed in the constructor.
        /// </summary>
        /// <returns>True, if the update was successful</returns>
        public bool updateFirmware()
        {
            // Needs a successfully built instance that has not been disposed, since Dispose closes
            // the link this method writes to.
            string data = "";
            //Enter bootloader
            if (!_isBTL)
            {
                // Tells the running application to start its bootloader; when the rates differ the
                // link switches to the bootloader rate right after.
                _Reader.send("BTL\r");
                if (_fwBdrate != _btlBdrate)
                {
                    Thread.Sleep(10);
                    _Reader.setBaudRate(_btlBdrate);
                }
                // After a short pause the bootloader is probed with i; an answer containing L
                // counts as active.
                Thread.Sleep(80);
                _Reader.send("i");
                data = _Reader.read();
                // First probe failed: go back to the firmware rate, resend BTL, switch again, then
                // send i 2000 times to flush stale output before reading; a second miss aborts.
                if (!data.Contains("L"))
                {
                    //This is caused by going through boot mode -> I got the last line sent by user program
                    //try a second time
                    if (_fwBdrate != _btlBdrate)
                    {
                        Thread.Sleep(10);
                        _Reader.setBaudRate(_fwBdrate);
                    }
                    Thread.Sleep(100);
                    _Reader.send("BTL\r");
                    if (_fwBdrate != _btlBdrate)
                    {
                        Thread.Sleep(10);
                        _Reader.setBaudRate(_btlBdrate);
                    }
                    //Flush
                    for (int i = 0; i < 2000; i++)
                    {
                        _Reader.send("i");
                    }
                    data = _Reader.read();
                    if (!data.Contains("L"))
                    {
                        throw new InvalidOperationException("Couldn't activate bootloader");
                    }
                }
            }
            //Send request to write flash memory
            _Reader.send("f");
            // The bootloader must echo f before flash blocks are sent.
            data = _Reader.read();
            if (!data.StartsWith("f"))
            {
                throw new InvalidOperationException("Coudn't set the reader to writing flash");
            }

            //Write firmware file to flash memory
            for (int i = 0; i < _UpdateSteps - 2; i++)
            {
                // For n steps this loop sends blocks 0 to n-3 to flash; e.g. 10 steps send blocks
                // 0-7.
                if (FWUpdateProgressEvent != null)
                {
                    FWUpdateProgressEvent(this, new EventArgs());
                }
                _Reader.send(_FirmwareFileContents.Substring(i * 140, 140));
                //check, if reader wants to go on (after 100ms)
                if (i < _UpdateSteps - 3)
                {
                    // After each flash block but the last, the reader gets 100 ms and must answer
                    // starting with n; with 10 steps acknowledgements are read after blocks 0-6,
                    // and block 7 gets none.
                    Thread.Sleep(100);
                    data = _Reader.read();
                    if (!data.StartsWith("n"))
                    {
                        throw new InvalidOperationException("An error occured during flashing firmware file contents");
                    }
                }
            }
            //flush
            for (int i = 0; i < 2000; i++)
            {
                // 2000 i probes follow the last flash block; the first read is discarded and only
                // the second must contain L.
                _Reader.send("i");
            }
            data = _Reader.read();
            data = _Reader.read();
            if (!data.Contains("L"))
            {
                throw new InvalidOperationException("Couldn't reactivate bootloader");
            }
            // e requests eeprom writing; a read failure and a wrong echo get separate error
            // messages.
            _Reader.send("e");
            try
            {
                data = _Reader.read();
            }
            catch
            {
                throw new InvalidOperationException("No answer to eeprom write activation request");
            }
            if (!data.StartsWith("e"))
            {
                throw new InvalidOperationException("Wrong answer to eeprom write activation request: " + data);
            }
            //write second last and last line to eeprom
            for (int i = _UpdateSteps - 2; i < _UpdateSteps; i++)
            {
                // The final two blocks, n-2 and n-1, go to eeprom, each with a 500 ms wait and an
                // n acknowledgement; with 10 steps these are blocks 8 and 9.
                if (FWUpdateProgressEvent != null)
                {
                    FWUpdateProgressEvent(this, new EventArgs());
                }
                _Reader.send(_FirmwareFileContents.Substring(i * 140, 140));
                Thread.Sleep(500);
                try
                {
                    data = _Reader.read();
                }
                catch
                {
                    throw new InvalidOperationException("No answer to eeprom writing request");
                }
                if (!data.StartsWith("n"))
                {
                    throw new InvalidOperationException("Wrong answer to eeprom writing request: " + data);
                }
            }

            // Every failure above throws, so false is never returned; the link stays open until
            // Dispose sends g and closes it.
            return true;
        }
    }
}
