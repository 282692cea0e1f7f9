/*
 * Constructs an M1Reader-based object for an MR1 reader over Ethernet, a serial port or USB, and
 * the three constructors run the same handshake. Each opens the communication interface and sends
 * the same initialise command twice. It accepts the reader only if the second reply begins with
 * "42", then requests the serial number, drives output pins 1 to 4 low and records antenna 1 as
 * selected. The class declares nothing but constructors and a finalizer, so the connection fields,
 * _computeCRC, InitReadTimeouts, SetOutputPinHigh and every later reader operation come from the
 * M1Reader base. Most failures close the interface before an InvalidOperationException is thrown.
 */
using System;
using CommunicationInterfaces;

namespace ZensaLix
{
    /// <summary>
    /// Provides access to a MR1 device
    /// </summary>
    public class QuasarMR1 : M1Reader
    {

        #region "Constructors"

        /// <summary> 
        /// Creates a QuasarMR1 object representing an MR1 device at an IP address
        /// </summary>
        /// <param name="ipAddress">Ethernet IP address of the reader</param>
        /// <param name="tcpPort">Ethernet TCP port of the reader</param>
        public QuasarMR1(string ipAddress, int tcpPort)
        {
            local_readerType = ReaderType.QuasarMR1;

            // The port check runs before the try block, so a bad port reaches the caller as the
            // ArgumentOutOfRangeException itself, unwrapped: 1 and 65535 pass, while 0 or 65536
            // throw. The address string is not validated here and goes straight to
            // EthernetInterface.
            if (tcpPort > 65535 | tcpPort < 1)
            {
                throw new ArgumentOutOfRangeException("tcpPort", "tcpPort has to be between 1 and 65535!");
            }


            //open communication interface
            try
            {
                // If the EthernetInterface constructor throws, local_devicehandle is never
                // assigned here, which is why the outer catch uses a null-conditional call to
                // close it.
                local_devicehandle = new EthernetInterface(ipAddress, tcpPort);
                local_IPAddress = ipAddress;
                local_TCPPort = tcpPort;

                // The line ending is configured before the first exchange, so it applies to every
                // send and read in this constructor.
                local_devicehandle.setnewline("\r\n");
                // Every command is framed the same way: a carriage return, the command text, the
                // value _computeCRC returns for that text, and a closing carriage return.
                local_devicehandle.send("\r" + "28420701F0" + _computeCRC("28420701F0") + "\r");

                //Read firmware version, also works as first check if the reader object is ready
                string reply = "";
                // This loop retries on a read timeout until InitReadTimeouts have passed; the last
                // timeout, like any other error, escapes to the outer catch.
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
                // Unlike the first read, this loop catches every timeout without counting, so it
                // keeps reading until a reply or a different error arrives. Any other error leaves
                // through the outer catch.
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
                // Only the reply to the second initialise command decides success, because the
                // first reply has already been overwritten. The exception thrown below is caught
                // by the outer catch and becomes the inner exception of "Creating reader object
                // failed".
                if (!reply.StartsWith("42"))
                {
                    local_devicehandle.CloseConnection();
                    throw new InvalidOperationException("Could not initialize Reader!");
                }

                //Command to get serial number
                try
                {
                    // A failing send is wrapped here, and that wrapper is wrapped once more by the
                    // outer catch, so the caller sees two layers of InvalidOperationException.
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

                // A reply that does not start with "21" leaves the serial number empty and does
                // not stop construction. Otherwise the two-character prefix and the last four
                // characters are cut off: a 14-character reply made of "21", eight characters and
                // four trailing characters yields the middle eight. A reply of two to five
                // characters that starts with "21" makes Substring throw, which the outer catch
                // turns into a construction failure.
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
                    // Output pins are numbered from 1, so i from 0 to 3 addresses pins 1 to 4, and
                    // all four are driven low before the antenna field is set.
                    SetOutputPinHigh(i + 1, false);
                }

                local_currentAntenna = 1;
            }
            catch (Exception eExep)
            {
                // The null-conditional call covers a failure inside the interface constructor,
                // when no handle was assigned to close.
                local_devicehandle?.CloseConnection();
                throw new InvalidOperationException("Creating reader object failed", eExep);
            }
        }


        /// <summary>
        /// Creates a QuasarMR1 object representing an MR1 device at a COM port
        /// </summary>
        /// <param name="portName">COM Port of the reader</param>
        public QuasarMR1(string portName)
        {
            local_readerType = ReaderType.QuasarMR1;

            //open communication interface
            try
            {
                // The serial link runs at 9600 baud. The port name is not checked beforehand, so
                // an invalid name fails inside SerialInterface and is wrapped by the outer catch.
                local_devicehandle = new SerialInterface(9600, portName);
                local_COMPort = portName;

                local_devicehandle.setnewline("\r\n");
                local_devicehandle.send("\r" + "28420701F0" + _computeCRC("28420701F0") + "\r");

                //Read firmware version, also works as first check if the reader object is ready
                string reply = "";
                bool received = false;
                // Counts timeouts for the exception filter below. With InitReadTimeouts at 3, the
                // first two timeouts loop again; on the third, ++timeouts reaches 3, the filter is
                // false and the TimeoutException leaves through the outer catch.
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
                // The closing and throwing below is followed by the outer catch, which wraps this
                // exception under "Could not set up reader object".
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

                if (!reply.StartsWith("21"))
                {
                    this._Serialnumber = "";
                }
                else
                {
                    // Same slicing as in the Ethernet constructor: the "21" prefix and the
                    // trailing four characters are dropped.
                    this._Serialnumber = reply.Substring(2, reply.Length - 6);
                }

                //Select antenna 1
                for (int i = 0; i <= 3; i++)
                {
                    SetOutputPinHigh(i + 1, false);
                }

                local_currentAntenna = 1;
            }
            catch (Exception eExep)
            {
                local_devicehandle?.CloseConnection();
                throw new InvalidOperationException("Could not set up reader object", eExep);
            }

        }


        /// <summary>
        /// Creates a QuasarMR1 object representing an MR1 device connected via USB
        /// </summary>
        /// <param name="device">USB device name of the reader</param>
        public QuasarMR1(USBDevice device)
        {
            local_readerType = ReaderType.QuasarMR1;

            //open communication interface
            local_devicehandle = new USBInterface(device._usbdev, 9600);
            // The USBInterface is created before any try block, so a failure while opening it
            // propagates unwrapped. This constructor has no outer catch, so each later send or
            // read failure closes the interface and throws its own InvalidOperationException at
            // the point where it happens.
            this.USBInterface = device;
            local_devicehandle.setnewline("\r\n");

            string reply;
            bool received;

            //Read firmware version, also works as first check if the reader object is ready
            try
            {
                local_devicehandle.send("\r" + "28420701F0" + _computeCRC("28420701F0") + "\r");
            }
            catch (Exception eExep)
            {
                local_devicehandle.CloseConnection();
                throw new InvalidOperationException("Could not create reader object", eExep);
            }

            reply = "";
            received = false;
            int timeouts = 0;
            // Timeouts are retried until InitReadTimeouts have passed; the last one, like any
            // other read error, closes the interface and aborts construction.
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
            // Timeouts are retried here without a counter, and only a non-timeout error ends the
            // loop early.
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

            // This exception is thrown directly to the caller, not wrapped, because no outer catch
            // encloses it in this constructor.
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

            // A non-"21" reply yields an empty serial number. A reply starting with "21" but
            // shorter than six characters makes Substring throw, and that exception is not caught
            // in this constructor.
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
                // Each pin call is guarded on its own. If pin 3 fails, the interface is closed and
                // construction aborts with pins 1 and 2 already driven low.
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
        ~QuasarMR1()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

#endregion
#endregion
    }
}
