/*
 * Drives an ISO 15693 RFID reader over a text command link. Each operation sends strings through
 * local_devicehandle.sendRequest and judges the lines that readAnswer returns. local_mutex
 * serializes all reader access with short timeouts, so a busy reader throws instead of waiting.
 * One-shot tag methods set the tag type when needed, send the command, check the answer and switch
 * the RF field off when _RF_Flag is false. Continuous methods store their parameters in fields and
 * start a background worker that takes the mutex itself and runs rounds while its flag stays set.
 * Tag ids and block data reach callers through two locked queues signalled by events, and worker
 * errors land in _AsynchronousException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CommunicationInterfaces;

namespace ZensaLix
{
    /// <summary>
    /// This class implements common reader functionality.
    /// </summary>
    public class MLXReader : IDisposable, IRfidReader
    {
        /// <summary>
        /// USB interface 
        /// </summary>
        protected internal USBDevice USBInterface;

        /// <summary>
        /// Guards Dispose(bool): once it is true, later Dispose calls skip the cancel, reset and
        /// close sequence. Only Dispose reads it. The command methods do not test it, so after
        /// disposal they fail at the closed mutex or connection instead.
        /// </summary>
        private bool isDisposed = false;

        /// <summary>
        /// Number of input pins.
        /// </summary>
        protected internal int local_numberInputPins = 2;

        /// <summary>
        /// Number of output pins.
        /// </summary>
        protected internal int local_numberOutputPins = 4;

        /// <summary>
        /// Minimum firmware version.
        /// </summary>
        protected internal double local_minFirmwareVersion = 2.04;//0x02, 0x04

        /// <summary>
        /// Device specifier.
        /// </summary>
        protected internal ReaderType local_readerType = ReaderType.QuasarMX;

        /// <summary>
        /// IP address of the reader.
        /// </summary>
        protected internal string local_IPAddress = "";

        /// <summary>
        /// IP port of the reader.
        /// </summary>
        protected internal int local_TCPPort = 10001;

        /// <summary>
        /// Serial port name.
        /// </summary>
        protected internal string local_COMPort = "";

        /// <summary>
        /// Managed handle to the communication interface.
        /// </summary>
        protected internal ICommunicationInterface local_devicehandle;

        /// <summary>
        /// Mutex to prevent concurrent access to the reader.
        /// </summary>
        protected internal Mutex local_mutex;

        /// <summary>
        /// Firmware version.
        /// </summary>
        protected internal string local_firmwareVersion = "unknown";

        /// <summary>
        /// Hardware version.
        /// </summary>
        protected internal string local_hardwareVersion = "unknown";

        /// <summary>
        /// Event raised when inventory process has completed.
        /// </summary>
        public event EventHandler InventoryCompletedEvent;

        /// <summary>
        /// Event raised when a tag id has been read.
        /// </summary>
        public event EventHandler TagIdReadEvent;

        /// <summary>
        /// Event raised when no further tags can be read.
        /// </summary>
        public event EventHandler TagIdReadCompletedEvent;

        /// <summary>
        /// Event raised when a Block has been locked.
        /// </summary>
        public event EventHandler BlockLockedEvent;

        /// <summary>
        /// Event raised when LockTagBlock has completed.
        /// </summary>
        public event EventHandler BlockLockCompletedEvent;

        /// <summary>
        /// Event raised when a block has been read.
        /// </summary>
        public event EventHandler ReadBlockEvent;

        /// <summary>
        /// Event raised when no further blocks can be read.
        /// </summary>
        public event EventHandler ReadBlockCompletedEvent;

        /// <summary>
        /// Event raised when a block has been written.
        /// </summary>
        public event EventHandler WriteBlockEvent;

        /// <summary>
        /// Event raised when no further blocks can be written.
        /// </summary>
        public event EventHandler WriteBlockCompletedEvent;

        /// <summary>
        /// Event raised when Write AFI has finished.
        /// </summary>
        public event EventHandler WriteAfiEvent;

        /// <summary>
        /// Event raised when Write AFI has finished and no further Afis can be written.
        /// </summary>
        public event EventHandler WriteAfiCompletedEvent;

        /// <summary>
        /// Event raised when an AFI has been locked.
        /// </summary>
        public event EventHandler LockAfiEvent;

        /// <summary>
        /// Event raised when an AFI has been locked and no further AFIs can be locked.
        /// </summary>
        public event EventHandler LockAfiCompletedEvent;

        /// <summary>
        /// Event raised when a previously raised asynchronous exception occurres.
        /// </summary>
        public event EventHandler AsynchronousExceptionEvent;

        /// <summary>
        /// Asynchronous exception that has occurred if any.
        /// </summary>
        private Exception _AsynchronousException = new Exception("No exception has occurred");

        /// <summary>
        /// Serialnumber of the reader.
        /// </summary>
        protected internal string local_Serialnumber = "unknown";

        /// <summary>
        /// Counter for reading answer strings.
        /// </summary>
        internal int _directAnswerCounter = -1;

        /// <summary>
        /// Last answer of the reader as read in ReaderDirectRead().
        /// </summary>
        internal Answer _directAnswer;

        /// <summary>
        /// Last type of tag requested by the user.
        /// </summary>
        protected internal TagType local_lastTagType = TagType.ISO15693ASK100;

        /// <summary>
        /// Queue to store Tag Ids received asynchronously.
        /// </summary>
        private Queue<RfidTag> _TagQueue = new Queue<RfidTag>();

        /// <summary>
        /// Queue to store blocks received asynchronously.
        /// </summary>
        private Queue<string> _BlockQueue = new Queue<string>();

        /// <summary>
        /// Loop condition of _AsyncIDReaderMethod. The worker loads it from _CNR when it starts and
        /// tests it only after a whole inventory round, so at least one round always runs.
        /// CancelContinuousTagIdRead, Close and Dispose clear it from another thread to end the
        /// loop.
        /// </summary>
        private bool _continueRead = false;
        /// <summary>
        /// Loop condition of _AsyncReadBlockMethod. ReadDataFromTagsContinuously sets it before the
        /// worker starts, and CancelContinuousReadData clears it. The worker checks it only after a
        /// complete read round.
        /// </summary>
        private bool _continueReadData = false;
        /// <summary>
        /// Keeps _AsyncWriteBlockMethod writing the same block, round after round.
        /// WriteDataOnTagsContinuously sets it before starting the thread, and
        /// CancelContinuousWriteData clears it.
        /// </summary>
        private bool _continueWriteData = false;
        /// <summary>
        /// Loop condition of _AsyncWriteAFIMethod, true from WriteAfiContinuously until
        /// CancelContinuousWriteAfi. It is tested after each round, so a cancel that arrives
        /// mid-command still lets that command and its answer finish.
        /// </summary>
        private bool _continueWriteAFI = false;
        /// <summary>
        /// Loop condition of _AsyncLockAFIMethod. LockAfiContinuously sets it, and
        /// CancelContinuousLockAfi clears it, either called directly or through Close and Dispose.
        /// </summary>
        private bool _continueLockAFI = false;
        /// <summary>
        /// Loop condition of _AsyncLockBlockMethod. LockTagBlocksContinuously sets it, and
        /// CancelContinuousLockTagBlock clears it.
        /// </summary>
        private bool _continueLockBlock = false;

        /// <summary>
        /// AFI handed from WriteAfiContinuously to its worker. The worker copies it into a local
        /// once it holds the mutex and formats it as two hex digits; 0x0A becomes "0A".
        /// </summary>
        private byte _AsyncAFI;
        /// <summary>
        /// Block-sized text prepared by WriteDataOnTagsContinuously, already cut or padded.
        /// _AsyncWriteBlockMethod turns it into UTF-8 bytes and hex once, before its loop.
        /// </summary>
        private string _writeData;
        /// <summary>
        /// Block number for the continuous write worker. The starter has already checked that it is
        /// within 0 to 255, so it always fits the two hex digits that the command uses.
        /// </summary>
        private int _writeBlock;
        /// <summary>
        /// Block number for the continuous lock worker, range-checked to 0–255 by
        /// LockTagBlocksContinuously before it is stored.
        /// </summary>
        private int _lockBlock;
        /// <summary>
        /// Block number for the continuous read worker. ReadDataFromTagsContinuously checks it is
        /// 0–255, and the worker reads this one block every round.
        /// </summary>
        private int _readBlock;

        /// <summary>
        /// Tag type handed to the workers. The inventory starters and WriteDataOnTagsContinuously
        /// store the caller's value here. The lock-block, read-block, write-AFI and lock-AFI
        /// workers pass it to _SetTagType only when _RF_Flag is false, and they use whatever value
        /// an earlier starter left.
        /// </summary>
        private TagType _TagType = TagType.ISO15693ASK100;

        /// <summary>
        /// Does the reader use his own AFI?
        /// </summary>
        private bool _AFIFlag = false;

        /// <summary>
        /// Which AFI should be used by the reader?
        /// </summary>
        private byte _AFIvalue = 0;

        /// <summary>
        /// Should the RF field be switched off automatically after a reader command?
        /// </summary>
        private bool _RF_Flag = true;

        /// <summary>
        /// Which antenna is connected to the reader?
        /// </summary>
        protected internal int local_currentAntenna = 1;

        /// <summary>
        /// Flag variable to set CNR option in inventory command.
        /// </summary>
        private bool _CNR = false;

        /// <summary>
        /// Flag variable to set ONT option in inventory command.
        /// </summary>
        private bool _ONT = false;

        /// <summary>
        /// Flag variable to set SSL option in inventory command.
        /// </summary>
        private bool _SSL = false;

        /// <summary>
        /// The thread used to execute the AsyncIDReader method.
        /// </summary>
        private Thread _AsyncRead;

        /// <summary>
        /// The thread used to execute the _AsyncReadBlockMethod method.
        /// </summary>
        private Thread _AsyncReadData;

        /// <summary>
        /// The thread used to execute the _AsyncWriteBlockMethod method.
        /// </summary>
        private Thread _AsyncWriteData;

        /// <summary>
        /// The thread used to execute the _AsyncWriteAFIMethod method.
        /// </summary>
        private Thread _AsyncWriteAFI;

        /// <summary>
        /// The thread used to execute the _AsyncLockAFIMethod method.
        /// </summary>
        private Thread _AsyncLockAFI;

        /// <summary>
        /// The thread used to execute the _AsyncLockBlockMethod method.
        /// </summary>
        private Thread _AsyncLockBlock;

        #region Function: GetUSBDevice
        /// <summary>
        /// Gets the USB device.
        /// </summary>
        /// <returns>The reader's USB interface device</returns>
        public USBDevice GetUSBDevice()
        {
            // Null unless a USB device was assigned; isUSBBased reports the medium by testing
            // exactly this field for null.
            return USBInterface;
        }
        #endregion
        #region Function: GetCOMPort
        /// <summary>
        /// Gets the serial port.
        /// </summary>
        /// <returns>The reader's serial port name</returns>
        public string GetCOMPort()
        {
            // Empty until assigned; isSerialBased reads a non-empty value as a serial connection.
            return local_COMPort;
        }
        #endregion
        #region Function: GetIPAddress
        /// <summary>
        /// Gets the IP address.
        /// </summary>
        /// <returns>The reader's IP address</returns>
        public string GetIPAddress()
        {
            // Empty unless assigned; isIPBased decides on the length of this string alone.
            return local_IPAddress;
        }
        #endregion
        #region Function: GetTCPPort
        /// <summary>
        /// Gets the IP port.
        /// </summary>
        /// <returns>The reader's IP port</returns>
        public int GetTCPPort()
        {
            // Holds 10001 unless assigned. Nothing here ties it to local_IPAddress, so it returns
            // a value even for USB or serial readers.
            return local_TCPPort;
        }
        #endregion
        #region Function: GetFirmwareversion
        /// <summary>
        /// Gets the firmware version.
        /// </summary>
        /// <returns>The reader's firmware version</returns>
        public string GetFirmwareversion()
        {
            // Stays "unknown" until something assigns the reported version. The value is handed
            // back as text, not parsed or compared.
            return local_firmwareVersion;
        }
        #endregion
        #region Function: GetHardwareversion
        /// <summary>
        /// Gets the hardware version.
        /// </summary>
        /// <returns>The reader's hardware version</returns>
        public string GetHardwareversion()
        {
            // Same rule as the firmware version: it stays "unknown" until assigned, and the reader
            // is not asked.
            return local_hardwareVersion;
        }
        #endregion
        #region Function: GetReaderType
        /// <summary>
        /// Gets the reader type.
        /// </summary>
        /// <returns>The reader's type</returns>
        public ReaderType GetReaderType()
        {
            // Returns the stored local_readerType without querying the reader.
            return local_readerType;
        }
        #endregion
        #region Function: isIPBased
        /// <summary>
        /// Gets information about reader being connected with IP.
        /// </summary>
        /// <returns>true if reader interface was created with IP as communication medium</returns>
        public bool isIPBased()
        {
            // Each of the three medium checks tests only its own field, so they are independent.
            // An empty IP string gives false here, whatever the USB and serial fields hold.
            return local_IPAddress.Length > 0;
        }
        #endregion
        #region Function: isUSBBased
        /// <summary>
        /// Gets information about reader being connected with USB.
        /// </summary>
        /// <returns>true if reader interface was created with USB as communication medium</returns>
        public bool isUSBBased()
        {
            // True whenever USBInterface is set, even if local_IPAddress or local_COMPort also
            // hold text.
            return USBInterface != null;
        }
        #endregion
        #region Function: isSerialBased
        /// <summary>
        /// Gets information about reader being connected with a normal RS232 interface.
        /// </summary>
        /// <returns>true if reader interface was created with static RS232 as communication medium</returns>
        public bool isSerialBased()
        {
            // A non-empty port name makes this true, and the empty default makes it false.
            return local_COMPort.Length > 0;
        }
        #endregion
        #region Function: GetNumberInputPins
        /// <summary>
        /// Gets the number of input pins of a reader.
        /// </summary>
        /// <returns>The number of input pins of a reader</returns>
        public int GetNumberInputPins()
        {
            // Upper bound for GetInputPinIsHigh, whose pin numbers run from 1 to this value; it is
            // 2 unless changed.
            return local_numberInputPins;
        }
        #endregion
        #region Function: GetNumberOutputPins
        /// <summary>
        /// Gets the number of output pins of a reader.
        /// </summary>
        /// <returns>The number of output pins of a reader</returns>
        public int GetNumberOutputPins()
        {
            // Bounds SetOutputPinHigh and also the antenna range in AntennaSelected(int), which
            // allows 1 to 2 to the power of this value. With the default of 4 that is 16 antennas.
            return local_numberOutputPins;
        }
        #endregion
        #region Function: AsynchronousException
        /// <summary>
        /// Gets the last reader error that occurred in an asynchronous method.
        /// </summary>
        /// <returns>The last reader error that occurred in an asynchronous method</returns>
        public Exception AsynchronousException()
        {
            // Until a worker stores a failure, this returns the placeholder exception created with
            // the field. Reading it does not clear it, so after an AsynchronousExceptionEvent the
            // newest failure stays here until another one replaces it.
            return _AsynchronousException;
        }
        #endregion
        #region Function: ReaderSerialNumber
        /// <summary>
        /// Gets the reader serial number.
        /// </summary>
        /// <returns>Serial number of the reader that has been used to create this interface</returns>
        public string ReaderSerialNumber()
        {
            // Returns "unknown" unless the serial number field was assigned; this method does not
            // read it from the reader.
            return local_Serialnumber;
        }
        #endregion
        #region Function: ReaderDirectSend
        /// <summary>
        /// Sends a string to the reader.
        /// </summary>
        /// <param name="toSend">String to send to reader</param>
        public void ReaderDirectSend(string toSend)
        {
            // The null check runs before the mutex is taken, so a bad argument never ties up the
            // reader.
            if (toSend == null)
            {
                throw new ArgumentNullException("toSend", "ReaderDirectSend(string): String to send to reader was null");
            }
            // Waits at most 50 ms. A continuous worker holds the mutex for its whole loop, so raw
            // sends are refused while one is active. On a thread that already owns the mutex, this
            // acquire succeeds at once because the mutex is re-entrant.
            if (!local_mutex.WaitOne(50))
            {
                throw new InvalidOperationException("ReaderDirectSend(): Reader is busy");
            }
            try
            {
                // The string goes out unchanged and no answer is read here; the caller pairs this
                // with ReaderDirectRead.
                local_devicehandle.sendRequest(toSend);
                // Drops any lines still buffered from an earlier answer by setting the counter
                // back to -1, so the next ReaderDirectRead fetches the answer to this request
                // rather than stale lines.
                _directAnswerCounter = -1;
            }
            catch (ObjectDisposedException e)
            {
                // A disposed connection also closes the mutex, which makes later calls on this
                // object fail at their WaitOne. The finally block's release attempt then throws,
                // and its empty catch swallows that.
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                // The mutex is released before rethrowing. The release in finally is wrapped in
                // try/catch, so a second attempt that fails there cannot replace the exception
                // thrown here.
                local_mutex.ReleaseMutex();
                throw new InvalidOperationException("ReaderDirectSend(): Sending failed", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: ReaderDirectRead
        /// <summary>
        /// Reads a string from the reader.
        /// </summary>
        /// <returns>A string read from the reader</returns>
        public string ReaderDirectRead()
        {
            // A negative counter means no answer is buffered, as after ReaderDirectSend or at
            // start, so a new answer must come from the reader.
            if (_directAnswerCounter < 0)
            {
                if (!local_mutex.WaitOne(50))
                {
                    throw new InvalidOperationException("ReaderDirectRead(): Reader is busy");
                }
                try
                {
                    // The whole multi-line answer is kept in _directAnswer, so the following calls
                    // can hand out its remaining lines without talking to the reader.
                    _directAnswer = local_devicehandle.readAnswer();
                    if (_directAnswer.answerstrings.Count > 0)
                    {
                        _directAnswerCounter = 1;
                        return _directAnswer.answerstrings[0];
                    }
                    // This TimeoutException is raised inside the try, so the general catch below
                    // wraps it. Callers therefore receive an InvalidOperationException whose inner
                    // exception is the timeout.
                    throw new TimeoutException("ReaderDirectRead(): currently, no further answers available from reader");
                }
                catch (ObjectDisposedException e)
                {
                    try { local_mutex.Close(); }
                    catch { }
                    throw new ObjectDisposedException("Communication interface", e);
            }
                catch (Exception ex)
                {
                    local_mutex.ReleaseMutex();
                    throw new InvalidOperationException("ReaderDirectRead(): Reading failed", ex);
                }
                finally
                {
                    try { local_mutex.ReleaseMutex(); }
                    catch { }
                }
            }
            else
            {
                // Buffered lines are served without taking the mutex or touching the connection,
                // so this branch never reports busy.
                if (_directAnswerCounter < _directAnswer.answerstrings.Count)
                {
                    _directAnswerCounter++;
                    return _directAnswer.answerstrings[_directAnswerCounter - 1];
                }
                // All buffered lines are used up, so the same fetch as the first branch runs: take
                // the mutex, read a fresh answer, return its first line.
                if (!local_mutex.WaitOne(50))
                {
                    throw new InvalidOperationException("ReaderDirectRead(): Reader is busy");
                }
                try
                {
                    _directAnswer = local_devicehandle.readAnswer();
                    if (_directAnswer.answerstrings.Count > 0)
                    {
                        _directAnswerCounter = 1;
                        return _directAnswer.answerstrings[0];
                    }
                    // An empty fresh answer leaves the counter at its old value, which is not
                    // below the new count of 0, so the next call asks the reader again.
                    throw new TimeoutException("ReaderDirectRead(): currently, no further answers available from reader");
                }
                catch (ObjectDisposedException e)
                {
                    try { local_mutex.Close(); }
                    catch { }
                    throw new ObjectDisposedException("Communication interface", e);
                }
                catch (Exception ex)
                {
                    local_mutex.ReleaseMutex();
                    throw new InvalidOperationException("ReaderDirectRead(): Reading failed", ex);
                }
                finally
                {
                    try { local_mutex.ReleaseMutex(); }
                    catch { }
                }
            }
        }
        #endregion
        #region Function: RFFieldEnabled
        /// <summary>
        /// Gets the state of automatic RF field shut down.
        /// </summary>
        /// <returns>true if RF field to tags will automatically by switched off after reader command has been executed</returns>
        public bool RFFieldEnabled()
        {
            // Only reports the flag; the field's real state is not read from the reader.
            return _RF_Flag;
        }
        #endregion
        #region Function: RFFieldEnabled
        /// <summary>
        /// Sets the state of automatic RF field shut down.
        /// </summary>
        /// <param name="setting">New state of RFFieldEnabled flag</param>
        /// <returns>State of automatic RF field shut down</returns>
        public bool RFFieldEnabled(bool setting)
        {
            // The field was left off by the last command, so switching the flag back on sets the
            // last tag type again, which switches the field on.
            if (setting && !_RF_Flag)
            {
                // The mutex is taken only for the change from off to on, the one case that sends
                // commands. Every other change just stores the flag.
                if (!local_mutex.WaitOne(50))
                {
                    throw new InvalidOperationException("RFFieldEnabled(bool): Reader is busy");
                }
                try
                {
                    // If this throws, the finally still releases the mutex and the assignment
                    // below is skipped, so _RF_Flag keeps its old false value.
                    this._SetTagType(this.local_lastTagType);
                }
                finally
                {
                    local_mutex.ReleaseMutex();
                }
            }
            // Turning the flag off sends nothing now. Each later tag command ends with an SRI OFF
            // step while the flag is false.
            _RF_Flag = setting;
            return _RF_Flag;
        }
        #endregion
        #region Function: IsBusy
        /// <summary>
        /// Checks whether a port is busy.
        /// </summary>
        /// <returns>true if port is busy</returns>
        public bool IsBusy()
        {
            // A zero-timeout probe: success means nobody held the mutex, and it is handed back at
            // once. The result is only a snapshot. A thread that already owns the mutex gets
            // false, because the mutex is re-entrant for its owner.
            if (local_mutex.WaitOne(0))
            {
                local_mutex.ReleaseMutex();
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion
        #region Function: AntennaSelected
        /// <summary>
        /// Gets the number of the currently used antenna.
        /// </summary>
        /// <returns>number of the currently used antenna</returns>
        public int AntennaSelected()
        {
            // Returns the stored number, which is 1 unless a successful AntennaSelected(int)
            // changed it; the pins are not read back.
            return local_currentAntenna;
        }
        #endregion
        #region Function: AntennaSelected
        /// <summary>
        /// Sets the antenna to use as new default antenna and selects it.
        /// </summary>
        /// <param name="setting">New default antenna (1 - 2^GetNumberOutputPins()) </param>
        /// <returns>The selected antenna</returns>
        public int AntennaSelected(int setting)
        {
            Answer currentAnswer;
            // The upper bound is 2 to the power of local_numberOutputPins, rounded because
            // Math.Pow returns a double. With 4 output pins, settings 1 to 16 pass.
            if (setting > Math.Round(Math.Pow(2, local_numberOutputPins)) || setting < 1)
                throw new ArgumentOutOfRangeException("setting", "AntennaSelected(int): Please choose an antenna between 1 and " + Math.Round(Math.Pow(2, local_numberOutputPins)));
            // With no output pins the bound is 2 to the power 0, which is 1, so only setting 1
            // reaches this line. It then returns the current antenna without sending anything or
            // storing the setting.
            if (local_numberOutputPins == 0)
                return local_currentAntenna;
            if (!local_mutex.WaitOne(50))
            {
                throw new InvalidOperationException("AntennaSelected(int): Reader is busy");
            }
            try
            {
                // The antenna number becomes a zero-based index whose bits drive the pins, lowest
                // bit first. Example: setting 6 gives 5, binary 0101, so pin 00 goes HI, 01 LOW,
                // 02 HI and 03 LOW.
                int pinSetter = setting;
                pinSetter--;
                // Each pin command must be answered by exactly one line starting with OK! before
                // the next pin is sent. A failure stops partway: the pins already written stay
                // changed, while local_currentAntenna keeps its old value.
                local_devicehandle.sendRequest(((pinSetter % 2 > 0) ? "WOP 00 HI" : "WOP 00 LOW"));
                currentAnswer = local_devicehandle.readAnswer();
                if (currentAnswer.answerstrings.Count != 1 || !currentAnswer.answerstrings[0].StartsWith("OK!"))
                    throw new InvalidOperationException("Setting antenna failed");
                // Halving moves the next bit into the lowest place for pin 01. The same step
                // repeats for pins 02 and 03, so four pin commands go out in all.
                pinSetter = pinSetter / 2;
                local_devicehandle.sendRequest(((pinSetter % 2 > 0) ? "WOP 01 HI" : "WOP 01 LOW"));
                currentAnswer = local_devicehandle.readAnswer();
                if (currentAnswer.answerstrings.Count != 1 || !currentAnswer.answerstrings[0].StartsWith("OK!"))
                    throw new InvalidOperationException("Setting antenna failed");
                pinSetter = pinSetter / 2;
                local_devicehandle.sendRequest(((pinSetter % 2 > 0) ? "WOP 02 HI" : "WOP 02 LOW"));
                currentAnswer = local_devicehandle.readAnswer();
                if (currentAnswer.answerstrings.Count != 1 || !currentAnswer.answerstrings[0].StartsWith("OK!"))
                    throw new InvalidOperationException("Setting antenna failed");
                pinSetter = pinSetter / 2;
                local_devicehandle.sendRequest(((pinSetter % 2 > 0) ? "WOP 03 HI" : "WOP 03 LOW"));
                currentAnswer = local_devicehandle.readAnswer();
                if (currentAnswer.answerstrings.Count != 1 || !currentAnswer.answerstrings[0].StartsWith("OK!"))
                    throw new InvalidOperationException("Setting antenna failed");
                pinSetter = pinSetter / 2;
                // Stored only after all four pin commands were confirmed, so the field never names
                // an antenna whose pins were left half set.
                local_currentAntenna = setting;
                return local_currentAntenna;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                // The pin-check failures above are wrapped here, so a caller sees the
                // communication-error message with the specific failure as its inner exception.
                local_mutex.ReleaseMutex();
                throw new InvalidOperationException("AntennaSelected(int): Reader / computer communication error", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: SetOutputPinHigh
        /// <summary>
        /// Sets an output pin of the reader to high or low.
        /// </summary>
        /// <param name="pinNo">Number of the pin (1 - GetNumberOutputPins())</param>
        /// <param name="isHigh">Setting to the pin (true => high)</param>
        public void SetOutputPinHigh(int pinNo, bool isHigh)
        {
            // Pins are numbered from 1 for callers and from 0 on the wire. When the reader has no
            // output pins, every pinNo fails and the message says so.
            if (pinNo < 1 || pinNo > local_numberOutputPins)
                throw new ArgumentOutOfRangeException("pinNo", local_numberOutputPins > 0 ? "SetOutputPinHigh(int,bool): pinNo should be between 1 and " + local_numberOutputPins : "SetOutputPinHigh(int,bool): reader has no output pins to set!");
            if (!local_mutex.WaitOne(50))
            {
                throw new InvalidOperationException("SetOutputPinHigh(int, bool): Reader is busy");
            }
            try
            {
                // The zero-based pin is padded to two digits: pinNo 3 with isHigh true sends "WOP
                // 02 HI", and with false sends "WOP 02 LOW".
                local_devicehandle.sendRequest("WOP " + ((pinNo - 1).ToString("d2")) + (isHigh ? " HI" : " LOW"));
                Answer currentAnswer = local_devicehandle.readAnswer();
                // Success is exactly one answer line beginning with OK!. Anything else ends up as
                // the wrapped communication error below.
                if (currentAnswer.answerstrings.Count != 1 || !currentAnswer.answerstrings[0].StartsWith("OK!"))
                    throw new InvalidOperationException("Setting output pin failed");
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                throw new InvalidOperationException("SetOutputPinHigh(int, bool): Reader / computer communication error", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: GetInputPinIsHigh
        /// <summary>
        /// Reads the value of an input pin.
        /// </summary>
        /// <param name="pinNo">Number of the pin (1 - GetNumberInputPins()) </param>
        /// <returns>The level of a pin read (true => high)</returns>
        public bool GetInputPinIsHigh(int pinNo)
        {
            // The same 1-based range rule as the output pins, bounded by local_numberInputPins,
            // with a distinct message when the reader has none.
            if (pinNo < 1 || pinNo > local_numberInputPins)
                throw new ArgumentOutOfRangeException("pinNo", local_numberInputPins > 0 ? "GetInputPinIsHigh(int): pinNo should be between 1 and " + local_numberInputPins : "GetInputPinIsHigh(int): reader has no input pins");
            if (!local_mutex.WaitOne(50))
            {
                throw new InvalidOperationException("GetInputPinIsHigh(int): Reader is busy");
            }
            try
            {
                // pinNo 1 sends "RIP 00", and pinNo 2 sends "RIP 01".
                local_devicehandle.sendRequest("RIP " + ((pinNo - 1).ToString("d2")));
                Answer currentanswer = local_devicehandle.readAnswer();
                // The answer must be a single line whose prefix decides the level. A line starting
                // with neither HI nor LOW counts as a failure.
                if (currentanswer.answerstrings.Count != 1)
                    throw new InvalidOperationException("Reading input pin failed");
                if (currentanswer.answerstrings[0].StartsWith("HI"))
                    return true;
                if (currentanswer.answerstrings[0].StartsWith("LOW"))
                    return false;
                throw new InvalidOperationException("Reading input pin failed");
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                throw new InvalidOperationException("GetInputPinIsHigh(int): Reader / computer communication error", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: TagTypeSupported
        /// <summary>
        /// Checks whether a certain tag type is supported by this reader.
        /// </summary>
        /// <param name="tagType">Tag type to test</param>
        /// <returns>true if the tag type is supported</returns>
        public bool TagTypeSupported(TagType tagType)
        {
            // Accepts exactly the two ISO15693 types, the same two cases that _SetTagType can
            // configure; every other value gives false.
            if (tagType == TagType.ISO15693ASK10 || tagType == TagType.ISO15693ASK100)
                return true;
            return false;
        }
        #endregion

        #region Function: Close
        /// <summary>
        /// Close the reader connection immediately.
        /// </summary>
        public void Close()
        {
            // If the mutex is held, a continuous job may be running, so every cancel flag is
            // cleared first so its worker leaves its loop; a successful probe is released at once.
            if (!local_mutex.WaitOne(0))
            {
                // Each cancel clears its flag and then waits up to 200 ms for the mutex, so these
                // six calls can take about 1.2 s when a worker is slow to stop.
                CancelContinuousTagIdRead();
                CancelContinuousLockAfi();
                CancelContinuousLockTagBlock();
                CancelContinuousReadData();
                CancelContinuousWriteAfi();
                CancelContinuousWriteData();
            }
            else
            {
                local_mutex.ReleaseMutex();
            }
            // After the cancels only 10 ms are allowed. If a worker still holds the mutex, Close
            // throws and the connection stays open.
            if (!local_mutex.WaitOne(10))
            {
                throw new InvalidOperationException("Close(): Reader is busy");
            }
            try
            {
                // A reset is sent before the connection closes; when a step fails, the connection
                // and the mutex are still let go.
                local_devicehandle.sendRequest("RST");
                local_devicehandle.CloseConnection();
                // Releasing before closing gives up this thread's ownership. Once the mutex is
                // closed, every later method on this object fails at its WaitOne.
                local_mutex.ReleaseMutex();
                local_mutex.Close();
            }
            catch
            {
                try { local_devicehandle.CloseConnection(); } catch { }
                try { local_mutex.ReleaseMutex(); local_mutex.Close(); } catch { }
            }
        }
        #endregion
        #region Function: Dispose
        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) does all the work. A Close before Dispose only makes Dispose's steps
            // fail inside its empty catches.
            Dispose(true);
        }
        #endregion
        #region Function: Dispose(bool disposing)
        /// <summary>
        /// Cancels running asynchronous tasks, resets the reader, closes the connection
        /// and releases the mutex. The cleanup is done only once.
        /// </summary>
        internal void Dispose(bool disposing)
        {
            ///Be careful, don't call dispose twice.
            if (!this.isDisposed)
            {
                ///Dispose managed resources.
                bool owned = false;
                try
                {
                    // Same probe as Close: a mutex that cannot be taken at once is read as a
                    // running job, and every continuous loop is told to stop.
                    if (!local_mutex.WaitOne(0))
                    {
                        CancelContinuousTagIdRead();
                        CancelContinuousLockAfi();
                        CancelContinuousLockTagBlock();
                        CancelContinuousReadData();
                        CancelContinuousWriteAfi();
                        CancelContinuousWriteData();
                    }
                    else
                    {
                        local_mutex.ReleaseMutex();
                    }
                    // Waits up to 2 s, far longer than Close's 10 ms. The reset and
                    // CloseConnection below are sent whether or not the wait succeeded; owned only
                    // decides the release in the second try.
                    owned = local_mutex.WaitOne(2000);
                    // If the mutex was already closed, a WaitOne above throws, the empty catch
                    // skips the reset and close, and the second try still runs.
                    local_devicehandle.sendRequest("RST");
                    local_devicehandle.CloseConnection();
                }
                catch
                {
                }
                try
                {
                    // Only what this call took is released; a mutex already closed (by Close or
                    // a failed constructor) is not released again.
                    if (owned)
                    {
                        local_mutex.ReleaseMutex();
                    }
                    // Closed whether or not it was owned, so no later call on this object can take
                    // it.
                    local_mutex.Close();
                }
                catch { }
            }
            // Set outside the if, so the flag is true after every call, first or repeated.
            isDisposed = true;
        }
        #endregion

        #region Function: LockTagBlock
        /// <summary>
        /// Write protect a block on a tag.
        /// </summary>
        /// <param name="block">Number of the block (0 - 255)</param>
        /// <param name="tag">Tag on which to lock the block</param>
        public void LockTagBlock(int block, RfidTag tag)
        {
            // Every early exit raises BlockLockCompletedEvent before throwing, so a listener
            // waiting for completion hears about failures that happen before any command is sent.
            if (tag == null)
            {
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("tag", "LockTagBlock(int, RfidTag): No tag was passed!");
            }
            if (block < 0)
            {
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("block", "LockTagBlock(int, RfidTag): Block number cannot be negative");
            }
            // The block goes out as two hex digits, which is why 255 is the limit: block 255
            // becomes "FF", and block 10 becomes "0A".
            if (block > 255)
            {
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("block", "LockTagBlock(int, RfidTag): Block number cannot be larger than 255");
            }
            // 50 ms is the wait used by every command method here. A continuous worker holding the
            // mutex makes this call fail as busy.
            if (!local_mutex.WaitOne(50))
            {
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockTagBlock(int, RfidTag): Port is busy!");
            }
            try
            {
                // The tag type is set when it differs from the last one configured, or when the
                // field was left off. Otherwise the reader is already set up and no extra commands
                // go out.
                if ((!this._RF_Flag) || (tag._Type != this.local_lastTagType))
                {
                    this._SetTagType(tag._Type);
                }
                // The prefix depends on the tag id's fourth character: "7" selects "6222",
                // anything else "2222". The command is prefix, tag id, two-digit block and " CRC".
                // An id shorter than four characters makes Substring throw, which surfaces as the
                // wrapped communication error.
                local_devicehandle.sendRequest("WRQ " + (tag._TagID.Substring(3, 1) == "7" ? "6222" : "2222") + tag._TagID + block.ToString("X2") + " CRC");
                Answer currentanswer = local_devicehandle.readAnswer();
                // Success is exactly four lines: TDT, a data line containing 0078F0, COK and NCL.
                // Each is tested with Contains, so extra text around the markers is accepted.
                if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].Contains("0078F0") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                {
                    if (BlockLockedEvent != null) { BlockLockedEvent(this, new EventArgs()); }
                }
                else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                {
                    // A single TNR line means no tag answered the addressed command.
                    throw new InvalidOperationException("LockTagBlock(int, RfidTag): No tag found!");
                }
                else if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT"))
                {
                    // Reached only when four lines start with TDT but one of the later checks
                    // failed, so one of these three always throws. They are tested in order: data
                    // line, then COK, then NCL.
                    if (!currentanswer.answerstrings[1].Contains("0078F0"))
                    {
                        // The data line starts with the response flags; the second byte is the
                        // ISO 15693 error code from the tag.
                        throw new InvalidOperationException("LockTagBlock(int, RfidTag): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                    }
                    else if (!currentanswer.answerstrings[2].Contains("COK"))
                    {
                        throw new InvalidOperationException("LockTagBlock(int, RfidTag): CRC error detected!");
                    }
                    else if (!currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        throw new InvalidOperationException("LockTagBlock(int, RfidTag): Tag collision detected!");
                    }
                }
                else
                {
                    // Any other answer shape, such as two or five lines, counts as a failed lock.
                    throw new InvalidOperationException("LockTagBlock(int, RfidTag): Locking block failed");
                }
                // With the flag off, the field is switched off after the command. A missing OK!
                // here fails the whole call, even though the lock itself already succeeded.
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("LockTagBlock(int, RfidTag): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockTagBlock(int, RfidTag): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                // The finally raises the completed event on every path once the mutex was taken,
                // success included, so listeners can always pair it with the call.
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: LockTagBlock
        /// <summary>
        /// Write protect a block on the inventoried tags (shoud only be used with addressed mode or one tag in field).
        /// </summary>
        /// <param name="block">Number of the block (0 - 255)</param>
        public void LockTagBlock(int block)
        {
            // The same validation as the addressed overload, minus the tag check; each failure
            // still raises BlockLockCompletedEvent first.
            if (block < 0)
            {
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("block", "LockTagBlock(int): Block number cannot be negative");
            }
            if (block > 255)
            {
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("block", "LockTagBlock(int): Block number cannot be larger than 255");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockTagBlock(int): Port is busy!");
            }
            try
            {
                // With no tag argument there is nothing to compare, so the type is set again only
                // when the field was left off, reusing local_lastTagType.
                if (!this._RF_Flag)
                {
                    this._SetTagType(this.local_lastTagType);
                }
                // "0222" carries no tag id, so whichever tag answers is locked; block 5 sends "WRQ
                // 022205 CRC".
                local_devicehandle.sendRequest("WRQ 0222" + block.ToString("X2") + " CRC");
                Answer currentanswer = local_devicehandle.readAnswer();
                if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].Contains("0078F0") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                {
                    if (BlockLockedEvent != null) { BlockLockedEvent(this, new EventArgs()); }
                }
                else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                {
                    throw new InvalidOperationException("LockTagBlock(int): No tag found!");
                }
                else if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT"))
                {
                    if (!currentanswer.answerstrings[1].Contains("0078F0"))
                    {
                        throw new InvalidOperationException("LockTagBlock(int): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                    }
                    else if (!currentanswer.answerstrings[2].Contains("COK"))
                    {
                        throw new InvalidOperationException("LockTagBlock(int): CRC error detected!");
                    }
                    else if (!currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        throw new InvalidOperationException("LockTagBlock(int): Tag collision detected!");
                    }
                }
                else
                {
                    throw new InvalidOperationException("LockTagBlock(int): Locking block failed");
                }

                // Runs only after the lock succeeded, so an error switching the field off still
                // reports the whole call as failed.
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("LockTagBlock(int): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockTagBlock(int): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: LockTagBlocksContinuously
        /// <summary>
        /// Continuousely write protect blocks on an arbitrary amount of tags.
        /// </summary>
        /// <param name="block">Number of the block (0 - 255)</param>
        public void LockTagBlocksContinuously(int block)
        {
            // Argument and busy failures raise BlockLockCompletedEvent, the same event the worker
            // raises when it finishes, so listeners get one signal for either outcome.
            if (block < 0)
            {
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("block", "LockTagBlocksContinuously(int): Block number cannot be negative");
            }
            if (block > 255)
            {
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("block", "LockTagBlockContinuously(int): Block number cannot be larger than 255");
            }
            // The mutex is held here only while the worker is created. The worker's own hold
            // begins after this method returns.
            if (!local_mutex.WaitOne(50))
            {
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockTagBlocksContinuously(int): Port is busy!");
            }
            try
            {
                // The worker copies this into a local when it starts, so the block stays fixed for
                // the life of that worker.
                _lockBlock = block;
                // The flag is set before the worker starts, so a cancel made right after this call
                // is not lost.
                this._continueLockBlock = true;
                // Each call creates a new thread and overwrites the stored reference. IsBackground
                // lets the process exit without waiting for the thread.
                _AsyncLockBlock = new Thread(_AsyncLockBlockMethod);
                _AsyncLockBlock.IsBackground = true;
                _AsyncLockBlock.Start();
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockTagBlocksContinuously(int): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                // Releasing here lets the worker's own 50 ms wait succeed. Ownership belongs to a
                // thread, so the worker cannot inherit this hold. If it fails to get the mutex, it
                // reports "Reader was busy" through AsynchronousExceptionEvent rather than to this
                // caller.
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: CancelContinuousLockTagBlock
        /// <summary>
        /// Cancels LockTagBlockContinuously.
        /// </summary>
        public void CancelContinuousLockTagBlock()
        {
            // The worker tests this flag only after a round, so the lock command in flight still
            // completes before the loop ends.
            this._continueLockBlock = false;
            // Waiting up to 200 ms gives the worker time to finish and release. No result is
            // returned, so callers cannot tell whether it stopped. On a thread that already owns
            // the mutex, the wait succeeds at once.
            if (this.local_mutex.WaitOne(200))
            {
                this.local_mutex.ReleaseMutex();
            }
        }
        #endregion
        #region Function: ReadSingleTagId
        /// <summary>
        /// Read one tag with given tag type and AFI.
        /// </summary>
        /// <param name="tagType">Tag type to read</param>
        /// <param name="afi">Application family identifier to search for</param>
        public void ReadSingleTagId(TagType tagType, byte afi)
        {
            // Busy still raises TagIdReadCompletedEvent, so a listener gets a completion for every
            // call, whether or not anything was sent.
            if (!local_mutex.WaitOne(50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadSingleTagId(TagType, byte): Port is busy!");
            }
            try
            {
                // A change of tag type, or a field left off, requires reconfiguration. The same
                // type with the field on skips it.
                if (tagType != this.local_lastTagType || !_RF_Flag)
                {
                    this._SetTagType(tagType);
                }
                // afi prints as two hex digits: 0x3F sends "INV SSL AFI 3F".
                local_devicehandle.sendRequest("INV SSL AFI " + afi.ToString("X2"));
                Answer currentanswer = local_devicehandle.readAnswer();
                for (int i = 0; i < currentanswer.answerstrings.Count - 1; i++)
                {
                    // A three-character line aborts the read only when _getErrorString has a
                    // message for it. Other lines, of any length, are stored as tag ids.
                    if (currentanswer.answerstrings[i].Length==3 && _getErrorString(currentanswer.answerstrings[i]).Length > 0)
                    {
                        throw new InvalidOperationException("ReadSingleTagId(TagType, byte): " + _getErrorString(currentanswer.answerstrings[i]));
                    }
                    // The tag keeps the requested type and the raw line as its id, and the AFI
                    // searched for is recorded on it.
                    RfidTag newTag = new RfidTag(tagType);
                    newTag.TagId = currentanswer.answerstrings[i];
                    newTag.Afi = afi;
                    // Each tag is queued before TagIdReadEvent fires, so a handler can fetch it at
                    // once with FetchNextTag.
                    lock (_TagQueue) { _TagQueue.Enqueue(newTag); }
                    if (TagIdReadEvent != null)
                    {
                        TagIdReadEvent(this, new EventArgs());
                    }
                }
                // InventoryCompletedEvent follows the last tag and comes before the RF-off step,
                // so it fires even when switching the field off then fails.
                if (InventoryCompletedEvent != null)
                {
                    InventoryCompletedEvent(this, new EventArgs());
                }
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("ReadSingleTagId(TagType, byte): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadSingleTagId(TagType, byte): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: ReadSingleTagId
        /// <summary>
        /// Read one tag without any AFI.
        /// </summary>
        /// <param name="tagType">Tag type to read</param>
        public void ReadSingleTagId(TagType tagType)
        {
            if (!local_mutex.WaitOne(50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadSingleTagId(TagType): Port is busy!");
            }
            try
            {
                if (tagType != this.local_lastTagType || !_RF_Flag)
                {
                    this._SetTagType(tagType);
                }
                // Without an AFI the command is just "INV SSL", and the queued tags keep whatever
                // Afi RfidTag gives them when created.
                local_devicehandle.sendRequest("INV SSL");
                Answer currentanswer = local_devicehandle.readAnswer();
                // Same line handling as the AFI overload: the last line is again left out, and
                // short lines with known codes abort.
                for (int i = 0; i < currentanswer.answerstrings.Count - 1; i++)
                {
                    if (currentanswer.answerstrings[i].Length == 3 && _getErrorString(currentanswer.answerstrings[i]).Length > 0)
                    {
                        throw new InvalidOperationException("ReadSingleTagId(TagType): " + _getErrorString(currentanswer.answerstrings[i]));
                    }
                    RfidTag newTag = new RfidTag(tagType);
                    newTag.TagId = currentanswer.answerstrings[i];
                    lock (_TagQueue) { _TagQueue.Enqueue(newTag); }
                    if (TagIdReadEvent != null)
                    {
                        TagIdReadEvent(this, new EventArgs());
                    }
                }
                // Raised after all lines are queued, before the field is switched off.
                if (InventoryCompletedEvent != null)
                {
                    InventoryCompletedEvent(this, new EventArgs());
                }
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("ReadSingleTagId(TagType): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadSingleTagId(TagType): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: ReadTagIdsContinuously
        /// <summary>
        /// Starts an asynchronous task that continueously inventories tags. This method has to be called before any other reader action can be performed. To stop this asynchronous task method CancelConiuousTagIdRead() must be called.
        /// </summary>
        /// <param name="tagType">Tag types to read.</param>
        /// <param name="afi">Application family identifier of tags to read</param>
        public void ReadTagIdsContinuously(TagType tagType, byte afi)
        {
            // This call only starts _AsyncIDReaderMethod. Tag events come from that worker thread,
            // not from the caller's thread.
            if (!local_mutex.WaitOne(50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadTagIdsContinuously(TagType, byte): Port is busy!");
            }
            try
            {
                // These fields select the worker's INV command and whether it loops. Here SSL, ONT
                // and the AFI filter are all on, and _CNR keeps the worker running. With afi 0x01
                // the worker repeats "INV SSL ONT AFI 01" until CancelContinuousTagIdRead.
                _AFIFlag = true;
                _SSL = true;
                _ONT = true;
                _CNR = true;
                _AFIvalue = afi;
                _TagType = tagType;
                // A new worker is created for each call, and the previous thread reference, if
                // any, is overwritten.
                _AsyncRead = new Thread(_AsyncIDReaderMethod);
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
                // Returning inside try still runs finally, which releases the mutex so the worker
                // can take it.
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadTagIdsContinuously(TagType, byte): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: ReadTagIdsContinuously
        /// <summary>
        /// Starts an asynchronous task that continueously inventories tags. This method has to be called before any other reader action can be performed. To stop this asynchronous task method CancelConiuousTagIdRead() must be called.
        /// </summary>
        /// <param name="tagType">Tag types to read.</param>
        public void ReadTagIdsContinuously(TagType tagType)
        {
            if (!local_mutex.WaitOne(50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadTagIdsContinuously(TagType): Port is busy!");
            }
            try
            {
                // AFI filter off, so the worker sends "INV SSL ONT " every round, and queued tags
                // get Afi 0.
                _AFIFlag = false;
                _AFIvalue = 0;
                _TagType = tagType;
                _SSL = true;
                _ONT = true;
                _CNR = true;
                _AsyncRead = new Thread(_AsyncIDReaderMethod);
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadTagIdsContinuously(TagType): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: ReadUniqueTagIds
        /// <summary>
        /// Read tags with given tag type and AFI that have a unique tag id.
        /// </summary>
        /// <param name="tagType">Tag type to read</param>
        /// <param name="afi">Application family identifier to search for</param>
        public void ReadUniqueTagIds(TagType tagType, byte afi)
        {
            if (!local_mutex.WaitOne(50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIds(TagType, byte): Port is busy!");
            }
            try
            {
                // All three options are off and _CNR is false, so the worker runs one round only.
                // With afi 0x10 it sends "INV AFI 10" once and then finishes.
                _AFIFlag = true;
                _AFIvalue = afi;
                _TagType = tagType;
                _SSL = false;
                _ONT = false;
                _CNR = false;
                _AsyncRead = new Thread(_AsyncIDReaderMethod);
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIds(TagType, byte): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: ReadUniqueTagIds
        /// <summary>
        /// Read tags with given tag type that have a unique tag id.
        /// </summary>
        /// <param name="tagType">Tag type to read</param>
        public void ReadUniqueTagIds(TagType tagType)
        {
            if (!local_mutex.WaitOne(50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIds(TagType): Port is busy!");
            }
            try
            {
                // No options at all: the worker sends "INV " a single time and raises
                // TagIdReadCompletedEvent afterwards.
                _AFIFlag = false;
                _AFIvalue = 0;
                _TagType = tagType;
                _SSL = false;
                _ONT = false;
                _CNR = false;
                _AsyncRead = new Thread(_AsyncIDReaderMethod);
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIds(TagType): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: ReadUniqueTagIdsRepeatedly
        /// <summary>
        /// Read unique tag ids with given tag type and afi repeatedly until no further unique tag ids are found, new client command overrides this method.
        /// </summary>
        /// <param name="tagType">Tag type to retrieve Unique Tag Ids from</param>
        /// <param name="afi">AFI of tags to be read</param>
        public void ReadUniqueTagIdsRepeatedly(TagType tagType, byte afi)
        {
            if (!local_mutex.WaitOne(50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIdsRepeatedly(TagType, byte): Port is busy!");
            }
            try
            {
                // Only _CNR is on, so the worker repeats "INV AFI xx" with the given byte. The
                // loop ends only when CancelContinuousTagIdRead, Close or Dispose clears its flag.
                _AFIFlag = true;
                _AFIvalue = afi;
                _TagType = tagType;
                _SSL = false;
                _ONT = false;
                _CNR = true;
                _AsyncRead = new Thread(_AsyncIDReaderMethod);
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIdsRepeatedly(TagType, byte): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: ReadUniqueTagIdsRepeatedly
        /// <summary>
        /// Read unique tag ids with given tag type repeatedly until no further unique tag ids are found, new client command overrides this method.
        /// </summary>
        /// <param name="tagType">Tag type to retrieve Unique Tag Ids from</param>
        public void ReadUniqueTagIdsRepeatedly(TagType tagType)
        {
            if(!local_mutex.WaitOne(50))
            {
                if(TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIdsRepeatedly(TagType): Port is busy!");
            }
            try
            {
                // The worker repeats a bare "INV " until its flag is cleared by a cancel.
                _AFIFlag = false;
                _AFIvalue = 0;
                _TagType = tagType;
                _SSL = false;
                _ONT = false;
                _CNR = true;
                _AsyncRead = new Thread(_AsyncIDReaderMethod);
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIdsRepeatedly(TagType): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: ReadUniqueTagIdsContinuously
        /// <summary>
        /// Starts an asynchronous task that continueously inventories tags. This method needs to be called before any other reader action can be performed. To stop the asynchronous task method CancelContinuousTagIdRead() needs to be called.
        /// </summary>
        /// <param name="tagType">Tag type to retrieve Unique Tag Ids from.</param>
        /// <param name="afi">Application family identifier of tags to read</param>
        public void ReadUniqueTagIdsContinuously(TagType tagType, byte afi)
        {
            if (!local_mutex.WaitOne(50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIdsContinuously(TagType, byte): Port is busy!");
            }
            try
            {
                // ONT on and SSL off: the worker repeats "INV ONT AFI xx" until cancelled. This
                // differs from the Repeatedly variant only by ONT.
                _AFIFlag = true;
                _AFIvalue = afi;
                _TagType = tagType;
                _SSL = false;
                _ONT = true;
                _CNR = true;
                _AsyncRead = new Thread(_AsyncIDReaderMethod);
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIdsContinuously(TagType, byte): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: ReadUniqueTagIdsContinuously
        /// <summary>
        /// Starts an asynchronous task that continueously inventories tags. This method needs to be called before any other reader action can be performed. To stop the asynchronous task method CancelContinuousTagIdRead() needs to be called.
        /// </summary>
        /// <param name="tagType">Tag type to retrieve Unique Tag Ids from.</param>
        public void ReadUniqueTagIdsContinuously(TagType tagType)
        {
            if (!local_mutex.WaitOne(50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIdsContinuously(TagType): Port is busy!");
            }
            try
            {
                // The worker repeats "INV ONT " until cancelled, and the tags are queued with Afi
                // 0.
                _AFIFlag = false;
                _AFIvalue = 0;
                _TagType = tagType;
                _SSL = false;
                _ONT = true;
                _CNR = true;
                _AsyncRead = new Thread(_AsyncIDReaderMethod);
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadUniqueTagIdsContinuously(TagType): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: ReadTagIdsRepeatedly
        /// <summary>
        /// Read tag ids and tag types until no further tags are found.
        /// </summary>
        /// <param name="tagType">Tag type to inventorise tags from</param>
        /// <param name="afi">Application family identifier to search for</param>
        public void ReadTagIdsRepeatedly(TagType tagType, byte afi)
        {
            if (!local_mutex.WaitOne(50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadTagIdsRepeatedly(TagType, byte): Port is busy!");
            }
            try
            {
                // SSL on and ONT off: the worker repeats "INV SSL AFI xx" until cancelled, queuing
                // tags with the given AFI.
                _AFIFlag = true;
                _AFIvalue = afi;
                _TagType = tagType;
                _SSL = true;
                _ONT = false;
                _CNR = true;
                _AsyncRead = new Thread(_AsyncIDReaderMethod);
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadTagIdsRepeatedly(TagType, byte): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: ReadTagIdsRepeatedly
        /// <summary>
        /// Read tag ids and tag types (without AFIs) until no further tags are found.
        /// </summary>
        /// <param name="tagType">Tag type to inventorise tags from</param>
        public void ReadTagIdsRepeatedly(TagType tagType)
        {
            if (!local_mutex.WaitOne(50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadTagIdsRepeatedly(TagType): Port is busy!");
            }
            try
            {
                // The worker repeats "INV SSL " until cancelled.
                _AFIFlag = false;
                _AFIvalue = 0;
                _TagType = tagType;
                _SSL = true;
                _ONT = false;
                _CNR = true;
                _AsyncRead = new Thread(_AsyncIDReaderMethod);
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadTagIdsRepeatedly(TagType): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: CancelContinuousTagIdRead
        /// <summary>
        /// Cancels the inventory process. Use this method when the asynchronous method ReadTagIdsContinuously() is used.
        /// </summary>
        public void CancelContinuousTagIdRead()
        {
            // _CNR is cleared too, so a worker that has not started yet runs one round only.
            _CNR = false;
            // The worker reads this only after a full INV round, so the round in progress still
            // queues its tags before the loop ends.
            _continueRead = false;
            // Allows up to 200 ms for the worker to finish its RF-off step and release. The method
            // returns either way, without reporting which happened.
            if (local_mutex.WaitOne(200))
            {
                local_mutex.ReleaseMutex();
            }
        }
        #endregion

        #region Function: ReadDataFromTag
        /// <summary>
        /// Read data blocks from one tag starting at a certain block. Up to 255 blocks can be read.
        /// </summary>
        /// <param name="tag">Tag object specifying the tag to read from</param>
        /// <param name="startBlock">Number of first block to read (0 - 255)</param>
        /// <param name="numberBlocks">Number of blocks to read starting at startBlock (1 - 255)</param>
        public void ReadDataFromTag(RfidTag tag, int startBlock, int numberBlocks)
        {
            // Every rejected argument raises ReadBlockCompletedEvent first, matching the event the
            // normal path raises from finally.
            if (tag == null)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("tag", "ReadDataFromTag(RfidTag, int, int): No tag was passed!");
            }
            if (startBlock < 0)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "ReadDataFromTag(RfidTag, int, int): Block number cannot be negative");
            }
            if (startBlock > 255)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "ReadDataFromTag(RfidTag, int, int): Block number cannot be > 255");
            }
            if (numberBlocks < 1)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("numberBlocks", "ReadDataFromTag(RfidTag, int, int): Number of Blocks to read must be at least 1!");
            }
            // Both the count and the end are bounded. startBlock 250 with 6 blocks reads 250 to
            // 255, while 7 blocks would need block 256 and are refused.
            if (numberBlocks > 255 || startBlock + numberBlocks > 256)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("numberBlocks", "ReadDataFromTag(RfidTag, int, int): Number of Blocks to read must be less than 256 and may not go past block 255!");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): Port is busy!");
            }
            try
            {
                // Configured as in the other addressed commands: only when the tag type changed or
                // the field was left off.
                if ((!this._RF_Flag) || (tag._Type != this.local_lastTagType))
                {
                    this._SetTagType(tag._Type);
                }
                Answer currentanswer;
                // Collects the hex of all blocks into one string, which is queued once at the end.
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < numberBlocks; i++)
                {
                    // Block numbers are sent in two hex digits; the checks above keep startBlock + i
                    // at 255 or below.
                    local_devicehandle.sendRequest("REQ 2220" + tag._TagID + (startBlock + i).ToString("X2") + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    // A good block answer is four lines: TDT, a data line beginning with "00", COK
                    // and NCL.
                    if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        // The data line is read as two leading characters, then the block's hex,
                        // then four trailing characters that are dropped. For a 14-character line,
                        // (14 - 6) / 2 = 4 bytes at positions 2 to 9 are checked. The parsed
                        // values are thrown away; the loop only rejects non-hex text.
                        for (int j = 0; j < (currentanswer.answerstrings[1].Length - 6) / 2; j++)
                        {
                            try
                            {
                                int.Parse(currentanswer.answerstrings[1].Substring(2 + 2 * j, 2), System.Globalization.NumberStyles.HexNumber);
                            }
                            catch
                            {
                                throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): Tag data contained non-hex characters!");
                            }

                        }
                        // Appends the slice that was just validated, so two 4-byte blocks yield a
                        // 16-character hex string.
                        builder.Append(currentanswer.answerstrings[1].Substring(2, currentanswer.answerstrings[1].Length - 6));
                    }
                    else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                    {
                        // TNR on any block aborts the whole range. Blocks read before it are
                        // dropped and nothing is queued.
                        throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): No tag found!");
                    }
                    else if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT"))
                    {
                        // Reached only when one of the three checks failed, because an answer that
                        // passed all of them matched the first branch.
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                        }
                        else if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): CRC error detected!");
                        }
                        else if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): Tag collision detected!");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): Reading data failed");
                    }
                }
                // One queue entry covers the whole range, and one ReadBlockEvent announces it;
                // FetchNextBlock returns it as a single hex string.
                lock (_BlockQueue) { _BlockQueue.Enqueue(builder.ToString()); }
                if (ReadBlockEvent != null)
                {
                    ReadBlockEvent(this, new EventArgs());
                }
                // The field is switched off after the data was queued. A failure here raises an
                // error even though the data is already in the queue.
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: ReadDataFromTag
        /// <summary>
        /// Read data blocks from one tag starting at a certain block and write everything into a byte buffer. Up to 255 blocks can be read.
        /// </summary>
        /// <param name="tag">Tag to read</param>
        /// <param name="startBlock">Number of first block to read (0 - 255)</param>
        /// <param name="numberBlocks">Number of blocks to read starting at startBlock (1 - 255)</param>
        /// <param name="readBuffer">Byte buffer to write data into</param>
        public void ReadDataFromTag(RfidTag tag, int startBlock, int numberBlocks, byte[] readBuffer)
        {
            if (tag == null)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("tag", "ReadDataFromTag(RfidTag, int, int, byte[]): No tag was passed!");
            }
            // The buffer is checked for null up front, but its size is checked only after all
            // blocks were read.
            if (readBuffer == null)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("readBuffer", "ReadDataFromTag(RfidTag, int, int, byte[]): No readBuffer was passed!");
            }
            if (startBlock < 0)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "ReadDataFromTag(RfidTag, int, int, byte[]): Block number cannot be negative");
            }
            if (startBlock > 255)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "ReadDataFromTag(RfidTag, int, int, byte[]): Block number cannot be > 255");
            }
            if (numberBlocks < 1)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("numberBlocks", "ReadDataFromTag(RfidTag, int, int, byte[]): Number of Blocks to read must be at least 1!");
            }
            if (numberBlocks > 255 || startBlock + numberBlocks > 256)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("numberBlocks", "ReadDataFromTag(RfidTag, int, int, byte[]): Number of Blocks to read must be less than 256 and may not go past block 255!");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int, byte[]): Port is busy!");
            }
            try
            {
                if ((!this._RF_Flag) || (tag._Type != this.local_lastTagType))
                {
                    this._SetTagType(tag._Type);
                }
                Answer currentanswer;
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < numberBlocks; i++)
                {
                    local_devicehandle.sendRequest("REQ 2220" + tag._TagID + (startBlock + i).ToString("X2") + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        for (int j = 0; j < (currentanswer.answerstrings[1].Length - 6) / 2; j++)
                        {
                            try
                            {
                                int.Parse(currentanswer.answerstrings[1].Substring(2 + 2 * j, 2), System.Globalization.NumberStyles.HexNumber);
                            }
                            catch
                            {
                                throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): Tag data contained non-hex characters!");
                            }
                        }
                        // The same slice as in the string overload. In this overload the bytes
                        // reach the caller only through readBuffer.
                        builder.Append(currentanswer.answerstrings[1].Substring(2, currentanswer.answerstrings[1].Length - 6));
                    }
                    else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                    {
                        throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int, byte[]): No tag found!");
                    }
                    else if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT"))
                    {
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int, byte[]): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                        }
                        else if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int, byte[]): CRC error detected!");
                        }
                        else if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int, byte[]): Tag collision detected!");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int, byte[]): Reading data failed");
                    }
                }
                // The field is switched off before the buffer is checked, so a buffer that is too
                // small does not leave the field on.
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int, byte[]): Couldn't turn off RF power!");
                    }
                }
                // Each byte is two hex characters, so the byte count is half the string length.
                // Three 4-byte blocks make 24 characters and need a buffer of at least 12 bytes.
                string datastring = builder.ToString();
                if (readBuffer.Length < datastring.Length / 2)
                {
                    throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int, byte[]): The readBuffer supplied was not large enough!");
                }
                // Bytes are written from index 0, and any buffer space beyond the data keeps its
                // old contents. This overload neither queues the data nor raises ReadBlockEvent.
                for (int i = 0; i < datastring.Length / 2; i++)
                {
                    readBuffer[i] = Byte.Parse(datastring.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber);
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int, byte[]): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: ReadDataFromTag
        /// <summary>
        /// Read data blocks from one tag starting at a certain block. Up to 255 blocks can be read. This function is used without the reader knowing the tag. Don't use this with multiple tags in the field.
        /// </summary>
        /// <param name="startBlock">Number of first block to read (0 - 255)</param>
        /// <param name="numberBlocks">Number of blocks to read starting at startBlock (1 - 255)</param>
        public void ReadDataFromTag(int startBlock, int numberBlocks)
        {
            // No tag check here; the same block range rules apply as in the addressed overloads.
            if (startBlock < 0)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "ReadDataFromTag(int, int): Block number cannot be negative");
            }
            if (startBlock > 255)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "ReadDataFromTag(int, int): Block number cannot be > 255");
            }
            if (numberBlocks < 1)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("numberBlocks", "ReadDataFromTag(int, int): Number of Blocks to read must be at least 1!");
            }
            if (numberBlocks > 255 || startBlock + numberBlocks > 256)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("numberBlocks", "ReadDataFromTag(int, int): Number of Blocks to read must be less than 256 and may not go past block 255!");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadDataFromTag(int, int): Port is busy!");
            }
            try
            {
                // There is no tag to compare, so configuration happens only when the field was
                // left off.
                if (!this._RF_Flag)
                {
                    this._SetTagType(this.local_lastTagType);
                }
                Answer currentanswer;
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < numberBlocks; i++)
                {
                    // "0220" carries no tag id, so the answer comes from whichever tag responds;
                    // block 7 sends "REQ 022007 CRC".
                    local_devicehandle.sendRequest("REQ 0220" + (startBlock + i).ToString("X2") + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        for (int j = 0; j < (currentanswer.answerstrings[1].Length - 6) / 2; j++)
                        {
                            try
                            {
                                int.Parse(currentanswer.answerstrings[1].Substring(2 + 2 * j, 2), System.Globalization.NumberStyles.HexNumber);
                            }
                            catch
                            {
                                throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): Tag data contained non-hex characters!");
                            }
                        }
                        builder.Append(currentanswer.answerstrings[1].Substring(2, currentanswer.answerstrings[1].Length - 6));
                    }
                    else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                    {
                        throw new InvalidOperationException("ReadDataFromTag(int, int): No tag found!");
                    }
                    else if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT"))
                    {
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(int, int): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                        }
                        else if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(int, int): CRC error detected!");
                        }
                        else if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(int, int): Tag collision detected!");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("ReadDataFromTag(int, int): Reading data failed");
                    }
                }
                // One entry for the whole range, announced by one ReadBlockEvent, as in the
                // addressed overload.
                lock (_BlockQueue) { _BlockQueue.Enqueue(builder.ToString()); }
                if (ReadBlockEvent != null)
                {
                    ReadBlockEvent(this, new EventArgs());
                }
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("ReadDataFromTag(int, int): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadDataFromTag(int, int): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: ReadDataFromTag
        /// <summary>
        /// Read data blocks from one tag starting at a certain block and write everything into a byte buffer. Up to 255 blocks can be read. This function is used without the reader knowing the tag. Don't use this with multiple tags in the field.
        /// </summary>
        /// <param name="startBlock">Number of first block to read (0 - 255)</param>
        /// <param name="numberBlocks">Number of blocks to read starting at startBlock (1 - 255)</param>
        /// <param name="readBuffer">Byte buffer to write data into</param>
        public void ReadDataFromTag(int startBlock, int numberBlocks, byte[] readBuffer)
        {
            // Same shape as the addressed buffer overload, minus the tag id in the command.
            if (readBuffer == null)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("readBuffer", "ReadDataFromTag(int, int, byte[]): No readBuffer was passed!");
            }
            if (startBlock < 0)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "ReadDataFromTag(int, int, byte[]): Block number cannot be negative");
            }
            if (startBlock > 255)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "ReadDataFromTag(int, int, byte[]): Block number cannot be > 255");
            }
            if (numberBlocks < 1)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("numberBlocks", "ReadDataFromTag(int, int, byte[]): Number of Blocks to read must be at least 1!");
            }
            if (numberBlocks > 255 || startBlock + numberBlocks > 256)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("numberBlocks", "ReadDataFromTag(int, int, byte[]): Number of Blocks to read must be less than 256 and may not go past block 255!");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadDataFromTag(int, int, byte[]): Port is busy!");
            }
            try
            {
                if (!this._RF_Flag)
                {
                    this._SetTagType(this.local_lastTagType);
                }
                Answer currentanswer;
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < numberBlocks; i++)
                {
                    // One unaddressed read per block, as in ReadDataFromTag(int, int).
                    local_devicehandle.sendRequest("REQ 0220" + (startBlock + i).ToString("X2") + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        for (int j = 0; j < (currentanswer.answerstrings[1].Length - 6) / 2; j++)
                        {
                            try
                            {
                                int.Parse(currentanswer.answerstrings[1].Substring(2 + 2 * j, 2), System.Globalization.NumberStyles.HexNumber);
                            }
                            catch
                            {
                                throw new InvalidOperationException("ReadDataFromTag(RfidTag, int, int): Tag data contained non-hex characters!");
                            }
                        }
                        builder.Append(currentanswer.answerstrings[1].Substring(2, currentanswer.answerstrings[1].Length - 6));
                    }
                    else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                    {
                        throw new InvalidOperationException("ReadDataFromTag(int, int, byte[]): No tag found!");
                    }
                    else if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT"))
                    {
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(int, int, byte[]): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                        }
                        else if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(int, int, byte[]): CRC error detected!");
                        }
                        else if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            throw new InvalidOperationException("ReadDataFromTag(int, int, byte[]): Tag collision detected!");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("ReadDataFromTag(int, int, byte[]): Reading data failed");
                    }
                }
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("ReadDataFromTag(int, int, byte[]): Couldn't turn off RF power!");
                    }
                }
                string datastring = builder.ToString();
                // The size check uses the decoded length and runs after the field is already off.
                if (readBuffer.Length < datastring.Length / 2)
                {
                    throw new InvalidOperationException("ReadDataFromTag(int, int, byte[]): The readBuffer supplied was not large enough!");
                }
                for (int i = 0; i < datastring.Length / 2; i++)
                {
                    // Byte.Parse with HexNumber turns each pair back into a byte. The pairs were
                    // already validated during the read loop.
                    readBuffer[i] = Byte.Parse(datastring.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber);
                }

            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadDataFromTag(int, int, byte[]): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: ReadDataFromTagsContinuously
        /// <summary>
        /// Continuously read one data block from all tags that are in the field. This method does not consider a tag's id for performance reasons. Call CancelContinuousReadData() to stop this method.
        /// </summary>
        /// <param name="startBlock">The block to read from the tags (0 - 255)</param>
        public void ReadDataFromTagsContinuously(int startBlock)
        {
            // Only this one block is read, over and over; the worker has no end block and no
            // count.
            if (startBlock < 0)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "ReadDataFromTagsContinuously(int): The block to read has to be a non-negative number!");
            }
            if (startBlock > 255)
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "ReadDataFromTagsContinuously(int): The block to read has to be < 256!");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadDataFromTagsContinuously(int): Port is busy!");
            }
            try
            {
                // The worker copies the block once, so a running worker keeps reading the block it
                // started with.
                _readBlock = startBlock;
                this._continueReadData = true;
                // A background thread: it does not keep the process alive, and it raises
                // ReadBlockEvent and ReadBlockCompletedEvent on its own thread.
                _AsyncReadData = new Thread(_AsyncReadBlockMethod);
                _AsyncReadData.IsBackground = true;
                _AsyncReadData.Start();
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("ReadDataFromTagsContinuously(int): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                // Released so the worker, which keeps the mutex for its whole loop, can take it
                // within its 50 ms wait.
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: CancelContinuousReadData
        /// <summary>
        /// Cancels contionousely reading blocks from tags.
        /// </summary>
        public void CancelContinuousReadData()
        {
            // The worker finishes its current read, and queues it if the answer was good, before
            // it sees this flag.
            _continueReadData = false;
            // Up to 200 ms for the worker to release. No result tells the caller whether it
            // stopped.
            if (local_mutex.WaitOne(200))
            {
                local_mutex.ReleaseMutex();
            }
        }
        #endregion
        #region Function: FetchNextBlock
        /// <summary>
        /// Fetches the next block retrieved by one of the block reading methods.
        /// </summary>
        /// <returns>The next block read from a tag by a block reading method</returns>
        public string FetchNextBlock()
        {
            // Blocks come out in the order they were queued, whether from ReadDataFromTag or the
            // continuous worker.
            try
            {
                lock (_BlockQueue) { return _BlockQueue.Dequeue(); }
            }
            catch (Exception ex)
            {
                // An empty queue makes Dequeue throw InvalidOperationException, which is wrapped
                // again with this message.
                throw new InvalidOperationException("Tried accessing block from empty queue", ex);
            }
        }
        #endregion
        #region Function: EmptyBlockQueue
        /// <summary>
        /// Empties the queue of received blocks.
        /// </summary>
        public void EmptyBlockQueue()
        {
            // Clearing under the same lock as the producers means no block is half-added. A
            // running worker can still queue new blocks right afterwards.
            lock (_BlockQueue) { _BlockQueue.Clear(); }
        }
        #endregion

        #region Function: WriteDataOnTag
        /// <summary>
        /// Write a string to a tag's memory starting at startBlock. If the string s longer than the accepted data chunks are, s is cut off. If s is too short, it will be padded with zero-bytes. To write over more blocks than 255, a second write process is necessary.
        /// </summary>
        /// <param name="tag">Tag to write to</param>
        /// <param name="data">String to be written to the tag</param>
        /// <param name="startBlock">Number of first block to write (0 - 255)</param>
        public void WriteDataOnTag(RfidTag tag, string data, int startBlock)
        {
            // Argument, busy and communication failures all raise WriteBlockCompletedEvent before
            // throwing.
            if (tag == null)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("tag", "WriteDataOnTag(RfidTag, string, int): No tag was passed!");
            }
            if (data == null)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("data", "WriteDataOnTag(RfidTag, string, int): No data string was passed!");
            }
            if (startBlock < 0)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "WriteDataOnTag(RfidTag, string, int): Block number cannot be negative");
            }
            if (startBlock > 255)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "WriteDataOnTag(RfidTag, string, int): Block number cannot be > 255");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): Port is busy!");
            }
            try
            {
                if ((!this._RF_Flag) || (tag._Type != this.local_lastTagType))
                {
                    this._SetTagType(tag._Type);
                }
                Answer currentanswer;
                int numblocks;
                try
                {
                    // Blocks needed is the ceiling of the UTF-8 byte count over the block size.
                    // "HELLO" is 5 bytes: with 4-byte blocks, 5 % 4 = 1, so 1 + 5 / 4 = 2 blocks;
                    // with 8-byte blocks it is 1. An empty string gives 0 blocks, and nothing is
                    // written.
                    numblocks = (Encoding.UTF8.GetByteCount(data) % _computeBlockSize(tag)) == 0 ? Encoding.UTF8.GetByteCount(data) / _computeBlockSize(tag) : 1 + Encoding.UTF8.GetByteCount(data) / _computeBlockSize(tag);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): Computing block size failed!", e);
                }
                // The UTF-8 bytes are what get written, so a non-ASCII character can take several
                // bytes of a block.
                byte[] stringInBytes = Encoding.UTF8.GetBytes(data);
                StringBuilder builder = new StringBuilder();
                // Writing stops after block 255 even if data is left. startBlock 254 with 3 blocks
                // writes 254 and 255 and drops the rest without an error.
                for (int i = 0; i < numblocks && startBlock + i <= 255; i++)
                {
                    builder.Remove(0, builder.Length);
                    // Builds one block's hex, padded with "00". The second block of "HELLO" is the
                    // byte of 'O' plus three zero bytes: "4F000000".
                    for (int j = 0; j < _computeBlockSize(tag); j++)
                    {
                        if (stringInBytes.Length > i * _computeBlockSize(tag) + j)
                        {
                            builder.Append(stringInBytes[i * _computeBlockSize(tag) + j].ToString("X2"));
                        }
                        else
                        {
                            builder.Append("00");
                        }
                    }
                    // The prefix is chosen by the tag id's fourth character, as in the lock
                    // command: "6221" for "7", otherwise "2221". The id, the block and the block's
                    // hex follow.
                    local_devicehandle.sendRequest("WRQ " + ((tag._TagID.Substring(3, 1) == "7") ? "6221" : "2221") + tag._TagID + (startBlock + i).ToString("X2") + builder.ToString() + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    // With four lines, success raises WriteBlockEvent. The separate checks after
                    // it throw on the first bad line; when all pass, none throws and the next
                    // block follows.
                    if (currentanswer.answerstrings.Count == 4)
                    {
                        if (currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            if (WriteBlockEvent != null)
                            {
                                WriteBlockEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                        }
                        else if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): CRC error detected!");
                        }
                        else if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): Tag collision detected!");
                        }
                    }
                    else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                    {
                        //Answer on silent block, try reading
                        local_devicehandle.sendRequest("REQ 2220" + tag._TagID + (startBlock + i).ToString("X2") + " CRC");
                        // The readback answer replaces the write answer. A TNR here means no tag
                        // answered the read either, while a four-line answer is checked for the
                        // data just sent.
                        currentanswer = local_devicehandle.readAnswer();
                        if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): No tag found");
                        }
                        else if (currentanswer.answerstrings.Count == 4)
                        {
                            if (currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                            {
                                // The hex after the two leading characters is compared with what
                                // was sent. The slice has the sent length, so Contains acts as
                                // equality. Sent "4F000000" and a data line "004F000000" plus
                                // trailer match. A shorter data line makes Substring throw, which
                                // becomes the communication error.
                                if (currentanswer.answerstrings[1].Substring(2, builder.ToString().Length).Contains(builder.ToString()))
                                {
                                    //Data written.
                                    if (WriteBlockEvent != null)
                                    {
                                        WriteBlockEvent(this, new EventArgs());
                                    }
                                }
                                else
                                {
                                    throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): Writing data failed");
                                }
                            }
                            // These checks matter only when the readback answer itself was bad; a
                            // matching readback passes all three and the loop moves on.
                            if (!currentanswer.answerstrings[1].StartsWith("00"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                            }
                            else if (!currentanswer.answerstrings[2].Contains("COK"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): CRC error detected!");
                            }
                            else if (!currentanswer.answerstrings[3].Contains("NCL"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): Tag collision detected!");
                            }
                        }
                        else
                        {
                            // A readback answer of any other shape means the write cannot be
                            // confirmed.
                            throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): Writing data failed");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): Writing data failed");
                    }
                }
                // The field is switched off once after all blocks, not after each block.
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteDataOnTag(RfidTag, string, int): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: WriteDataOnTag
        /// <summary>
        /// Write a byte array to a tag's memory starting at startBlock. If the byte array is longer than the accepted data chunks are, the byte array is cut off. If s is too short, it will be padded with zero-bytes. To write over more blocks than 255, a second write process is necessary.
        /// </summary>
        /// <param name="tag">Tag to write to</param>
        /// <param name="startBlock">Number of first block to write (0 - 255)</param>
        /// <param name="writeBuffer">Byte buffer with data to be written to the tag</param>
        public void WriteDataOnTag(RfidTag tag, int startBlock, byte[] writeBuffer)
        {
            // Byte-buffer twin of the string overload: the same checks, block math and readback,
            // but the data is used as given, with no text encoding.
            if (tag == null)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("tag", "WriteDataOnTag(RfidTag, int, byte[]): No tag was passed!");
            }
            if (writeBuffer == null)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("writeBuffer", "WriteDataOnTag(RfidTag, int, byte[]): No writeBuffer was passed!");
            }
            if (startBlock < 0)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "WriteDataOnTag(RfidTag, int, byte[]): Block number cannot be negative");
            }
            if (startBlock > 255)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "WriteDataOnTag(RfidTag, int, byte[]): Block number cannot be > 255");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): Port is busy!");
            }
            try
            {
                if ((!this._RF_Flag) || (tag._Type != this.local_lastTagType))
                {
                    this._SetTagType(tag._Type);
                }
                Answer currentanswer;
                int numblocks;
                try
                {
                    // Ceiling division on the buffer length: 9 bytes with 4-byte blocks gives 3
                    // blocks, the last holding one byte and three "00" pads. An empty buffer
                    // writes nothing.
                    numblocks = (writeBuffer.Length % _computeBlockSize(tag)) == 0 ? writeBuffer.Length / _computeBlockSize(tag) : 1 + writeBuffer.Length / _computeBlockSize(tag);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): Computing block size failed!", e);
                }
                StringBuilder builder = new StringBuilder();
                // The block-255 limit truncates the same way as in the string overload.
                for (int i = 0; i < numblocks && startBlock + i <= 255; i++)
                {
                    builder.Remove(0, builder.Length);
                    for (int j = 0; j < _computeBlockSize(tag); j++)
                    {
                        if (writeBuffer.Length > i * _computeBlockSize(tag) + j)
                        {
                            builder.Append(writeBuffer[i * _computeBlockSize(tag) + j].ToString("X2"));
                        }
                        else
                        {
                            builder.Append("00");
                        }
                    }
                    local_devicehandle.sendRequest("WRQ " + ((tag._TagID.Substring(3, 1) == "7") ? "6221" : "2221") + tag._TagID + (startBlock + i).ToString("X2") + builder.ToString() + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count == 4)
                    {
                        if (currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            if (WriteBlockEvent != null)
                            {
                                WriteBlockEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                        }
                        else if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): CRC error detected!");
                        }
                        else if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): Tag collision detected!");
                        }
                    }
                    else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                    {
                        //Answer on silent block, try reading
                        local_devicehandle.sendRequest("REQ 2220" + tag._TagID + (startBlock + i).ToString("X2") + " CRC");
                        // Readback with the addressed read command for the same block and tag id.
                        currentanswer = local_devicehandle.readAnswer();
                        if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): No tag found");
                        }
                        else if (currentanswer.answerstrings.Count == 4)
                        {
                            if (currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                            {
                                // The same equality test of the readback slice against the sent
                                // hex.
                                if (currentanswer.answerstrings[1].Substring(2, builder.ToString().Length).Contains(builder.ToString()))
                                {
                                    //Data written.
                                    if (WriteBlockEvent != null)
                                    {
                                        WriteBlockEvent(this, new EventArgs());
                                    }
                                }
                                else
                                {
                                    throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): Writing data failed");
                                }
                            }
                            if (!currentanswer.answerstrings[1].StartsWith("00"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                            }
                            else if (!currentanswer.answerstrings[2].Contains("COK"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): CRC error detected!");
                            }
                            else if (!currentanswer.answerstrings[3].Contains("NCL"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): Tag collision detected!");
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): Writing data failed");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): Writing data failed");
                    }
                }
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteDataOnTag(RfidTag, int, byte[]): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: WriteDataOnTag
        /// <summary>
        /// Write a string to all tags' memory starting at startBlock. If the string s longer than the accepted data chunks are, s is cut off. If s is too short, it will be padded with zero-bytes. To write over more blocks than 255, a second write process is necessary.
        /// </summary>
        /// <param name="data">String to be written to the tag. A string longer then the tag allows is cut off.</param>
        /// <param name="startBlock">Number of first block to write (0 - 255)</param>
        public void WriteDataOnTag(string data, int startBlock)
        {
            // Unaddressed: the broadcast command writes to any tag that answers it. The block size
            // is fixed at 4 because there is no tag id for _computeBlockSize to examine.
            if (data == null)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("data", "WriteDataOnTag(string, int): No data string was passed!");
            }
            if (startBlock < 0)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "WriteDataOnTag(string, int): Block number cannot be negative");
            }
            if (startBlock > 255)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "WriteDataOnTag(string, int): Block number cannot be > 255");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteDataOnTag(string, int): Port is busy!");
            }
            try
            {
                Answer currentanswer;
                int numblocks;
                // The last tag type is reused only when the field is off, and a failure gets its
                // own message before the general wrapping.
                if (!this._RF_Flag)
                {
                    try
                    {
                        this._SetTagType(this.local_lastTagType);
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException("WriteDataOnTag(string, int): Setting tag type failed!", e);
                    }
                }
                try
                {
                    // Ceiling over 4-byte blocks: a 9-byte text gives 3 blocks, the last padded
                    // with three zero bytes.
                    numblocks = (Encoding.UTF8.GetByteCount(data) % 4) == 0 ? Encoding.UTF8.GetByteCount(data) / 4 : 1 + Encoding.UTF8.GetByteCount(data) / 4;
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("WriteDataOnTag(string, int): Computing block size failed!", e);
                }
                byte[] stringInBytes = Encoding.UTF8.GetBytes(data);
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < numblocks && startBlock + i <= 255; i++)
                {
                    builder.Remove(0, builder.Length);
                    // Four bytes per block regardless of the tag, padded with "00".
                    for (int j = 0; j < 4; j++)
                    {
                        if (stringInBytes.Length > i * 4 + j)
                        {
                            builder.Append(stringInBytes[i * 4 + j].ToString("X2"));
                        }
                        else
                        {
                            builder.Append("00");
                        }
                    }
                    // "0221" without an id: block 3 with bytes 41 42 43 44 sends "WRQ
                    // 02210341424344 CRC".
                    local_devicehandle.sendRequest("WRQ 0221" + (startBlock + i).ToString("X2") + builder.ToString() + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count == 4)
                    {
                        if (currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            if (WriteBlockEvent != null)
                            {
                                WriteBlockEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(string, int): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                        }
                        else if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(string, int): CRC error detected!");
                        }
                        else if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(string, int): Tag collision detected!");
                        }
                    }
                    else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                    {
                        //Answer on silent block, try reading
                        local_devicehandle.sendRequest("REQ 0220" + (startBlock + i).ToString("X2") + " CRC");
                        // The readback uses the unaddressed "REQ 0220" form for the same block.
                        currentanswer = local_devicehandle.readAnswer();
                        if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(string, int): No tag found");
                        }
                        else if (currentanswer.answerstrings.Count == 4)
                        {
                            if (currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                            {
                                // The sent hex is compared with the readback slice, as in the
                                // addressed overloads.
                                if (currentanswer.answerstrings[1].Substring(2, builder.ToString().Length).Contains(builder.ToString()))
                                {
                                    //Data written.
                                    if (WriteBlockEvent != null)
                                    {
                                        WriteBlockEvent(this, new EventArgs());
                                    }
                                }
                                else
                                {
                                    throw new InvalidOperationException("WriteDataOnTag(string, int): Writing data failed");
                                }
                            }
                            if (!currentanswer.answerstrings[1].StartsWith("00"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(string, int): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                            }
                            else if (!currentanswer.answerstrings[2].Contains("COK"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(string, int): CRC error detected!");
                            }
                            else if (!currentanswer.answerstrings[3].Contains("NCL"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(string, int): Tag collision detected!");
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("WriteDataOnTag(string, int): Writing data failed");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("WriteDataOnTag(string, int): Writing data failed");
                    }
                }
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("WriteDataOnTag(string, int): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteDataOnTag(string, int): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: WriteDataOnTag
        /// <summary>
        /// Write a string to all tags' memory starting at startBlock. If the byte array is longer than the accepted data chunks are, the byte array is cut off. If s is too short, it will be padded with zero-bytes. To write over more blocks than 255, a second write process is necessary.
        /// </summary>
        /// <param name="startBlock">Number of first block to write (0 - 255)</param>
        /// <param name="writeBuffer">Byte buffer to be written to the tag. A buffer longer than the tag allows is cut off.</param>
        public void WriteDataOnTag(int startBlock, byte[] writeBuffer)
        {
            // Byte-buffer version of the unaddressed write, with fixed 4-byte blocks.
            if (writeBuffer == null)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("writeBuffer", "WriteDataOnTag(int, byte[]): No writeBuffer was passed!");
            }
            if (startBlock < 0)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "WriteDataOnTag(int, byte[]): Block number cannot be negative");
            }
            if (startBlock > 255)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "WriteDataOnTag(int, byte[]): Block number cannot be > 255");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteDataOnTag(int, byte[]): Port is busy!");
            }
            try
            {
                Answer currentanswer;
                int numblocks;
                if (!this._RF_Flag)
                {
                    try
                    {
                        this._SetTagType(this.local_lastTagType);
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException("WriteDataOnTag(int, byte[]): Setting tag type failed!", e);
                    }
                }
                try
                {
                    // Ceiling division: 4 bytes make 1 block, and 5 bytes make 2.
                    numblocks = (writeBuffer.Length % 4) == 0 ? writeBuffer.Length / 4 : 1 + writeBuffer.Length / 4;
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("WriteDataOnTag(int, byte[]): Computing block size failed!", e);
                }
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < numblocks && startBlock + i <= 255; i++)
                {
                    builder.Remove(0, builder.Length);
                    for (int j = 0; j < 4; j++)
                    {
                        if (writeBuffer.Length > i * 4 + j)
                        {
                            builder.Append(writeBuffer[i * 4 + j].ToString("X2"));
                        }
                        else
                        {
                            builder.Append("00");
                        }
                    }
                    local_devicehandle.sendRequest("WRQ 0221" + (startBlock + i).ToString("X2") + builder.ToString() + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count == 4)
                    {
                        if (currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            if (WriteBlockEvent != null)
                            {
                                WriteBlockEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(int, byte[]): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                        }
                        else if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(int, byte[]): CRC error detected!");
                        }
                        else if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(int, byte[]): Tag collision detected!");
                        }
                    }
                    else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                    {
                        //Answer on silent block, try reading
                        local_devicehandle.sendRequest("REQ 0220" + (startBlock + i).ToString("X2") + " CRC");
                        // After a TNR to the write, the same block is read back unaddressed.
                        currentanswer = local_devicehandle.readAnswer();
                        if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                        {
                            throw new InvalidOperationException("WriteDataOnTag(int, byte[]): No tag found");
                        }
                        else if (currentanswer.answerstrings.Count == 4)
                        {
                            if (currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                            {
                                if (currentanswer.answerstrings[1].Substring(2, builder.ToString().Length).Contains(builder.ToString()))
                                {
                                    //Data written.
                                    if (WriteBlockEvent != null)
                                    {
                                        WriteBlockEvent(this, new EventArgs());
                                    }
                                }
                                else
                                {
                                    throw new InvalidOperationException("WriteDataOnTag(int, byte[]): Writing data failed");
                                }
                            }
                            if (!currentanswer.answerstrings[1].StartsWith("00"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(int, byte[]): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                            }
                            else if (!currentanswer.answerstrings[2].Contains("COK"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(int, byte[]): CRC error detected!");
                            }
                            else if (!currentanswer.answerstrings[3].Contains("NCL"))
                            {
                                throw new InvalidOperationException("WriteDataOnTag(int, byte[]): Tag collision detected!");
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("WriteDataOnTag(int, byte[]): Writing data failed");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("WriteDataOnTag(int, byte[]): Writing data failed");
                    }
                }
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("WriteDataOnTag(int, byte[]): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteDataOnTag(int, byte[]): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: WriteDataOnTagsContinuously
        /// <summary>
        /// Continuously write one data block with data size of one block to all tags that are in the field. This method does not consider a tag's id for performance reasons. Call CancelContinuousWriteData() to stop this method.
        /// </summary>
        /// <param name="data">String to write to tags in field (data bigger than one tag's block is cut off, smaller data blocks are padded)</param>
        /// <param name="startBlock">Block number of first block to write to (0 - 255)</param>
        /// <param name="tagType">Type of tag to write to</param>
        public void WriteDataOnTagsContinuously(string data, int startBlock, TagType tagType)
        {
            // Checked in order: data, tag type, block range. Each failure raises
            // WriteBlockCompletedEvent first.
            if (data == null)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("data", "WriteDataOnTagsContinuously(string, int, TagType): No data to write was passed!");
            }
            // Only the two supported types get through, so the worker's _SetTagType call always
            // has a matching case.
            if (!this.TagTypeSupported(tagType))
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("WriteDataOnTagsContinuously(string, int, TagType): Tag type supplied is not supported by reader!");
            }
            if (startBlock < 0)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "WriteDataOnTagsContinuously(string, int, TagType): startBlock has to be zero or greater!");
            }
            if (startBlock > 255)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentOutOfRangeException("startBlock", "WriteDataOnTagsContinuously(string, int, TagType): startBlock has to be < 256!");
            }
            // The block size comes from a new RfidTag of this type, so it depends on the TagId
            // that the RfidTag constructor leaves. Any failure in that lookup is reported below as
            // a block size failure.
            RfidTag tag = new RfidTag(tagType);
            try
            {
                // The data is cut or padded to one block by character count, and padding uses
                // spaces, not zero bytes; the worker then sends the first block of these
                // characters' UTF-8 bytes.
                if (data.Length > _computeBlockSize(tag))
                {
                    // With a 4-character block, "ABCDEF" becomes "ABCD".
                    _writeData = data.Substring(0, _computeBlockSize(tag));
                }
                else if (data.Length < _computeBlockSize(tag))
                {
                    // With a 4-character block, "AB" becomes "AB" followed by two spaces.
                    _writeData = data.PadRight(_computeBlockSize(tag));
                }
                else
                {
                    _writeData = data;
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception e)
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteDataOnTagsContinuously(string, int, TagType): Computing block size failed!", e);
            }
            // The mutex is taken only after the data is prepared, so preparation failures never
            // hold the reader.
            if (!local_mutex.WaitOne(50))
            {
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteDataOnTagsContinuously(string, int, TagType): Port is busy!");
            }
            try
            {
                _writeBlock = startBlock;
                // The worker compares this type with local_lastTagType and configures the reader
                // if they differ or the field is off.
                _TagType = tagType;
                this._continueWriteData = true;
                _AsyncWriteData = new Thread(_AsyncWriteBlockMethod);
                _AsyncWriteData.IsBackground = true;
                _AsyncWriteData.Start();
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteDataOnTagsContinuously(string, int, TagType): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                // Released so the worker can claim the mutex for its whole loop.
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: CancelContinuousWriteData
        /// <summary>
        /// Cancels contionousely writing blocks on tags.
        /// </summary>
        public void CancelContinuousWriteData()
        {
            // The worker completes the write in progress before it sees the cleared flag.
            _continueWriteData = false;
            if (local_mutex.WaitOne(200))
            {
                local_mutex.ReleaseMutex();
            }
        }
        #endregion
        #region Function: WriteAfi
        /// <summary>
        /// Writes a new Application Family Identifier (AFI) to a tag.
        /// </summary>
        /// <param name="tag">Tag to write the new AFI to</param>
        /// <param name="afi">New AFI to be written</param>
        public void WriteAfi(RfidTag tag, byte afi)
        {
            // A null tag and a busy reader both raise WriteAfiCompletedEvent before throwing.
            if (tag == null)
            {
                if (WriteAfiCompletedEvent != null)
                {
                    WriteAfiCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("tag", "WriteAfi(RfidTag, byte): No tag was passed!");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (WriteAfiCompletedEvent != null)
                {
                    WriteAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteAfi(RfidTag, byte): Port is busy!");
            }
            try
            {
                if ((!this._RF_Flag) || (tag._Type != this.local_lastTagType))
                {
                    this._SetTagType(tag._Type);
                }
                // The prefix depends on the tag id's fourth character, "6227" or "2227", followed
                // by the id and the AFI as two hex digits. afi 0x07 ends the command in "07 CRC".
                local_devicehandle.sendRequest("WRQ " + ((tag._TagID.Substring(3, 1) == "7") ? "6227" : "2227") + tag._TagID + afi.ToString("X2") + " CRC");
                Answer currentanswer = local_devicehandle.readAnswer();
                // Same four-line success test as the lock commands, with a data line containing
                // 0078F0.
                if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].Contains("0078F0") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                {
                    if (WriteAfiEvent != null)
                    {
                        WriteAfiEvent(this, new EventArgs());
                    }
                }
                else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                {
                    throw new InvalidOperationException("WriteAfi(RfidTag, byte): No tag found!");
                }
                else if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT"))
                {
                    // Reached only when four lines start with TDT but a check failed. The tests
                    // run data line, COK, NCL, and the first failure throws.
                    if (!currentanswer.answerstrings[1].Contains("0078F0"))
                    {
                        throw new InvalidOperationException("WriteAfi(RfidTag, byte): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                    }
                    else if (!currentanswer.answerstrings[2].Contains("COK"))
                    {
                        throw new InvalidOperationException("WriteAfi(RfidTag, byte): CRC error detected!");
                    }
                    else if (!currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        throw new InvalidOperationException("WriteAfi(RfidTag, byte): Tag collision detected!");
                    }
                }
                else
                {
                    throw new InvalidOperationException("WriteAfi(RfidTag, byte): Writing AFI failed");
                }
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("WriteAfi(RfidTag, byte): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (WriteAfiCompletedEvent != null)
                {
                    WriteAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteAfi(RfidTag, byte): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (WriteAfiCompletedEvent != null)
                {
                    WriteAfiCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: WriteAfi
        /// <summary>
        /// Writes a new Application Family Identifier (AFI) to a tag.
        /// </summary>
        /// <param name="afi">New AFI to be written</param>
        public void WriteAfi(byte afi)
        {
            // Unaddressed: any tag that answers gets the AFI.
            if (!local_mutex.WaitOne(50))
            {
                if (WriteAfiCompletedEvent != null)
                {
                    WriteAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteAfi(byte): Port is busy!");
            }
            try
            {
                // Reconfigures with the last tag type only when the field was left off.
                if (!this._RF_Flag)
                {
                    this._SetTagType(this.local_lastTagType);
                }
                // afi 0x0A sends "WRQ 02270A CRC".
                local_devicehandle.sendRequest("WRQ 0227" + afi.ToString("X2") + " CRC");
                Answer currentanswer = local_devicehandle.readAnswer();
                if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].Contains("0078F0") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                {
                    if (WriteAfiEvent != null)
                    {
                        WriteAfiEvent(this, new EventArgs());
                    }
                }
                else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                {
                    throw new InvalidOperationException("WriteAfi(byte): No tag found!");
                }
                else if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT"))
                {
                    if (!currentanswer.answerstrings[1].Contains("0078F0"))
                    {
                        throw new InvalidOperationException("WriteAfi(byte): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                    }
                    else if (!currentanswer.answerstrings[2].Contains("COK"))
                    {
                        throw new InvalidOperationException("WriteAfi(byte): CRC error detected!");
                    }
                    else if (!currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        throw new InvalidOperationException("WriteAfi(byte): Tag collision detected!");
                    }
                }
                else
                {
                    throw new InvalidOperationException("WriteAfi(byte): Writing AFI failed");
                }
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("WriteAfi(byte): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (WriteAfiCompletedEvent != null)
                {
                    WriteAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteAfi(byte): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (WriteAfiCompletedEvent != null)
                {
                    WriteAfiCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: WriteAfiContinuously
        /// <summary>
        /// Writes a new AFI to all tags that are in the reader's field. Call CancelContinuousWriteAfi() to stop this method.
        /// </summary>
        /// <param name="afi">New AFI to be written to the tags</param>
        public void WriteAfiContinuously(byte afi)
        {
            // No tag type is taken here. The worker configures the reader only when the field is
            // off, and then uses _TagType as last stored by another starter.
            if (!local_mutex.WaitOne(50))
            {
                if (WriteAfiCompletedEvent != null)
                {
                    WriteAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteAfiContinuously(byte): Port is busy!");
            }
            try
            {
                // The worker copies this once it holds the mutex.
                _AsyncAFI = afi;
                this._continueWriteAFI = true;
                _AsyncWriteAFI = new Thread(_AsyncWriteAFIMethod);
                _AsyncWriteAFI.IsBackground = true;
                _AsyncWriteAFI.Start();
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (WriteAfiCompletedEvent != null)
                {
                    WriteAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("WriteAfiContinuously(byte): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: CancelContinuousWriteAfi
        /// <summary>
        /// Cancel repeated writing of AFI on all tags in the field.
        /// </summary>
        public void CancelContinuousWriteAfi()
        {
            // Stops the worker after its current write round; the 200 ms wait gives it time to
            // release.
            _continueWriteAFI = false;
            if (local_mutex.WaitOne(200))
            {
                local_mutex.ReleaseMutex();
            }
        }
        #endregion
        #region Function: LockAfi
        /// <summary>
        /// Locks a tag's Application Family Identifier (AFI).
        /// </summary>
        /// <param name="tag">The tag on wich to lock the AFI</param>
        public void LockAfi(RfidTag tag)
        {
            if (tag == null)
            {
                if (LockAfiCompletedEvent != null)
                {
                    LockAfiCompletedEvent(this, new EventArgs());
                }
                throw new ArgumentNullException("tag", "LockAfi(RfidTag): No tag was passed!");
            }
            if (!local_mutex.WaitOne(50))
            {
                if (LockAfiCompletedEvent != null)
                {
                    LockAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockAfi(RfidTag): Port is busy!");
            }
            try
            {
                if ((!this._RF_Flag) || (tag._Type != this.local_lastTagType))
                {
                    this._SetTagType(tag._Type);
                }
                // "6228" or "2228", chosen by the tag id's fourth character, then the id and "
                // CRC", with no other data.
                local_devicehandle.sendRequest("WRQ " + ((tag._TagID.Substring(3, 1) == "7") ? "6228" : "2228") + tag._TagID + " CRC");
                Answer currentanswer = local_devicehandle.readAnswer();
                if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].Contains("0078F0") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                {
                    if (LockAfiEvent != null)
                    {
                        LockAfiEvent(this, new EventArgs());
                    }
                }
                else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                {
                    throw new InvalidOperationException("LockAfi(RfidTag): No tag found!");
                }
                else if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT"))
                {
                    if (!currentanswer.answerstrings[1].Contains("0078F0"))
                    {
                        throw new InvalidOperationException("LockAfi(RfidTag): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                    }
                    else if (!currentanswer.answerstrings[2].Contains("COK"))
                    {
                        throw new InvalidOperationException("LockAfi(RfidTag): CRC error detected!");
                    }
                    else if (!currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        throw new InvalidOperationException("LockAfi(RfidTag): Tag collision detected!");
                    }
                }
                else
                {
                    throw new InvalidOperationException("LockAfi(RfidTag): Locking AFI failed");
                }
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("LockAfi(RfidTag): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (LockAfiCompletedEvent != null)
                {
                    LockAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockAfi(RfidTag): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (LockAfiCompletedEvent != null)
                {
                    LockAfiCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: LockAfi
        /// <summary>
        /// Locks the Application Family Identifier (AFI) on all inventoried tags. This method should only be used with addressed mode or one tag in field.
        /// </summary>
        public void LockAfi()
        {
            if (!local_mutex.WaitOne(50))
            {
                if (LockAfiCompletedEvent != null)
                {
                    LockAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockAfi(): Port is busy!");
            }
            try
            {
                if (!this._RF_Flag)
                {
                    this._SetTagType(this.local_lastTagType);
                }
                // A fixed command with neither id nor data: whichever tag answers is locked.
                local_devicehandle.sendRequest("WRQ 0228 CRC");
                Answer currentanswer = local_devicehandle.readAnswer();
                if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].Contains("0078F0") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                {
                    if (LockAfiEvent != null)
                    {
                        LockAfiEvent(this, new EventArgs());
                    }
                }
                else if (currentanswer.answerstrings.Count == 1 && currentanswer.answerstrings[0].Contains("TNR"))
                {
                    throw new InvalidOperationException("LockAfi(): No tag found!");
                }
                else if (currentanswer.answerstrings.Count == 4 && currentanswer.answerstrings[0].Contains("TDT"))
                {
                    if (!currentanswer.answerstrings[1].Contains("0078F0"))
                    {
                        throw new InvalidOperationException("LockAfi(): " + this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                    }
                    else if (!currentanswer.answerstrings[2].Contains("COK"))
                    {
                        throw new InvalidOperationException("LockAfi(): CRC error detected!");
                    }
                    else if (!currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        throw new InvalidOperationException("LockAfi(): Tag collision detected!");
                    }
                }
                else
                {
                    throw new InvalidOperationException("LockAfi(): Locking AFI failed");
                }
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        throw new InvalidOperationException("LockAfi(): Couldn't turn off RF power!");
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (LockAfiCompletedEvent != null)
                {
                    LockAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockAfi(): Communication error detected", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (LockAfiCompletedEvent != null)
                {
                    LockAfiCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: LockAfiContinuously
        /// <summary>
        /// Locks the tag's Application Family Identifier (AFI) on all tags within reader's field. Call CancelContinuousLockAfi() to stop this method.
        /// </summary>
        public void LockAfiContinuously()
        {
            // As with WriteAfiContinuously, no tag type is stored here; the worker reuses _TagType
            // only when the field is off.
            if (!local_mutex.WaitOne(50))
            {
                if (LockAfiCompletedEvent != null)
                {
                    LockAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockAfiContinuously(): Port is busy!");
            }
            try
            {
                this._continueLockAFI = true;
                _AsyncLockAFI = new Thread(_AsyncLockAFIMethod);
                _AsyncLockAFI.IsBackground = true;
                _AsyncLockAFI.Start();
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                throw new ObjectDisposedException("Communication interface", e);
            }
            catch (Exception ex)
            {
                local_mutex.ReleaseMutex();
                if (LockAfiCompletedEvent != null)
                {
                    LockAfiCompletedEvent(this, new EventArgs());
                }
                throw new InvalidOperationException("LockAfiContinuously(): Could not start asynchronous worker thread", ex);
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
            }
        }
        #endregion
        #region Function: CancelContinuousLockAfi
        /// <summary>
        /// Cancels LockAfiContinuously.
        /// </summary>
        public void CancelContinuousLockAfi()
        {
            // The worker checks this after each lock command, so one more command may run.
            _continueLockAFI = false;
            if (local_mutex.WaitOne(200))
            {
                local_mutex.ReleaseMutex();
            }
        }
        #endregion

        #region Function: FetchNextTag
        /// <summary>
        /// Fetches the next tag found by inventory or write operations from reader.
        /// </summary>
        /// <returns>An RfidTag object representing the tag read from the reader</returns>
        public RfidTag FetchNextTag()
        {
            try
            {
                // Queue<T> is not thread safe, and worker threads enqueue while the caller
                // dequeues, so every access locks the queue.
                lock (_TagQueue) { return _TagQueue.Dequeue(); }
            }
            catch (InvalidOperationException e)
            {
                // Dequeue on an empty Queue throws InvalidOperationException, the only exception
                // caught here; it is rethrown with a clearer message.
                throw new InvalidOperationException("FetchNextTag(): The tag queue is empty!", e);
            }
        }
        #endregion
        #region Function: EmptyTagQueue
        /// <summary>
        /// Clears the tag queue.
        /// </summary>
        public void EmptyTagQueue()
        {
            // Drops tags not yet fetched. A running inventory worker may queue more right
            // afterwards.
            lock (_TagQueue) { _TagQueue.Clear(); }
        }
        #endregion
        #region Internal Methods

        #region Function: _AsyncIDReaderMethod
        /// <summary>
        /// Asynchronous method (in own thread) for sending tag id retrieval commands. This method can take as much time as it needs - may be it is a good idea to use a busy indicator.
        /// </summary>
        private void _AsyncIDReaderMethod()
        {
            // The worker must take the mutex itself, since ownership belongs to a thread. With no
            // caller to throw to, a timeout is reported through _AsynchronousException and its
            // event, followed by TagIdReadCompletedEvent.
            if (!local_mutex.WaitOne(50))
            {
                _AsynchronousException = new Exception("Reader was busy");
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                return;
            }
            try
            {
                Answer currentanswer;
                // The mode fields are copied to locals once the mutex is held, so every round of
                // this run sends the same command, even if a new starter changes the fields.
                byte lastAFI = this._AFIvalue;
                bool lastAFIuse = this._AFIFlag;
                bool lastONT = _ONT;
                bool lastSSL = _SSL;
                // _CNR decides whether the do-while repeats; false gives exactly one round.
                this._continueRead = this._CNR;
                // Reconfigures when the requested type is not the one last set, or when the field
                // was left off.
                if (this._TagType != this.local_lastTagType || !_RF_Flag)
                {
                    this._SetTagType(this._TagType);
                }
                do
                {
                    // Options are appended in the order SSL, ONT, AFI. SSL and AFI on with 0x07
                    // gives "INV SSL AFI 07"; nothing on gives "INV ".
                    local_devicehandle.sendRequest("INV " + (lastSSL ? "SSL " : "") + (lastONT ? "ONT " : "") + (lastAFIuse ? "AFI " + lastAFI.ToString("X2") : ""));
                    currentanswer = local_devicehandle.readAnswer();
                    // Unlike ReadSingleTagId, every line is examined, including the last.
                    for (int i = 0; i < currentanswer.answerstrings.Count; i++)
                    {
                        // An IVF line raises InventoryCompletedEvent once for each round in which
                        // it appears. The same line still goes through the tests below.
                        if (currentanswer.answerstrings[i].Contains("IVF"))
                        {
                            //Inventory finished
                            if (InventoryCompletedEvent != null)
                            {
                                InventoryCompletedEvent(this, new EventArgs());
                            }
                        }
                        // Lines longer than six characters are taken as tag ids, and shorter ones
                        // are looked up as error codes. A line under three characters makes
                        // _getErrorString's Substring throw, which ends the worker through the
                        // general catch.
                        if (currentanswer.answerstrings[i].Length > 6)
                        {
                            // The tag gets local_lastTagType, which equals _TagType once the
                            // configuration above succeeded or was not needed.
                            RfidTag newTag = new RfidTag(local_lastTagType);
                            newTag.TagId = currentanswer.answerstrings[i];
                            newTag.Afi = lastAFIuse ? _AFIvalue : (byte)0;
                            // Queued under the lock shared with FetchNextTag, then announced on
                            // this worker thread. Handlers run while the worker holds the mutex,
                            // so a handler that calls a command method from another thread finds
                            // the reader busy.
                            lock (_TagQueue) { _TagQueue.Enqueue(newTag); }
                            if (TagIdReadEvent != null)
                            {
                                TagIdReadEvent(this, new EventArgs());
                            }
                        }
                        else if (_getErrorString(currentanswer.answerstrings[i]).Length > 0)
                        {
                            // Reader error codes do not stop the loop. Each one overwrites
                            // _AsynchronousException, so only the latest stays readable.
                            _AsynchronousException = new Exception(_getErrorString(currentanswer.answerstrings[i]));
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                    }
                } while (_continueRead);
                // An RF-off failure is reported, not thrown, and the worker still ends normally.
                if (!_RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        _AsynchronousException = new Exception("Couldn't turn off RF power!");
                        if (AsynchronousExceptionEvent != null)
                        {
                            AsynchronousExceptionEvent(this, new EventArgs());
                        }
                    }
                }
                return;
            }
            catch (ObjectDisposedException e)
            {
                // A lost connection closes the mutex, so every later command on this object fails
                // at its WaitOne.
                try { local_mutex.Close(); }
                catch { }
                _AsynchronousException = new Exception("Communication interface lost", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            catch (Exception e)
            {
                // Any other exception, including a failed _SetTagType, ends the loop and is stored
                // wrapped as "I/O Exception occurred".
                local_mutex.ReleaseMutex();
                _AsynchronousException = new Exception("I/O Exception occurred", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                // Raised on every exit once the mutex was taken, so listeners can treat it as the
                // end of the run.
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: _AsyncLockBlockMethod
        /// <summary>
        /// Asynchronous method (in own thread) for sending block locking commands. This method can take as much time as it needs - may be it is a good idea to use a busy indicator.
        /// </summary>
        internal void _AsyncLockBlockMethod()
        {
            // Busy at start: reported through the asynchronous error event, then through
            // BlockLockCompletedEvent, and the worker ends.
            if (!local_mutex.WaitOne(50))
            {
                _AsynchronousException = new Exception("Reader was busy");
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
                return;
            }
            try
            {
                Answer currentanswer;
                // The block is fixed for this run.
                int block = this._lockBlock;
                // Only a field that was left off triggers configuration, with _TagType as left by
                // the last starter that stored one.
                if (!this._RF_Flag)
                {
                    this._SetTagType(_TagType);
                }
                do
                {
                    // The same unaddressed lock command every round, sent back to back with no
                    // pause.
                    local_devicehandle.sendRequest("WRQ 0222" + block.ToString("X2") + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    // At least four lines are accepted here, where the one-shot lock demands
                    // exactly four. Answers of other shapes, such as a TNR line, are ignored, and
                    // the loop goes on until cancelled.
                    if (currentanswer.answerstrings.Count >= 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].Contains("0078F0") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        if (BlockLockedEvent != null) { BlockLockedEvent(this, new EventArgs()); }
                    }
                    else if (currentanswer.answerstrings.Count == 4)
                    {
                        // Each failing check stores its own exception and raises the event, so one
                        // bad answer can raise up to three events and leave the last message in
                        // _AsynchronousException.
                        if (!currentanswer.answerstrings[1].Contains("0078F0"))
                        {
                            _AsynchronousException = new Exception(this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            _AsynchronousException = new Exception("CRC error detected!");
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            _AsynchronousException = new Exception("Tag collision detected!");
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                    }
                } while (_continueLockBlock);
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        _AsynchronousException = new Exception("Couldn't turn off RF power!");
                        if (AsynchronousExceptionEvent != null)
                        {
                            AsynchronousExceptionEvent(this, new EventArgs());
                        }
                    }
                }
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                _AsynchronousException = new Exception("Communication interface lost", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            catch (Exception e)
            {
                local_mutex.ReleaseMutex();
                _AsynchronousException = new Exception("I/O Exception occurred", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                // The completion event follows every run that held the mutex.
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
            }
        }
        #endregion
        #region Function: _AsyncReadBlockMethod
        /// <summary>
        /// Asynchronous method (in own thread) for sending block reading commands. This method can take as much time as it needs - may be it is a good idea to use a busy indicator.
        /// </summary>
        internal void _AsyncReadBlockMethod()
        {
            // Busy at start: the error event and ReadBlockCompletedEvent fire, and nothing is
            // read.
            if (!local_mutex.WaitOne(50))
            {
                _AsynchronousException = new Exception("Reader was busy");
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
                return;
            }
            try
            {
                Answer currentanswer;
                int block = this._readBlock;
                if (!this._RF_Flag)
                {
                    this._SetTagType(_TagType);
                }
                do
                {

                    // An unaddressed read of one fixed block each round; block 12 sends "REQ
                    // 02200C CRC".
                    local_devicehandle.sendRequest("REQ 0220" + block.ToString("X2") + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    // Good answers queue the data slice without the hex check that the one-shot
                    // reads do. One entry is queued per round, so a tag that stays in the field is
                    // queued again every round.
                    if (currentanswer.answerstrings.Count >= 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        lock (_BlockQueue) { _BlockQueue.Enqueue(currentanswer.answerstrings[1].Substring(2, currentanswer.answerstrings[1].Length - 6)); }
                        if (ReadBlockEvent != null) { ReadBlockEvent(this, new EventArgs()); }
                    }
                    else if (currentanswer.answerstrings.Count == 4)
                    {
                        // As in the lock worker, each failing check raises its own event, and
                        // other answer shapes are skipped without a report.
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            _AsynchronousException = new Exception(this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            _AsynchronousException = new Exception("CRC error detected!");
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            _AsynchronousException = new Exception("Tag collision detected!");
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                    }
                } while (_continueReadData);
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        _AsynchronousException = new Exception("Couldn't turn off RF power!");
                        if (AsynchronousExceptionEvent != null)
                        {
                            AsynchronousExceptionEvent(this, new EventArgs());
                        }
                    }
                }
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                _AsynchronousException = new Exception("Communication interface lost", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            catch (Exception e)
            {
                local_mutex.ReleaseMutex();
                _AsynchronousException = new Exception("I/O Exception occurred", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                // ReadBlockCompletedEvent marks the end of the run and fires after the mutex is
                // released.
                if (ReadBlockCompletedEvent != null) { ReadBlockCompletedEvent(this, new EventArgs()); }
            }
        }
        #endregion
        #region Function: _AsyncWriteBlockMethod
        /// <summary>
        /// Asynchronous method for writing blocks.
        /// </summary>
        internal void _AsyncWriteBlockMethod()
        {
            // Busy at start: the error event and WriteBlockCompletedEvent fire, and nothing is
            // written.
            if (!local_mutex.WaitOne(50))
            {
                _AsynchronousException = new Exception("Reader was busy");
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
                return;
            }
            try
            {
                Answer currentanswer;
                // The block and text are copied once, so the written data cannot change during a
                // run.
                int block = this._writeBlock;
                string writeString = this._writeData;
                // The hex is built once and sent every round; it holds one block of the UTF-8 bytes
                // of the text prepared by the starter, which has at least that many even where
                // multibyte characters make the text longer.
                byte[] stringInBytes = Encoding.UTF8.GetBytes(writeString);
                StringBuilder builder = new StringBuilder();
                // Example: the text "AB" plus two spaces, with a 4-byte block, becomes "41422020".
                for (int j = 0; j < _computeBlockSize(new RfidTag(_TagType)); j++)
                {
                    builder.Append(stringInBytes[j].ToString("X2"));
                }
                // The tag type handed to the starter is set unless the reader already uses it.
                if (!this._RF_Flag || this._TagType != this.local_lastTagType)
                {
                    this._SetTagType(_TagType);
                }
                do
                {
                    // An unaddressed write of the same hex to the same block, every round.
                    local_devicehandle.sendRequest("WRQ 0221" + block.ToString("X2") + builder.ToString() + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    // Each good answer raises WriteBlockEvent, so a tag left in the field raises
                    // it every round.
                    if (currentanswer.answerstrings.Count >= 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        if (WriteBlockEvent != null) { WriteBlockEvent(this, new EventArgs()); }
                    }
                    else if (currentanswer.answerstrings.Count == 4)
                    {
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            _AsynchronousException = new Exception(this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            _AsynchronousException = new Exception("CRC error detected!");
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            _AsynchronousException = new Exception("Tag collision detected!");
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                    }
                } while (this._continueWriteData);
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        _AsynchronousException = new Exception("Couldn't turn off RF power!");
                        if (AsynchronousExceptionEvent != null)
                        {
                            AsynchronousExceptionEvent(this, new EventArgs());
                        }
                    }
                }
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                _AsynchronousException = new Exception("Communication interface lost", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            catch (Exception e)
            {
                local_mutex.ReleaseMutex();
                _AsynchronousException = new Exception("I/O Exception occurred", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                // The completion event comes after the release, once per run that held the mutex.
                if (WriteBlockCompletedEvent != null) { WriteBlockCompletedEvent(this, new EventArgs()); }
            }
        }
        #endregion
        #region Function: _AsyncWriteAFIMethod
        /// <summary>
        /// Asynchronous method for writing AFIs.
        /// </summary>
        internal void _AsyncWriteAFIMethod()
        {
            if (!local_mutex.WaitOne(50))
            {
                _AsynchronousException = new Exception("Reader was busy");
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                if (WriteAfiCompletedEvent != null)
                {
                    WriteAfiCompletedEvent(this, new EventArgs());
                }
                return;
            }
            try
            {
                Answer currentanswer;
                // The AFI is copied once for the run.
                byte afi = _AsyncAFI;
                if (!this._RF_Flag)
                {
                    this._SetTagType(_TagType);
                }
                do
                {
                    // afi 0x0A gives "WRQ 02270A CRC", sent every round.
                    local_devicehandle.sendRequest("WRQ 0227" + afi.ToString("X2") + " CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    // Success here is a data line starting with "00", not the 0078F0 text that
                    // WriteAfi tests for.
                    if (currentanswer.answerstrings.Count >= 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        if (WriteAfiEvent != null) { WriteAfiEvent(this, new EventArgs()); }
                    }
                    else if (currentanswer.answerstrings.Count == 4)
                    {
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            _AsynchronousException = new Exception(this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            _AsynchronousException = new Exception("CRC error detected!");
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            _AsynchronousException = new Exception("Tag collision detected!");
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                    }
                } while (this._continueWriteAFI);
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        _AsynchronousException = new Exception("Couldn't turn off RF power!");
                        if (AsynchronousExceptionEvent != null)
                        {
                            AsynchronousExceptionEvent(this, new EventArgs());
                        }
                    }
                }
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                _AsynchronousException = new Exception("Communication interface lost", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            catch (Exception e)
            {
                local_mutex.ReleaseMutex();
                _AsynchronousException = new Exception("I/O Exception occurred", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (WriteAfiCompletedEvent != null) { WriteAfiCompletedEvent(this, new EventArgs()); }
            }
        }
        #endregion
        #region Function: _AsyncLockAFIMethod
        /// <summary>
        /// Asynchronous method for locking AFIs.
        /// </summary>
        internal void _AsyncLockAFIMethod()
        {
            if (!local_mutex.WaitOne(50))
            {
                _AsynchronousException = new Exception("Reader was busy");
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                if (LockAfiCompletedEvent != null)
                {
                    LockAfiCompletedEvent(this, new EventArgs());
                }
                return;
            }
            try
            {
                Answer currentanswer;
                // Configured only when the field is off, using _TagType.
                if (!this._RF_Flag)
                {
                    this._SetTagType(_TagType);
                }
                do
                {
                    // A fixed unaddressed lock command, repeated until cancelled.
                    local_devicehandle.sendRequest("WRQ 0228 CRC");
                    currentanswer = local_devicehandle.readAnswer();
                    // The same "00"-prefix success test as the write-AFI worker; other answer
                    // shapes are skipped.
                    if (currentanswer.answerstrings.Count >= 4 && currentanswer.answerstrings[0].Contains("TDT") && currentanswer.answerstrings[1].StartsWith("00") && currentanswer.answerstrings[2].Contains("COK") && currentanswer.answerstrings[3].Contains("NCL"))
                    {
                        if (LockAfiEvent != null) { LockAfiEvent(this, new EventArgs()); }
                    }
                    else if (currentanswer.answerstrings.Count == 4)
                    {
                        if (!currentanswer.answerstrings[1].StartsWith("00"))
                        {
                            _AsynchronousException = new Exception(this._getISO15693Errorstring(currentanswer.answerstrings[1].Substring(2, 2)));
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[2].Contains("COK"))
                        {
                            _AsynchronousException = new Exception("CRC error detected!");
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                        if (!currentanswer.answerstrings[3].Contains("NCL"))
                        {
                            _AsynchronousException = new Exception("Tag collision detected!");
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                        }
                    }
                } while (this._continueLockAFI);
                if (!this._RF_Flag)
                {
                    local_devicehandle.sendRequest("SRI OFF");
                    currentanswer = local_devicehandle.readAnswer();
                    if (currentanswer.answerstrings.Count != 1 || !currentanswer.answerstrings[0].Contains("OK!"))
                    {
                        _AsynchronousException = new Exception("Couldn't turn off RF power!");
                        if (AsynchronousExceptionEvent != null)
                        {
                            AsynchronousExceptionEvent(this, new EventArgs());
                        }
                    }
                }
                return;
            }
            catch (ObjectDisposedException e)
            {
                try { local_mutex.Close(); }
                catch { }
                _AsynchronousException = new Exception("Communication interface lost", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            catch (Exception e)
            {
                local_mutex.ReleaseMutex();
                _AsynchronousException = new Exception("I/O Exception occurred", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            finally
            {
                try { local_mutex.ReleaseMutex(); }
                catch { }
                if (LockAfiCompletedEvent != null) { LockAfiCompletedEvent(this, new EventArgs()); }
            }
        }
        #endregion
        #region Function: _SetTagType(TagType)
        /// <summary>
        /// Convenience method to set the reader to receive tags for a specifc RF carrier frequency and modulation type.
        /// </summary>
        /// <param name="tagType">Tag type to use from now on until a different type is selected</param>
        internal void _SetTagType(TagType tagType)
        {
            try
            {
                // Callers hold the mutex before calling, and this method sends commands without
                // taking it.
                switch (tagType)
                {
                    case (TagType.ISO15693ASK10):
                        // Both types send the same "MOD 156" and differ only in the value after
                        // "SRI SS": 10 or 100.
                        local_devicehandle.sendRequest("MOD 156");
                        // Only the first answer line is checked. An empty answer makes the indexer
                        // throw ArgumentOutOfRangeException, which none of the catch clauses below
                        // handles, so it reaches the caller unwrapped.
                        if (!local_devicehandle.readAnswer().answerstrings[0].StartsWith("OK!"))
                        {
                            throw new InvalidOperationException("Setting tag type failed!");
                        }
                        local_devicehandle.sendRequest("SRI SS 10");
                        if (!local_devicehandle.readAnswer().answerstrings[0].StartsWith("OK!"))
                        {
                            throw new InvalidOperationException("Setting tag type failed!");
                        }
                        break;
                    case (TagType.ISO15693ASK100):
                        local_devicehandle.sendRequest("MOD 156");
                        if (!local_devicehandle.readAnswer().answerstrings[0].StartsWith("OK!"))
                        {
                            throw new InvalidOperationException("Setting tag type failed!");
                        }
                        local_devicehandle.sendRequest("SRI SS 100");
                        if (!local_devicehandle.readAnswer().answerstrings[0].StartsWith("OK!"))
                        {
                            throw new InvalidOperationException("Setting tag type failed!");
                        }
                        break;
                    default:
                        // Unsupported types throw ArgumentOutOfRangeException, which also passes
                        // through unwrapped.
                        throw new ArgumentOutOfRangeException("tagType", "Unsupported tag type encountered!");
                }
            }
            catch (ObjectDisposedException e)
            {
                throw new ObjectDisposedException("Reader communication connection seems to have been disposed!", e);
            }
            catch (InvalidOperationException e)
            {
                // The InvalidOperationExceptions thrown above are caught here and wrapped once
                // more, so the message appears twice in the exception chain.
                throw new InvalidOperationException("Setting tag type failed!", e);
            }
            catch (TimeoutException e)
            {
                throw new TimeoutException("Setting tag type timed out!", e);
            }
            // Stored only after both commands were confirmed. After a failure, local_lastTagType
            // keeps the old type, so callers comparing against it will configure again next time.
            local_lastTagType = tagType;
        }
        #endregion
        #region Function: _computeBlockSize
        /// <summary>
        /// Compute the size of a block on a tag.
        /// </summary>
        /// <param name="tag">Tag object representing the tag in whose metric terms the block size shall be computed</param>
        /// <returns>Number of bytes a block can hold</returns>
        internal static int _computeBlockSize(RfidTag tag)
        {
            // Only the tag id prefix decides: an id starting with "E00801" or "E00803" gives 8
            // bytes per block, and every other id gives 4. A null TagId would make StartsWith
            // throw, which the write methods report as a block size failure.
            if (tag.TagId.StartsWith("E00801") || tag.TagId.StartsWith("E00803"))
            {
                return 8;
            }
            else
            {
                return 4;
            }
        }
        #endregion
        #region Function: _getErrorString
        /// <summary>
        /// Converts the MLX error code into an easily readable error string.
        /// </summary>
        /// <param name="toParse">The ASCII representing the error code returned by the reader</param>
        /// <returns>Meaning of the received MLX error code if the input is recognized, an empty string else</returns>
        internal string _getErrorString(string toParse)
        {
            // An empty result means no known error, and callers test the length of the result.
            string retVal = "";
            // Only the first three characters choose the case, so input shorter than three
            // characters throws here.
            switch (toParse.Substring(0, 3))
            {
                case "ACE":
                    retVal = "An access error occurred - wrong password?";
                    break;
                case "CER":
                    // CER yields an empty string, so callers treat it like an unknown code rather
                    // than an error.
                    retVal = "";
                    break;
                case "FLE":
                    retVal = "The fifo containes too much data - data might be corrputed. Try reading less data at once";
                    break;
                case "HBE":
                    // The code after the HBE prefix starts at index 4: "HBE 04" gives "04" and the
                    // locked-memory message. Unlisted codes share the unknown-error message with
                    // 00 and 0F.
                    if (toParse.Length > 4)
                    {
                        switch (toParse.Substring(4))
                        {
                            case "00":
                            case "0F":
                                retVal = "Unknown tag error occurred - does tag support command?";
                                break;
                            case "03":
                                retVal = "Memory location does not exist or PC value not supported by tag";
                                break;
                            case "04":
                                retVal = "Memory of tag was locked";
                                break;
                            case "0B":
                                retVal = "Tag doesn't have enough power to perform command";
                                break;
                            default:
                                retVal = "Unknown tag error occurred - does tag support command?";
                                break;
                        }
                    }
                    else
                    {
                        retVal = "Tag error without error code occurred - does tag support command?";
                    }
                    break;
                case "RDL":
                case "DAT":
                    retVal = "Data read was too long - please restrict expected data of answer string to 120 chars";
                    break;
                case "TCE":
                    retVal = "Tag communication error encountered";
                    break;
                case "TMT":
                    retVal = "Too many tags encountered";
                    break;
                case "CLD":
                    retVal = "Collision detected - please make sure that only one tag is in the field or use addressed mode / multislot inventory";
                    break;
            }
            // Codes outside the switch also return the empty string.
            return retVal;
        }
        #endregion
        #region Function: _getISO15693Errorstring
        /// <summary>
        /// Converts the ISO15693 error code into an easily readable error string.
        /// </summary>
        /// <param name="answer">The ASCII representing the error code returned by the tag</param>
        /// <returns>Meaning of the received ISO15693 error code if the input is recognized, a generic message else</returns>
        internal string _getISO15693Errorstring(string answer)
        {
            // Matched exactly against two uppercase hex characters, as sliced from the data line.
            // "12" gives the locked-block message, while lowercase "0f" or any unlisted code falls
            // to the generic text.
            switch (answer)
            {
                case "01":
                    return "The command sent to the tag is not supported by it";
                case "02":
                    return "The command sent was not recognized by the tag - format error?";
                case "03":
                    return "The option is not supported by the tag";
                case "0F":
                    return "Unkown error reported by the tag";
                case "10":
                    return "The specified block is not available on the tag";
                case "11":
                    return "The specified tag block is already locked and cannot be locked again";
                case "12":
                    return "The specified tag block is locked and its contents cannot be changed";
                case "13":
                    return "The specified tag block was not successfully programmed";
                case "14":
                    return "The specified tag block was not successfully locked";
                default:
                    // Never empty, unlike _getErrorString, so the messages built from this always
                    // carry some text.
                    return "Custom tag error code received";
            }
        }
        #endregion

        #endregion
    }
}
