/*
 * Constructs an M1Reader-based object for an SR reader over Ethernet, a serial port or USB,
 * following the same handshake as the MR1 class. The initialise command goes out twice, and only a
 * second reply starting with "42" is accepted. Then the serial number is requested and sliced from
 * a reply starting with "21", output pins 1 to 4 are driven low and antenna 1 is recorded. The
 * Ethernet and serial constructors wrap every error in an outer catch that closes the interface,
 * while the USB constructor closes and throws at each step. The fields and helpers used here are
 * inherited from M1Reader.
 */
using System;

using CommunicationInterfaces;

namespace ZensaLix
{
    /// <summary>
    /// Provides access to a SR device
    /// </summary>
    public class QuasarSR : M1Reader
    {
        #region "Constructors"

        /// <summary> 
        /// Creates a QuasarSR object representing an SR device at an IP address
        /// </summary>
        /// <param name="ipAddress">Ethernet IP address of the reader</param>
        /// <param name="tcpPort">Ethernet TCP port of the reader</param>
        public QuasarSR(string ipAddress, int tcpPort)
        {
            local_readerType = ReaderType.QuasarSR;

            // Checked outside the try, so only ports from 1 to 65535 get as far as opening a
            // connection, and a rejected port reaches the caller unwrapped.
            if (tcpPort > 65535 | tcpPort < 1)
            {
                throw new ArgumentOutOfRangeException("tcpPort", "tcpPort has to be between 1 and 65535!");
            }


            //open communication interface
            try
            {
                // A failure in this constructor call leaves the handle unassigned, which the
                // null-conditional close in the outer catch allows for.
                local_devicehandle = new EthernetInterface(ipAddress, tcpPort);
                local_IPAddress = ipAddress;
                local_TCPPort = tcpPort;

                local_devicehandle.setnewline("\r\n");
                // The command text is followed by the value _computeCRC returns for it, with a
                // carriage return before and after.
                local_devicehandle.send("\r" + "28420701F0" + _computeCRC("28420701F0") + "\r");

                //Read firmware version, also works as first check if the reader object is ready
                string reply = "";
                bool received = false;
                int timeouts = 0;
                while (received == false)
                {
                    try
                    {
                        reply = local_devicehandle.read();
                        received = true;
                    }
                    catch (System.TimeoutException) when (++timeouts < InitReadTimeouts)
                    {

                    }
                }


                //Second initialize command
                local_devicehandle.send("\r" + "28420701F0" + _computeCRC("28420701F0") + "\r");
                // This second read has no timeout limit: it loops until a reply or a non-timeout
                // error, and that error escapes to the outer catch.
                received = false;
                while (received == false)
                {
                    try
                    {
                        reply = local_devicehandle.read();
                        received = true;
                    }
                    catch (System.TimeoutException)
                    {

                    }
                }
                // Success depends on the second reply alone. The exception below is caught by the
                // outer catch and rethrown as the inner exception of "Creating reader object
                // failed".
                if (!reply.StartsWith("42"))
                {
                    local_devicehandle.CloseConnection();
                    throw new InvalidOperationException("Could not initialize Reader!");
                }

                //Command to get serial number
                try
                {
                    // A send failure here is wrapped twice: once below, and again by the outer
                    // catch.
                    local_devicehandle.send("\r" + "20210001" + _computeCRC("20210001") + "\r");
                }
                catch(Exception exep)
                {
                    local_devicehandle.CloseConnection();
                    throw new InvalidOperationException("Could not create reader object", exep);
                }
                received = false;
                while (received == false)
                {
                    try
                    {
                        reply = local_devicehandle.read();
                        received = true;
                    }
                    catch (System.TimeoutException)
                    {

                    }
                    catch (Exception eexp)
                    {
                        local_devicehandle.CloseConnection();
                        throw new InvalidOperationException("Could not create reader object", eexp);
                    }
                }

                // Without the "21" prefix the serial number stays empty and construction goes on.
                // With it, the first two and the last four characters are removed; for example, a
                // ten-character reply keeps the four characters in between. A prefixed reply under
                // six characters makes Substring throw and fails construction.
                if (!reply.StartsWith("21"))
                {
                    this._Serialnumber = "";
                }
                else
                {
                    this._Serialnumber = reply.Substring(2, reply.Length - 6);
                }

                //Select antenna 1
                for (int i = 0; i <= 3; i++)
                {
                    // Pins 1 to 4 are driven low, since pin numbering starts at 1.
                    SetOutputPinHigh(i + 1, false);
                }

                local_currentAntenna = 1;
            }
            catch (Exception exep)
            {
                // The interface is closed only if it was assigned, then the original failure is
                // wrapped.
                local_devicehandle?.CloseConnection();
                throw new InvalidOperationException("Creating reader object failed", exep);
            }
        }


        /// <summary>
        /// Creates a QuasarSR object representing an SR device at a COM port
        /// </summary>
        /// <param name="portName">COM Port of the reader</param>
        public QuasarSR(string portName)
        {
            local_readerType = ReaderType.QuasarSR;

            //open communication interface
            try
            {
                // The serial link runs at 9600 baud, and the port name is handed to
                // SerialInterface without a prior check.
                local_devicehandle = new SerialInterface(9600, portName);
                local_COMPort = portName;

                local_devicehandle.setnewline("\r\n");
                local_devicehandle.send("\r" + "28420701F0" + _computeCRC("28420701F0") + "\r");

                //Read firmware version, also works as first check if the reader object is ready
                string reply = "";
                bool received = false;
                // Counts timeouts for the filter below. With InitReadTimeouts at 5, timeouts one
                // to four loop again; the fifth makes the filter false and leaves through the
                // outer catch.
                int timeouts = 0;
                while (received == false)
                {
                    try
                    {
                        reply = local_devicehandle.read();
                        received = true;
                    }
                    catch (System.TimeoutException) when (++timeouts < InitReadTimeouts)
                    {

                    }
                }

                //Second initialize command
                local_devicehandle.send("\r" + "28420701F0" + _computeCRC("28420701F0") + "\r");
                received = false;
                while (received == false)
                {
                    try
                    {
                        reply = local_devicehandle.read();
                        received = true;
                    }
                    catch (System.TimeoutException)
                    {

                    }
                }
                // The wrapping outer catch reports this as "Could not set up reader object".
                if (!reply.StartsWith("42"))
                {
                    local_devicehandle.CloseConnection();
                    throw new InvalidOperationException("Could not initialize Reader!");
                }

                //Command to get serial number
                try
                {
                    local_devicehandle.send("\r" + "20210001" + _computeCRC("20210001") + "\r");
                }
                catch(Exception exep)
                {
                    local_devicehandle.CloseConnection();
                    throw new InvalidOperationException("Could not create reader object", exep);
                }
                received = false;
                while (received == false)
                {
                    try
                    {
                        reply = local_devicehandle.read();
                        received = true;
                    }
                    catch (System.TimeoutException)
                    {

                    }
                    catch (Exception eexp)
                    {
                        local_devicehandle.CloseConnection();
                        throw new InvalidOperationException("Could not create reader object", eexp);
                    }
                }

                if (!reply.StartsWith("21"))
                {
                    this._Serialnumber = "";
                }
                else
                {
                    // Drops the "21" prefix and the last four characters, as in the Ethernet
                    // constructor.
                    this._Serialnumber = reply.Substring(2, reply.Length - 6);
                }

                //Select antenna 1
                for (int i = 0; i <= 3; i++)
                {
                    SetOutputPinHigh(i + 1, false);
                }

                local_currentAntenna = 1;
            }
            catch (Exception exep)
            {
                local_devicehandle?.CloseConnection();
                // Differs from the Ethernet constructor only in its message, so callers cannot
                // tell the two failure paths apart by exception type.
                throw new InvalidOperationException("Could not set up reader object", exep);
            }

        }


        /// <summary>
        /// Creates a QuasarSR object representing an SR device connected via USB
        /// </summary>
        /// <param name="device">USB device name of the reader</param>
        public QuasarSR(USBDevice device)
        {
            local_readerType = ReaderType.QuasarSR;

            //open communication interface
            local_devicehandle = new USBInterface(device._usbdev, 9600);
            // Opening the USBInterface happens outside any try block, so its failure propagates
            // unwrapped. After that point, each send or read failure closes the interface itself
            // and throws, as this constructor has no outer catch.
            this.USBInterface = device;
            local_devicehandle.setnewline("\r\n");

            string reply;
            bool received;

            //Read firmware version, also works as first check if the reader object is ready
            try
            {
                local_devicehandle.send("\r" + "28420701F0" + _computeCRC("28420701F0") + "\r");
            }
            catch (Exception exep)
            {
                local_devicehandle.CloseConnection();
                throw new InvalidOperationException("Could not create reader object", exep);
            }

            reply = "";
            received = false;
            // Timeouts are retried until InitReadTimeouts have been counted. On the last one the
            // filter is false, so the next catch takes the TimeoutException, closes the interface
            // and aborts.
            int timeouts = 0;
            while (received == false)
            {
                try
                {
                    reply = local_devicehandle.read();
                    received = true;
                }
                catch (System.TimeoutException) when (++timeouts < InitReadTimeouts)
                {

                }
                catch (Exception eExep)
                {
                    local_devicehandle.CloseConnection();
                    throw new InvalidOperationException("Could not create reader object", eExep);
                }
            }


            //Second initialize command
            try
            {
                local_devicehandle.send("\r" + "28420701F0" + _computeCRC("28420701F0") + "\r");
            }
            catch(Exception exep)
            {
                local_devicehandle.CloseConnection();
                throw new InvalidOperationException("Could not create reader object", exep);
            }

            received = false;
            // Every timeout is retried without a count; only another error closes the interface
            // and throws.
            while (received == false)
            {
                try
                {
                    reply = local_devicehandle.read();
                    received = true;
                }
                catch (System.TimeoutException)
                {

                }
                catch (Exception eExep)
                {
                    local_devicehandle.CloseConnection();
                    throw new InvalidOperationException("Could not create reader object", eExep);
                }
            }

            // Thrown straight to the caller, since nothing encloses it in this constructor.
            if (!reply.StartsWith("42"))
            {
                local_devicehandle.CloseConnection();
                throw new InvalidOperationException("Could not initialize Reader!");
            }

            //Command to get serial number
            try
            {
                local_devicehandle.send("\r" + "20210001" + _computeCRC("20210001") + "\r");
            }
            catch(Exception exep)
            {
                local_devicehandle.CloseConnection();
                throw new InvalidOperationException("Could not create reader object", exep);
            }

            received = false;
            while (received == false)
            {
                try
                {
                    reply = local_devicehandle.read();
                    received = true;
                }
                catch (System.TimeoutException)
                {

                }
                catch (Exception eExep)
                {
                    local_devicehandle.CloseConnection();
                    throw new InvalidOperationException("Could not create reader object", eExep);
                }
            }

            // An empty serial number is kept when the prefix is missing. A prefixed reply of two
            // to five characters makes Substring throw, and that exception leaves this constructor
            // uncaught.
            if (!reply.StartsWith("21"))
            {
                this._Serialnumber = "";
            }
            else
            {
                this._Serialnumber = reply.Substring(2, reply.Length - 6);
            }

            //Select antenna 1
            for (int i = 0; i <= 3; i++)
            {
                // Each pin is guarded on its own, so a failure on any pin closes the interface,
                // leaving the pins before it already low.
                try
                {
                    SetOutputPinHigh(i + 1, false);
                }
                catch (Exception eExep)
                {
                    local_devicehandle.CloseConnection();
                    throw new InvalidOperationException("Could not create reader object", eExep);
                }
            }

            local_currentAntenna = 1;
        }


        #region "Destructors and Dispose"
        /// <summary>
        /// Clears any leftover interfaces or resources
        /// </summary>
        ~QuasarSR()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        #endregion
        #endregion
    }

}
