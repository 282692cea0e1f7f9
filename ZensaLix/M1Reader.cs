/*
 * Drives an RFID reader module through an ICommunicationInterface by building hex command frames
 * and checking hex replies with _checkCRC. Most frames are a carriage return, the hex payload,
 * four CRC digits from _computeCRC and a closing carriage return. Synchronous operations hold the
 * _isBusy monitor for their whole exchange: antenna and pin control, single tag ID reads, and
 * block reads, writes and locks. The tag ID reading modes instead store their settings in shared
 * fields and start a background thread that takes the same monitor and runs one of the
 * _Async...ReaderMethod loops. Tag IDs and block data reach callers through two queues drained by
 * FetchNextTag and FetchNextBlock, with events announcing each result and each completion. Worker
 * errors are stored in _AsynchronousException and signalled by AsynchronousExceptionEvent rather
 * than thrown, and continuous reads stop only after CancelContinuousTagIdRead clears _continueRead
 * and the worker completes its exchange with the reader.
 */
using CommunicationInterfaces;
using System;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;

namespace ZensaLix
{
    /// <summary>
    /// The class has one communication handle and one _isBusy monitor. Every command method except
    /// ReaderDirectSend and ReaderDirectRead takes the monitor before sending, and each waits for
    /// its reply before releasing it, so only one exchange is in flight at a time.
    /// </summary>
    public class M1Reader : IDisposable, IRfidReader
    {
        #region references
        protected internal USBDevice USBInterface = null;
        protected internal string local_IPAddress = "";
        protected internal int local_TCPPort = 10001;
        protected internal string local_COMPort = "";
        internal string _firmwareVersion = "M1";              // firmware version of the M1 module (No hardware distinction!)
        internal string _hardwareVersion = "unknown";
        /// <summary>
        /// These counts bound the pin checks in SetOutputPinHigh and GetInputPinIsHigh. With the
        /// default of 4, pin numbers 1 to 4 are accepted.
        /// </summary>
        internal int _numberInputPins = 4;
        internal int _numberOutputPins = 4;
        /// <summary>
        /// How many read timeouts a constructor waits through for the reader's first answer before
        /// it gives up on a reader that never answers.
        /// </summary>
        internal const int InitReadTimeouts = 3;
        protected internal ReaderType local_readerType = ReaderType.QuasarMR1;

        //predefined events
        public event EventHandler InventoryCompletedEvent;
        /// <summary>
        /// All events carry empty EventArgs, so handlers fetch results through FetchNextTag,
        /// FetchNextBlock or AsynchronousException(). TagIdReadCompleted, ReadBlockCompleted,
        /// WriteBlockCompleted and BlockLockCompleted are raised after _isBusy is released. The
        /// per-result events and InventoryCompletedEvent fire while the monitor is still held, on
        /// the worker thread for the continuous modes.
        /// </summary>
        public event EventHandler TagIdReadEvent;
        public event EventHandler TagIdReadCompletedEvent;
        public event EventHandler BlockLockedEvent;
        public event EventHandler BlockLockCompletedEvent;
        public event EventHandler ReadBlockEvent;
        public event EventHandler ReadBlockCompletedEvent;
        public event EventHandler WriteBlockEvent;
        public event EventHandler WriteBlockCompletedEvent;
        public event EventHandler WriteAfiEvent;
        public event EventHandler WriteAfiCompletedEvent;
        public event EventHandler LockAfiEvent;
        public event EventHandler LockAfiCompletedEvent;
        public event EventHandler AsynchronousExceptionEvent;

        //helpers for asynchronous reading		
        protected internal CommunicationInterfaces.ICommunicationInterface local_devicehandle;
        /// <summary>
        /// Holds the most recent worker-thread error. Each new error replaces it and nothing resets
        /// it, so a handler of AsynchronousExceptionEvent should read it through
        /// AsynchronousException() before a later error overwrites it.
        /// </summary>
        private Exception _AsynchronousException = new Exception("No exception has occurred");
        /// <summary>
        /// Refers only to the most recently started worker. Each start method replaces it without
        /// waiting for an earlier thread; only _isBusy keeps two workers from talking to the reader
        /// at once.
        /// </summary>
        private Thread _AsyncRead;
        internal string _Serialnumber = "unknown";
        /// <summary>
        /// Filled by ReadSingleTagId and by every worker, and drained by FetchNextTag. It is locked
        /// on its own object, independent of _isBusy, so callers can fetch tags while a worker
        /// still owns the port.
        /// </summary>
        private Queue<RfidTag> _TagQueue = new Queue<RfidTag>();
        /// <summary>
        /// Holds one hex string per successful ReadDataFromTag(tag, startBlock, numberBlocks) call,
        /// covering all requested blocks. The byte[] overload bypasses this queue.
        /// </summary>
        private Queue<string> _BlockQueue = new Queue<string>();
        /// <summary>
        /// _TagType, _AFIFlag, _AFI_Async and _ONT are written by the start methods only after they
        /// hold _isBusy, so they cannot change the settings of a worker that still owns the
        /// monitor. Workers copy the AFI settings to locals at start but read _TagType again for
        /// every reply.
        /// </summary>
        private TagType _TagType = TagType.ISO15693;
        /// <summary>
        /// Read each time a command is built: it selects the second character of the frame, "8" or
        /// "0", and "C" or "4" for locks. It is also read when a worker finishes, where it decides
        /// whether the closing frame is sent.
        /// </summary>
        private bool _RF_Flag = true;       // flag for the RF field power
        /// <summary>
        /// Cleared without a lock by CancelContinuousTagIdRead and polled by the workers between
        /// reads. _AsyncUCReaderMethod and _AsyncSCReaderMethod set it back to true after sending
        /// their cancel, so they can keep reading until the acknowledgment arrives.
        /// </summary>
        private bool _continueRead;  // flag denoting if the asynchronous reading should be continued
        /// <summary>
        /// Monitor is re-entrant, so the thread that already holds it passes TryEnter again,
        /// including an event handler running on the caller or on the worker. Other threads wait at
        /// most 100 ms (50 ms in the workers) and then fail.
        /// </summary>
        private object _isBusy = new object(); // reader object is only to be used by a single thread at a time
        private bool _AFIFlag = false;
        private byte _AFI_Async = 0;
        /// <summary>
        /// ReadTagIdsRepeatedly sets this to false. When true, _AsyncSCReaderMethod adds 8 to the
        /// first command byte.
        /// </summary>
        private bool _ONT = false;			// flag for reader "only new tags" feature
        /// <summary>
        /// This byte holds the selected antenna, one-based; the port register holds it less one,
        /// and SetOutputPinHigh sets the output pin bits in that register value.
        /// </summary>
        protected internal byte local_currentAntenna = 1;
        #endregion

        #region getter/setter
        public USBDevice GetUSBDevice()
        {
            return (USBInterface);
        }

        public string GetCOMPort()
        {
            return (local_COMPort);
        }

        public string GetIPAddress()
        {
            return (local_IPAddress);
        }

        public int GetTCPPort()
        {
            return (local_TCPPort);
        }

        public string GetFirmwareversion()
        {
            return (_firmwareVersion);
        }

        public string GetHardwareversion()
        {
            return (_hardwareVersion);
        }

        public ReaderType GetReaderType()
        {
            return (local_readerType);
        }

        /// <summary>
        /// The transport tests look only at which setting is filled in: isIPBased and isSerialBased
        /// want a non-empty IP address or COM port name, and isUSBBased a non-null USB device.
        /// </summary>
        public bool isIPBased()
        {
            return (local_IPAddress.Length > 0);
        }

        public bool isUSBBased()
        {
            return (USBInterface != null);
        }

        public bool isSerialBased()
        {
            return (local_COMPort.Length > 0);
        }

        public int GetNumberInputPins()
        {
            return (_numberInputPins);
        }

        public int GetNumberOutputPins()
        {
            return (_numberOutputPins);
        }

        /// <summary>
        /// Returns the last error recorded by a worker thread, or the initial placeholder if none
        /// occurred. Worker failures are reported only here and through AsynchronousExceptionEvent;
        /// they are never thrown to the caller that started the read.
        /// </summary>
        public Exception AsynchronousException()
        {
            return (_AsynchronousException);
        }

        public string ReaderSerialNumber()
        {
            return (_Serialnumber);
        }

        #endregion

        // ==================== Common reader properties ====================
        #region Common reader properties

        public Exception AsyncronousException()
        {
            // Returns the same field as AsynchronousException().
            return (_AsynchronousException);
        }

        /// <summary>
        /// Sends a raw hex payload. The CRC is computed over toSend and a carriage return is
        /// appended, but unlike the built-in commands no leading carriage return is added and
        /// _isBusy is not taken. toSend must be hex digit pairs because _computeCRC parses it;
        /// other text fails there and surfaces as "Sending data to reader failed". For example,
        /// "01" goes out as "011189" followed by a carriage return.
        /// </summary>
        public void ReaderDirectSend(string toSend)
        {
            if (toSend == null)
            {
                throw new ArgumentNullException("toSend", "No string passed to ReaderDirectSend()");
            }
            try
            {
                string crc = _computeCRC(toSend);
                local_devicehandle.send(toSend + crc + "\r");
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Sending data to reader failed", e);
            }
        }

        /// <summary>
        /// Returns one reply with its last four characters, the CRC position, cut off; the CRC is
        /// not checked. A reply shorter than four characters makes Substring throw, reported as
        /// "Reading failed". A timeout is rethrown as a new TimeoutException, so callers can retry
        /// the way the command methods do.
        /// </summary>
        public string ReaderDirectRead()
        {
            try
            {
                string reply = local_devicehandle.read();
                return (reply.Substring(0, reply.Length - 4));
            }
            catch (System.TimeoutException te)
            {
                throw new System.TimeoutException("A reading timeout occurred", te);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Reading failed", e);
            }
        }

        public bool RFFieldEnabled()
        {
            return (_RF_Flag);
        }

        /// <summary>
        /// Enabled/disables the reader's RF field. Simultaneously returns new setting
        /// </summary>
        /// <param name="setting">true: RF field on, false: RF field off</param>
        /// <returns>new setting</returns>
        public bool RFFieldEnabled(bool setting)
        {
            // Only the flag changes; no command is sent here. The new setting reaches the reader
            // with the next command frame that embeds it.
            _RF_Flag = setting;
            return (_RF_Flag);
        }

        /// <summary>
        /// Waits up to 100 ms for the monitor and releases it at once, so true means another thread
        /// held it for that whole time. Because Monitor is re-entrant, a call from the thread that
        /// owns the monitor returns false, for example from a handler of an event raised under the
        /// lock. The answer can be outdated as soon as it returns.
        /// </summary>
        public bool IsBusy()
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                return (true);
            }
            else
            {
                Monitor.Exit(_isBusy);
                return (false);
            }
        }

        /// <summary>
        /// Returns the stored value. After SetOutputPinHigh this includes the pin bits and is no
        /// longer only the antenna number.
        /// </summary>
        public int AntennaSelected()
        {
            return (local_currentAntenna);
        }

        /// <summary>
        /// Antennas 1 to 16 map to register values 0x00 to 0x0F, sent as two hex digits after the
        /// fixed "420801" part: antenna 1 sends "00" and antenna 16 sends "0F". The value sent is
        /// setting - 1 alone, so any pin bits that SetOutputPinHigh had merged into the register
        /// are replaced.
        /// </summary>
        public int AntennaSelected(int setting)
        {
            // sanity check
            if ((setting > 16) || (setting < 1))
            {
                throw new ArgumentOutOfRangeException("setting", "Please choose an antenna between 1 and 16!");
            }
            // Antenna selecting could result in System.NullReferenceExceptions when issued while some other access is still in progress. 
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Could not acquire communication port!");
            }
            // The outer try has no catch, so exceptions from the inner handlers reach the caller
            // unwrapped a second time. The finally still releases the monitor on every path.
            try
            {
                try
                {
                    // The CRC covers the payload between the carriage returns. The payload text is
                    // therefore built twice, once to send and once for _computeCRC, and both
                    // copies must stay identical.
                    local_devicehandle.send("\r2" + (_RF_Flag ? "8" : "0") + "420801" + (setting - 1).ToString("X2") + _computeCRC("2" + (_RF_Flag ? "8" : "0") + "420801" + (setting - 1).ToString("X2")) + "\r");
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("Sending command to reader failed", e);
                }
                string reading = "";
                bool complete = false;
                // Read timeouts are swallowed and the read is retried without limit, so this waits
                // for a reply while holding _isBusy. Any other read failure ends the wait with an
                // exception.
                while (!complete)
                {
                    try
                    {
                        reading = local_devicehandle.read();
                        complete = true;
                    }
                    catch (System.TimeoutException)
                    {
                    }
                    catch (Exception e)
                    {
                        throw new InvalidOperationException("Reading answer from reader failed", e);
                    }
                }
                // Only this exact reply, compared as a whole string, counts as success. On any
                // other reply local_currentAntenna keeps its previous value.
                if (reading != "426116")
                {
                    throw new InvalidOperationException("Setting antenna failed!");
                }
                // The stored value is the one-based setting; the register holds setting - 1.
                local_currentAntenna = (byte)(setting);
                return (local_currentAntenna);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        /// <summary>
        /// Output pins share the register that holds the antenna value. The pin's bit is set or
        /// cleared in local_currentAntenna - 1, the result is sent with the antenna command, and
        /// local_currentAntenna is updated only after the expected reply. Any exception, including
        /// "Setting output pin failed!", reaches the caller as the inner exception of "Reader
        /// communication failed".
        /// </summary>
        public void SetOutputPinHigh(int pinNo, bool isHigh)
        {
            // sanity checks
            if ((pinNo > _numberOutputPins) || (pinNo < 1))
            {
                throw new System.ArgumentOutOfRangeException("pinNo", "The output pin number should be between 1 and 4");
            }
            // Setting the pins could result in System.NullReferenceExceptions when issued while some other access is still in progress. 
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Could not acquire communication port!");
            }
            try
            {
                if (isHigh)
                {
                    // The output pin bit (pin 1 is 0x01 up to pin 4 is 0x08) is merged with the
                    // register value local_currentAntenna - 1 and written using the same 42 command
                    // as antenna selection. For example, antenna 2 with pin 3 high sends 0x04 | 0x01 = "05".
                    local_devicehandle.send("\r2" + (_RF_Flag ? "8" : "0") + "420801" + ((1 << (pinNo - 1)) | (local_currentAntenna - 1)).ToString("X2") + _computeCRC("2" + (_RF_Flag ? "8" : "0") + "420801" + ((1 << (pinNo - 1)) | (local_currentAntenna - 1)).ToString("X2")) + "\r");
                }
                else
                {
                    // Clearing masks the pin's bit out of the current register value. With
                    // register 0x05 and pin 3, ~0x04 & 0x05 = 0x01, so "01" is sent.
                    local_devicehandle.send("\r2" + (_RF_Flag ? "8" : "0") + "420801" + ((~(1 << (pinNo - 1)) & (local_currentAntenna - 1))).ToString("X2") + _computeCRC("2" + (_RF_Flag ? "8" : "0") + "420801" + ((~(1 << (pinNo - 1)) & (local_currentAntenna - 1))).ToString("X2")) + "\r");
                }

                string reading = "";
                bool complete = false;
                // Unlike AntennaSelected, read failures other than timeouts propagate to the outer
                // catch and are wrapped there.
                while (!complete)
                {
                    try
                    {
                        reading = local_devicehandle.read();
                        complete = true;
                    }
                    catch (System.TimeoutException)
                    {
                    }
                }
                if (reading != "426116")
                {
                    throw new InvalidOperationException("Setting output pin failed!");
                }
                else
                {
                    if (isHigh)
                    {
                        // Stores the register value plus one so the field stays one-based. Antenna
                        // 2 (register 0x01) with pin 3 set gives 0x05, stored as 6, and
                        // AntennaSelected() then returns 6.
                        local_currentAntenna = (byte)(((1 << (pinNo - 1)) | (local_currentAntenna - 1)) + 1);
                    }
                    else
                    {
                        // Clearing pin 3 from a stored 6 gives (~0x04 & 0x05) + 1 = 2, which is
                        // antenna 2 again.
                        local_currentAntenna = (byte)(((~(1 << (pinNo - 1))) & (local_currentAntenna - 1)) + 1);
                    }
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Reader communication failed", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        /// <summary>
        /// Sends the "22" query with no arguments and expects a CRC-checked reply that starts with
        /// "22". The port byte is parsed from characters 2 and 3 as hex. A reply that fails the
        /// check, or a read failure other than a timeout, surfaces as the inner exception of
        /// "Reader communication failed".
        /// </summary>
        public bool GetInputPinIsHigh(int pinNo)
        {
            // sanity checks
            if ((pinNo > _numberInputPins) || (pinNo < 1))
            {
                throw new System.ArgumentOutOfRangeException("pinNo", "The input pin number should be between 1 and 4");
            }
            // Reading any pin could result in System.NullReferenceExceptions when issued while some other access is still in progress. 
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Could not acquire communication port!");
            }
            try
            {
                local_devicehandle.send("\r2" + (_RF_Flag ? "8" : "0") + "220801" + _computeCRC("2" + (_RF_Flag ? "8" : "0") + "220801") + "\r");
                string reading = "";
                bool complete = false;
                while (!complete)
                {
                    try
                    {
                        reading = local_devicehandle.read();
                        complete = true;
                    }
                    catch (System.TimeoutException)
                    {

                    }
                }
                if ((reading.StartsWith("22") && _checkCRC(reading)) == false)
                {
                    throw new InvalidOperationException("Reading input pin failed!");
                }
                else
                {
                    // The two hex characters after "22" are the port byte. Input pin n maps to
                    // bit n+3, so pins 1 to 4 read bits 0x10 to 0x80; for example, "F0" reports
                    // all four pins as high.
                    return ((Convert.ToByte(reading.Substring(2, 2), 16) & (1 << (pinNo + 3))) > 0);
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Reader communication failed", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        /// <summary>
        /// Accepts exactly the six types that _computeTagType can encode, so an accepted type never
        /// makes command building throw. _computeBlockSize has no case for Auto, however, and
        /// returns 0 for it.
        /// </summary>
        public bool TagTypeSupported(TagType tagType)
        {
            switch (tagType)
            {
                case TagType.ISO15693: return (true);
                case TagType.TagItHF: return (true);
                case TagType.PicoTag: return (true);
                case TagType.Auto: return (true);
                case TagType.ISO14443A: return (true);
                case TagType.ICodeSL1: return (true);
                default: return (false);
            }
        }

        /// <summary>
        /// Cancelling only clears _continueRead. The spin then waits in 50 ms steps until whichever
        /// call or worker owns _isBusy releases it; for a continuous read that happens after the
        /// reader acknowledges the cancel, and a single unique-tag read is waited for until its
        /// inventory ends. The monitor is not released afterwards, so later calls from other
        /// threads fail to acquire it.
        /// </summary>
        public void Close()
        {
            CancelContinuousTagIdRead();
            while (!Monitor.TryEnter(_isBusy, 50))
            {
            }
            local_devicehandle.CloseConnection();
        }

        #endregion

        // ==================== IDisposable-Interface ====================
        #region IDisposable-Interface

        private bool isDisposed = false;
        /// <summary>
        /// Performs the same shutdown as Close; once the isDisposed flag is set, later calls do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// With disposing false nothing is touched, but the object is still marked disposed, so a
        /// later Dispose(true) will not close the connection.
        /// </summary>
        internal void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    CancelContinuousTagIdRead();
                    while (!Monitor.TryEnter(_isBusy, 50))
                    {
                    }
                    local_devicehandle.CloseConnection();
                }
            }
            isDisposed = true;
        }
        #endregion

        // ==================== IBasicReader-Interface ====================
        #region IBasicReader-Interface

        public void LockTagBlock(int block, RfidTag tag)
        {
            // sanity checks
            if (tag == null)
            {
                throw new ArgumentNullException("tag", "No tag was passed!");
            }
            if (block < 0)
            {
                throw new ArgumentOutOfRangeException("block", "The number of the block to be locked cannot be negative");
            }
            // Locking blocks could result in System.NullReferenceExceptions when issued while some other access is still in progress. 
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                // Uses the same "44" command as the writes, but with "C" or "4" as the second
                // character instead of "8" or "0", a block count of "01" and no data. The block
                // number is offset by _computeStartBlock: locking block 1 of an ISO15693 tag whose
                // ID starts with "60" sends "04". ToString("X2") sets only a minimum width, so
                // block numbers above 255 print as three digits.
                local_devicehandle.send("\r6" + (_RF_Flag ? "C" : "4") + "44" + _computeTagType(tag.Type) + tag.TagId + (block + _computeStartBlock(tag)).ToString("X2") + "01" + _computeCRC("6" + (_RF_Flag ? "C" : "4") + "44" + _computeTagType(tag.Type) + tag.TagId + (block + _computeStartBlock(tag)).ToString("X2") + "01") + "\r");
                string reading = "";
                bool complete = false;
                while (!complete)
                {
                    try
                    {
                        reading = local_devicehandle.read();
                        complete = true;
                    }
                    catch (System.TimeoutException)
                    {

                    }
                }
                if ((reading.StartsWith("44") && _checkCRC(reading)) == false)
                {
                    throw new InvalidOperationException("Locking tag block failed");
                }
                // BlockLockedEvent fires under _isBusy and only after a valid reply.
                // BlockLockCompletedEvent in the finally fires after release on success and on
                // failure alike, but not when the monitor could not be taken, because that throw
                // happens before the try. The other synchronous methods follow the same pattern.
                if (BlockLockedEvent != null)
                {
                    BlockLockedEvent(this, new EventArgs());
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Communication error with reader", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
                if (BlockLockCompletedEvent != null)
                {
                    BlockLockCompletedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// The tagless lock variants are not supported and always throw.
        /// </summary>
        public void LockTagBlock(int block)
        {
            throw new InvalidOperationException("This version of the Quasar does not support locking tag blocks without given tag");
        }

        public void LockTagBlocksContinuously(int block)
        {
            throw new InvalidOperationException("This version of the Quasar does not support locking tag blocks without given tag");
        }

        /// <summary>
        /// Raises BlockLockCompletedEvent before throwing. The read, write and AFI cancel methods
        /// below raise their events in the same way.
        /// </summary>
        public void CancelContinuousLockTagBlock()
        {
            if (BlockLockCompletedEvent != null)
            {
                BlockLockCompletedEvent(this, new EventArgs());
            }
            throw new InvalidOperationException("This version of the Quasar does not support locking tag blocks without given tag");
        }

        /// <summary>
        /// Runs one inventory with an AFI filter. The frame is "3" plus the RF digit, then command
        /// "14", the two-digit tag type code and the AFI. A CRC-valid "14" reply becomes one
        /// RfidTag in _TagQueue. Any other reply counts as no tag: only InventoryCompletedEvent
        /// fires, and no exception is thrown.
        /// </summary>
        public void ReadSingleTagId(TagType tagType, byte afi)
        {
            // Reading single tag Ids could result in System.NullReferenceExceptions when issued while some other access is still in progress. 
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                local_devicehandle.send("\r3" + (_RF_Flag ? "8" : "0") + "14" + _computeTagType(tagType) + afi.ToString("X2") + _computeCRC("3" + (_RF_Flag ? "8" : "0") + "14" + _computeTagType(tagType) + afi.ToString("X2")) + "\r");
                string reading = "";
                bool complete = false;
                while (!complete)
                {
                    try
                    {
                        reading = local_devicehandle.read();
                        complete = true;
                    }
                    catch (System.TimeoutException)
                    {

                    }
                }
                if (reading.StartsWith("14") && _checkCRC(reading))
                {
                    if (tagType == TagType.Auto)
                    {
                        // In Auto mode the reply carries the type code after "14": its second
                        // digit, character 3, picks the type, and the ID starts at character 4.
                        // For example, "1401" followed by 16 ID digits and 4 CRC digits (24
                        // characters) yields ISO15693 with ID Substring(4, 16). An unlisted digit
                        // throws, and the caller sees "Communication error with reader".
                        switch (reading.Substring(3, 1))
                        {
                            case "1":
                            case "B": tagType = TagType.ISO15693; break;
                            case "2": tagType = TagType.ICodeSL1; break;
                            case "3": tagType = TagType.TagItHF; break;
                            case "4": tagType = TagType.ISO14443A; break;
                            case "6": tagType = TagType.PicoTag; break;
                            default: throw new InvalidOperationException("Unknown tag type encountered");
                        }
                        reading = reading.Substring(4, (reading.Length - 8));
                    }
                    else
                    {
                        // With a fixed type, only "14" and the CRC are stripped: a 22-character
                        // reply gives a 16-character ID from Substring(2, 16).
                        reading = reading.Substring(2, (reading.Length - 6));
                    }
                    RfidTag tag = new RfidTag(tagType);
                    tag.TagId = reading;
                    tag.Afi = afi;
                    // _TagQueue is written here and by the worker threads while callers drain it,
                    // so every access locks the queue itself.
                    lock (_TagQueue) { _TagQueue.Enqueue(tag); }
                    // On success the events fire in this order: TagIdReadEvent, then
                    // InventoryCompletedEvent, both under _isBusy, then TagIdReadCompletedEvent
                    // after release.
                    if (TagIdReadEvent != null)
                    {
                        TagIdReadEvent(this, new EventArgs());
                    }
                    if (InventoryCompletedEvent != null)
                    {
                        InventoryCompletedEvent(this, new EventArgs());
                    }
                }
                else
                {
                    if (InventoryCompletedEvent != null)
                    {
                        InventoryCompletedEvent(this, new EventArgs());
                    }
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Communication error with reader", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// The same exchange without an AFI: the first digit is "2", no AFI byte is sent, and the
        /// tag's Afi is not assigned.
        /// </summary>
        public void ReadSingleTagId(TagType tagType)
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                bool complete = false;
                string reading = "";
                local_devicehandle.send("\r2" + (_RF_Flag ? "8" : "0") + "14" + _computeTagType(tagType) + _computeCRC("2" + (_RF_Flag ? "8" : "0") + "14" + _computeTagType(tagType)) + "\r");
                while (!complete)
                {
                    try
                    {
                        reading = local_devicehandle.read();
                        complete = true;
                    }
                    catch (System.TimeoutException)
                    {

                    }
                }
                if (reading.StartsWith("14") && _checkCRC(reading))
                {
                    if (tagType == TagType.Auto)
                    {
                        switch (reading.Substring(3, 1))
                        {
                            case "1":
                            case "B": tagType = TagType.ISO15693; break;
                            case "2": tagType = TagType.ICodeSL1; break;
                            case "3": tagType = TagType.TagItHF; break;
                            case "4": tagType = TagType.ISO14443A; break;
                            case "6": tagType = TagType.PicoTag; break;
                            default: throw new InvalidOperationException("Unknown tag type encountered");
                        }
                        reading = reading.Substring(4, (reading.Length - 8));
                    }
                    else
                    {
                        reading = reading.Substring(2, (reading.Length - 6));
                    }
                    RfidTag tag = new RfidTag(tagType);
                    tag.TagId = reading;
                    lock (_TagQueue) { _TagQueue.Enqueue(tag); }
                    if (TagIdReadEvent != null)
                    {
                        TagIdReadEvent(this, new EventArgs());
                    }
                    if (InventoryCompletedEvent != null)
                    {
                        InventoryCompletedEvent(this, new EventArgs());
                    }
                }
                else
                {
                    if (InventoryCompletedEvent != null)
                    {
                        InventoryCompletedEvent(this, new EventArgs());
                    }
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Communication error with reader", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Only records the read settings and starts a background worker running
        /// _AsyncSCReaderMethod; the call returns at once. It releases _isBusy in its finally,
        /// after which the worker has 50 ms to acquire it. If another call takes the monitor first,
        /// the worker gives up and reports "Reader was busy" through AsynchronousExceptionEvent.
        /// _ONT is not touched here and keeps its current value.
        /// </summary>
        public void ReadTagIdsContinuously(TagType tagType, byte afi)
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                _TagType = tagType;
                _AFIFlag = true;
                _AFI_Async = afi;
                _continueRead = true;
                _AsyncRead = new Thread(new ThreadStart(_AsyncSCReaderMethod));
                // A background thread does not keep the process running, so a read still in
                // progress ends with the process.
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
            }
            catch (Exception e)
            {
                // Only a failure to create or start the thread is thrown here. Everything the
                // worker meets later goes to AsynchronousExceptionEvent instead.
                throw new InvalidOperationException("Couldn't start asynchronous worker thread", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        public void ReadTagIdsContinuously(TagType tagType)
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                _TagType = tagType;
                _AFIFlag = false;
                _AFI_Async = 0;
                _continueRead = true;
                _AsyncRead = new Thread(new ThreadStart(_AsyncSCReaderMethod));
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Couldn't start asynchronous worker thread", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        /// <summary>
        /// Starts the same worker as ReadTagIdsContinuously, _AsyncSCReaderMethod, but also sets
        /// _ONT to false.
        /// </summary>
        public void ReadTagIdsRepeatedly(TagType tagType, byte afi)
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                _AFIFlag = true;
                _AFI_Async = afi;
                _TagType = tagType;
                _ONT = false;
                _continueRead = true;
                _AsyncRead = new Thread(new ThreadStart(_AsyncSCReaderMethod));
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("ReadTagIdsRepeatedly(TagType, byte): Could not start asynchronous worker thread", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        public void ReadTagIdsRepeatedly(TagType tagType)
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                _AFIFlag = false;
                _AFI_Async = 0;
                _TagType = tagType;
                _ONT = false;
                _continueRead = true;
                _AsyncRead = new Thread(new ThreadStart(_AsyncSCReaderMethod));
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("ReadTagIdsRepeatedly(TagType): Could not start asynchronous worker thread", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        /// <summary>
        /// Starts _AsyncUReaderMethod, which runs one inventory and ends at its terminator.
        /// _continueRead is not set here because that worker does not use it to stop.
        /// </summary>
        public void ReadUniqueTagIds(TagType tagType, byte afi)
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                _TagType = tagType;
                _AFIFlag = true;
                _AFI_Async = afi;
                _AsyncRead = new Thread(new ThreadStart(_AsyncUReaderMethod));
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Couldn't start asynchronous worker thread", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        public void ReadUniqueTagIds(TagType tagType)
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                _TagType = tagType;
                _AFIFlag = false;
                _AFI_Async = 0;
                _AsyncRead = new Thread(new ThreadStart(_AsyncUReaderMethod));
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Couldn't start asynchronous worker thread", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        /// <summary>
        /// Starts _AsyncURReaderMethod, which repeats single inventories and checks _continueRead
        /// only between them.
        /// </summary>
        public void ReadUniqueTagIdsRepeatedly(TagType tagType, byte afi)
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                _TagType = tagType;
                _AFIFlag = true;
                _AFI_Async = afi;
                _continueRead = true;
                _AsyncRead = new Thread(new ThreadStart(_AsyncURReaderMethod));
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Couldn't start asynchronous worker thread", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        public void ReadUniqueTagIdsRepeatedly(TagType tagType)
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                _TagType = tagType;
                _AFIFlag = false;
                _AFI_Async = 0;
                _continueRead = true;
                _AsyncRead = new Thread(new ThreadStart(_AsyncURReaderMethod));
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Couldn't start asynchronous worker thread", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        /// <summary>
        /// Starts _AsyncUCReaderMethod, the continuous mode, which ends normally only after the
        /// reader acknowledges a cancel.
        /// </summary>
        public void ReadUniqueTagIdsContinuously(TagType tagType, byte afi)
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                _TagType = tagType;
                _AFIFlag = true;
                _AFI_Async = afi;
                _continueRead = true;
                _AsyncRead = new Thread(new ThreadStart(_AsyncUCReaderMethod));
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Couldn't start asynchronous worker thread", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        public void ReadUniqueTagIdsContinuously(TagType tagType)
        {
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                _TagType = tagType;
                _AFIFlag = false;
                _AFI_Async = 0;
                _continueRead = true;
                _AsyncRead = new Thread(new ThreadStart(_AsyncUCReaderMethod));
                _AsyncRead.IsBackground = true;
                _AsyncRead.Start();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Couldn't start asynchronous worker thread", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
            }
        }

        /// <summary>
        /// Only clears the flag. The workers notice it at their next poll, and the continuous
        /// workers then still exchange a cancel with the reader, so reading stops some time after
        /// this returns. TagIdReadCompletedEvent, or Close, marks the actual end.
        /// </summary>
        public void CancelContinuousTagIdRead()
        {
            _continueRead = false;
        }

        /// <summary>
        /// Reads numberBlocks blocks with one "24" command. The offset from _computeStartBlock is
        /// added to the start block, so PicoTag block 2 is sent as "05", and the count is sent as
        /// two hex digits. The reply's payload is queued as one hex string for FetchNextBlock. A
        /// reply without the "24" prefix or with a bad CRC throws, wrapped as "Communication error
        /// with reader".
        /// </summary>
        public void ReadDataFromTag(RfidTag tag, int startBlock, int numberBlocks)
        {
            // sanity checks
            if (tag == null)
            {
                throw new ArgumentNullException("tag", "No tag was passed!");
            }
            if (startBlock < 0)
            {
                throw new ArgumentOutOfRangeException("startBlock", "The startBlock parameter has to be zero or greater (depends on tag type)");
            }
            if (numberBlocks < 1)
            {
                throw new ArgumentOutOfRangeException("numberBlocks", "The numberBlocks parameter has to be one or greater");
            }
            // Obtain the lock. Reading blocks could result in System.NullReferenceExceptions when issued while some other access is still in progress. 
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                local_devicehandle.send("\r6" + (_RF_Flag ? "8" : "0") + "24" + _computeTagType(tag.Type) + tag.TagId + (startBlock + _computeStartBlock(tag)).ToString("X2") + numberBlocks.ToString("X2") + _computeCRC("6" + (_RF_Flag ? "8" : "0") + "24" + _computeTagType(tag.Type) + tag.TagId + (startBlock + _computeStartBlock(tag)).ToString("X2") + numberBlocks.ToString("X2")) + "\r");
                string reading = "";
                bool complete = false;
                while (!complete)
                {
                    try
                    {
                        reading = local_devicehandle.read();
                        complete = true;
                    }
                    catch (System.TimeoutException)
                    {

                    }
                }
                // Substring(2, Length - 6) keeps everything between "24" and the CRC. For two
                // 4-byte blocks, a 22-character reply leaves 16 digits.
                if (reading.StartsWith("24") && _checkCRC(reading))
                {
                    lock (_BlockQueue) { _BlockQueue.Enqueue(reading.Substring(2, (reading.Length - 6))); }
                    if (ReadBlockEvent != null)
                    {
                        ReadBlockEvent(this, new EventArgs());
                    }
                }
                else
                {
                    throw new InvalidOperationException("Block read unsuccessful!");
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Communication error with reader", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Parses the reply straight into readBuffer instead of the queue, and raises only
        /// ReadBlockCompletedEvent, not ReadBlockEvent. readBuffer needs at least numberBlocks
        /// times the block size in bytes: two blocks of a 4-byte tag fill bytes 0 to 7 from reply
        /// characters 2 to 17. A short buffer or reply fails inside the loop, with earlier bytes
        /// already written, and surfaces as "Communication error with reader".
        /// </summary>
        public void ReadDataFromTag(RfidTag tag, int startBlock, int numberBlocks, byte[] readBuffer)
        {
            // sanity checks
            if (tag == null)
            {
                throw new ArgumentNullException("tag", "No tag was passed!");
            }
            if (readBuffer == null)
            {
                throw new ArgumentNullException("readBuffer", "No readBuffer was passed!");
            }
            if (startBlock < 0)
            {
                throw new ArgumentOutOfRangeException("startBlock", "The startBlock parameter has to be zero or greater (depends on tag type)");
            }
            if (numberBlocks < 1)
            {
                throw new ArgumentOutOfRangeException("numberBlocks", "The numberBlocks parameter has to be one or greater");
            }
            // Obtain the lock. Reading blocks could result in System.NullReferenceExceptions when issued while some other access is still in progress. 
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                local_devicehandle.send("\r6" + (_RF_Flag ? "8" : "0") + "24" + _computeTagType(tag.Type) + tag.TagId + (startBlock + _computeStartBlock(tag)).ToString("X2") + numberBlocks.ToString("X2") + _computeCRC("6" + (_RF_Flag ? "8" : "0") + "24" + _computeTagType(tag.Type) + tag.TagId + (startBlock + _computeStartBlock(tag)).ToString("X2") + numberBlocks.ToString("X2")) + "\r");
                string reading = "";
                bool complete = false;
                while (!complete)
                {
                    try
                    {
                        reading = local_devicehandle.read();
                        complete = true;
                    }
                    catch (System.TimeoutException)
                    {

                    }
                }
                if (reading.StartsWith("24") && (_checkCRC(reading) == true))
                {
                    for (int i = 0; i < (numberBlocks * _computeBlockSize(tag)); i++)
                    {
                        // Each byte is the high digit times 16 plus the low digit. A tag type
                        // whose block size is 0 copies nothing.
                        readBuffer[i] = (byte)((byte.Parse(reading.Substring(2 + (i * 2), 1), NumberStyles.HexNumber) * 16) + byte.Parse(reading.Substring(2 + (i * 2) + 1, 1), NumberStyles.HexNumber));
                    }
                }
                else
                {
                    throw new InvalidOperationException("Block read unsuccessful!");
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Communication error with reader", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
                if (ReadBlockCompletedEvent != null)
                {
                    ReadBlockCompletedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Tagless reads are not supported and always throw.
        /// </summary>
        public void ReadDataFromTag(int startBlock, int numberBlocks)
        {
            throw new InvalidOperationException("This version of the Quasar does not support reading tag blocks without given tag");

        }

        public void ReadDataFromTag(int startBlock, int numberBlocks, byte[] readBuffer)
        {
            throw new InvalidOperationException("This version of the Quasar does not support reading tag blocks without given tag");
        }

        public void ReadDataFromTagsContinuously(int startBlock)
        {
            throw new InvalidOperationException("This version of the Quasar does not support reading tag blocks without given tag");
        }

        /// <summary>
        /// Raises ReadBlockCompletedEvent, then throws.
        /// </summary>
        public void CancelContinuousReadData()
        {
            if (ReadBlockCompletedEvent != null)
            {
                ReadBlockCompletedEvent(this, new EventArgs());
            }
            throw new InvalidOperationException("This version of the Quasar does not support reading tag blocks without given tag");
        }

        /// <summary>
        /// Dequeues in arrival order. An empty queue makes Dequeue throw, and that exception is
        /// rethrown wrapped, so callers should wait for ReadBlockEvent first.
        /// </summary>
        public string FetchNextBlock()
        {
            try
            {
                lock (_BlockQueue) { return (_BlockQueue.Dequeue()); }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Tried accessing block from empty queue", e);
            }
        }

        public void EmptyBlockQueue()
        {
            lock (_BlockQueue) { _BlockQueue.Clear(); }
        }

        /// <summary>
        /// Encodes data as UTF-8, pads it with zero bytes to a whole number of blocks, and writes
        /// one block per "44" command, each waiting for its own CRC-checked reply. With 4-byte
        /// blocks, 5 bytes of UTF-8 become 8: a full block and a block ending in three zero bytes.
        /// Empty data sends nothing but still raises WriteBlockCompletedEvent. A failed block stops
        /// the loop, leaving earlier blocks written.
        /// </summary>
        public void WriteDataOnTag(RfidTag tag, string data, int startBlock)
        {
            // sanity checks
            if (tag == null)
            {
                throw new ArgumentNullException("tag", "tag passed was empty");
            }
            if (data == null)
            {
                throw new ArgumentNullException("data", "No data to be written to tag was passed!");
            }
            if (startBlock < 0)
            {
                throw new ArgumentOutOfRangeException("startBlock", "The startBlock parameter has to be zero or greater (depends on tag type)");
            }
            // Obtain the lock. Writing tags could result in System.NullReferenceExceptions when issued while some other access is still in progress. 
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                int i;
                StringBuilder hexData;
                // Rounds the byte count up to whole blocks: 5 bytes with 4-byte blocks gives (1 +
                // 1) * 4 = 8. A tag type with block size 0 makes the division throw before
                // anything is sent, and the caller sees "Communication error with reader".
                byte[] blockBytes = new byte[((((Encoding.UTF8.GetByteCount(data) % _computeBlockSize(tag)) == 0) ? 0 : 1) + (Encoding.UTF8.GetByteCount(data) / _computeBlockSize(tag))) * _computeBlockSize(tag)];
                // create the data to be sent
                if (data.Length > 0)
                {
                    // GetBytes takes a character count and writes the full UTF-8 encoding at the
                    // start of blockBytes. The remaining bytes keep their zero initialisation and
                    // act as padding.
                    Encoding.UTF8.GetBytes(data, 0, data.Length, blockBytes, 0);
                    hexData = new StringBuilder(blockBytes[0].ToString("X2"));
                    for (i = 1; i < blockBytes.Length; i++)
                    {
                        hexData.Append(blockBytes[i].ToString("X2"));
                    }
                }
                else
                {
                    hexData = new StringBuilder("");
                }
                // write the data on the tag
                i = startBlock + _computeStartBlock(tag);
                // This division is exact because blockBytes was sized as a multiple of the block
                // size.
                int numberBlocks = blockBytes.Length / _computeBlockSize(tag);
                for (int ctr = 0; ctr < numberBlocks; ctr++)
                {
                    // Each frame carries the block number (i + ctr), the count "01" and that
                    // block's slice of blockSize * 2 hex characters. For a 4-byte tag, ctr = 1
                    // takes characters 8 to 15 of hexData.
                    local_devicehandle.send("\r6" + (_RF_Flag ? "8" : "0") + "44" + _computeTagType(tag.Type) + tag.TagId + (i + ctr).ToString("X2") + "01" + hexData.ToString().Substring(ctr * _computeBlockSize(tag) * 2, _computeBlockSize(tag) * 2) + _computeCRC("6" + (_RF_Flag ? "8" : "0") + "44" + _computeTagType(tag.Type) + tag.TagId + (i + ctr).ToString("X2") + "01" + hexData.ToString().Substring(ctr * _computeBlockSize(tag) * 2, _computeBlockSize(tag) * 2)) + "\r");
                    string reading = "";
                    bool complete = false;
                    while (!complete)
                    {
                        try
                        {
                            reading = local_devicehandle.read();
                            complete = true;
                        }
                        catch (System.TimeoutException)
                        {

                        }
                    }
                    if ((reading.StartsWith("44") && _checkCRC(reading)) == false)
                    {
                        throw new InvalidOperationException("Data was not successfully written!");
                    }
                    // WriteBlockEvent fires once per written block, while _isBusy is held.
                    if (WriteBlockEvent != null)
                    {
                        WriteBlockEvent(this, new EventArgs());
                    }
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Communication error with reader", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// The same block writing for raw bytes. writeBuffer is copied into a block-aligned array,
        /// so its tail is zero-padded the same way, and an empty buffer writes nothing.
        /// </summary>
        public void WriteDataOnTag(RfidTag tag, int startBlock, byte[] writeBuffer)
        {
            // sanity checks
            if (tag == null)
            {
                throw new ArgumentNullException("tag", "No tag was passed!");
            }
            if (writeBuffer == null)
            {
                throw new ArgumentNullException("writeBuffer", "No data to be written to tag was passed!");
            }
            if (startBlock < 0)
            {
                throw new ArgumentOutOfRangeException("startBlock", "The startBlock parameter has to be zero or greater (depends on tag type)");
            }
            // Obtain the lock. Writing tags could result in System.NullReferenceExceptions when issued while some other access is still in progress. 
            if (!Monitor.TryEnter(_isBusy, 100))
            {
                throw new InvalidOperationException("Port is busy!");
            }
            try
            {
                int i;
                StringBuilder hexData;
                // For example, a 10-byte buffer with 8-byte blocks gives (1 + 1) * 8 = 16 bytes,
                // sent as two frames.
                byte[] blockBytes = new byte[((((writeBuffer.Length % _computeBlockSize(tag)) == 0) ? 0 : 1) + (writeBuffer.Length / _computeBlockSize(tag))) * _computeBlockSize(tag)];
                // create the data to be sent
                if (writeBuffer.Length > 0)
                {
                    writeBuffer.CopyTo(blockBytes, 0);
                    hexData = new StringBuilder(blockBytes[0].ToString("X2"));
                    for (i = 1; i < blockBytes.Length; i++)
                    {
                        hexData.Append(blockBytes[i].ToString("X2"));
                    }
                }
                else
                {
                    hexData = new StringBuilder("");
                }
                // write the data onto the tag
                i = startBlock + _computeStartBlock(tag);
                int numberBlocks = blockBytes.Length / _computeBlockSize(tag);
                for (int ctr = 0; ctr < numberBlocks; ctr++)
                {
                    local_devicehandle.send("\r6" + (_RF_Flag ? "8" : "0") + "44" + _computeTagType(tag.Type) + tag.TagId + (i + ctr).ToString("X2") + "01" + hexData.ToString().Substring(ctr * _computeBlockSize(tag) * 2, _computeBlockSize(tag) * 2) + _computeCRC("6" + (_RF_Flag ? "8" : "0") + "44" + _computeTagType(tag.Type) + tag.TagId + (i + ctr).ToString("X2") + "01" + hexData.ToString().Substring(ctr * _computeBlockSize(tag) * 2, _computeBlockSize(tag) * 2)) + "\r");
                    string reading = "";
                    bool complete = false;
                    while (!complete)
                    {
                        try
                        {
                            reading = local_devicehandle.read();
                            complete = true;
                        }
                        catch (System.TimeoutException)
                        {

                        }
                    }
                    if ((reading.StartsWith("44") && _checkCRC(reading)) == false)
                    {
                        throw new InvalidOperationException("Data was not successfully written!");
                    }
                    if (WriteBlockEvent != null)
                    {
                        WriteBlockEvent(this, new EventArgs());
                    }
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Communication error with reader", e);
            }
            finally
            {
                Monitor.Exit(_isBusy);
                if (WriteBlockCompletedEvent != null)
                {
                    WriteBlockCompletedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Tagless writes are not supported and always throw.
        /// </summary>
        public void WriteDataOnTag(string data, int startBlock)
        {
            throw new InvalidOperationException("This version of the Quasar does not support writing tag blocks without given tag");
        }

        public void WriteDataOnTag(int startBlock, byte[] writeBuffer)
        {
            throw new InvalidOperationException("This version of the Quasar does not support writing tag blocks without given tag");
        }

        public void WriteDataOnTagsContinuously(string data, int startBlock, TagType tagType)
        {
            throw new InvalidOperationException("This version of the Quasar does not support writing tag blocks without given tag");
        }

        /// <summary>
        /// Raises WriteBlockCompletedEvent, then throws.
        /// </summary>
        public void CancelContinuousWriteData()
        {
            if (WriteBlockCompletedEvent != null)
            {
                WriteBlockCompletedEvent(this, new EventArgs());
            }
            throw new InvalidOperationException("This version of the Quasar does not support writing tag blocks without given tag");
        }

        /// <summary>
        /// AFI writing and locking are not supported, and every variant throws. The two cancel
        /// methods raise their per-item event and their completed event before throwing.
        /// </summary>
        public void WriteAfi(RfidTag tag, byte afi)
        {
            throw new InvalidOperationException("This version of the Quasar does not support writing AFI values");
        }

        public void WriteAfi(byte afi)
        {
            throw new InvalidOperationException("This version of the Quasar does not support writing AFI values");
        }

        public void WriteAfiContinuously(byte afi)
        {
            throw new InvalidOperationException("This version of the Quasar does not support writing AFI values");
        }

        public void CancelContinuousWriteAfi()
        {
            if (WriteAfiEvent != null)
            {
                WriteAfiEvent(this, new EventArgs());
            }
            if (WriteAfiCompletedEvent != null)
            {
                WriteAfiCompletedEvent(this, new EventArgs());
            }
            throw new InvalidOperationException("This version of the Quasar does not support writing AFI values");
        }

        public void LockAfi(RfidTag tag)
        {
            throw new InvalidOperationException("This version of the Quasar does not support locking AFI values");
        }

        public void LockAfi()
        {
            throw new InvalidOperationException("This version of the Quasar does not support locking AFI values");
        }

        public void LockAfiContinuously()
        {
            throw new InvalidOperationException("This version of the Quasar does not support locking AFI values");
        }

        public void CancelContinuousLockAfi()
        {
            if (LockAfiEvent != null)
            {
                LockAfiEvent(this, new EventArgs());
            }
            if (LockAfiCompletedEvent != null)
            {
                LockAfiCompletedEvent(this, new EventArgs());
            }
            throw new InvalidOperationException("This version of the Quasar does not support locking AFI values");
        }

        #endregion

        /// <summary>
        /// Dequeues tags in the order they were queued and does no filtering, so repeated reports
        /// of one tag are separate entries. An empty queue throws, wrapped in an
        /// InvalidOperationException.
        /// </summary>
        public RfidTag FetchNextTag()
        {
            try
            {
                lock (_TagQueue) { return (_TagQueue.Dequeue()); }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("tag was tried to be fetched from empty queue", e);
            }
        }

        /// <summary>
        /// Discards queued tags under the queue lock. A worker that is still running may add more
        /// right afterwards.
        /// </summary>
        public void EmptyTagQueue()
        {
            lock (_TagQueue) { _TagQueue.Clear(); }
        }

        // =============================================================================================================
        #region private helper-methods

        /// <summary>
        /// Repeatedly read unique tags until cancelled. Meant to be run in separate thread.
        /// </summary>
        private void _AsyncURReaderMethod()
        {
            // Obtain the lock. This might result in System.NullReferenceExceptions when issued while some other access is still in progress!
            if (!Monitor.TryEnter(_isBusy, 50))
            {
                // If the monitor is still held after 50 ms, for instance by a command issued right
                // after the start method returned, the worker ends without sending anything.
                // TagIdReadCompletedEvent fires first; then the error is stored and
                // AsynchronousExceptionEvent is raised.
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                this._AsynchronousException = new Exception("Reader was busy");
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            try
            {
                RfidTag tag;
                TagType tagType;
                string tagData;
                bool AFIFlag = _AFIFlag;
                bool loopComplete;
                byte afi = _AFI_Async;
                // The first command byte is computed: 32 + 2 = 34 ("22") without an AFI, and 32 +
                // 16 + 2 = 50 ("32") with one. The AFI settings are copied to locals once, but
                // _TagType is read again for each reply.
                int cmdLen = 32;
                if (AFIFlag)
                {
                    cmdLen += 16;
                }
                cmdLen += 2;   // for command length and colon
                string toSend = cmdLen.ToString("X2") + "14" + _computeTagType(_TagType) + (AFIFlag ? afi.ToString("X2") : "");
                string reply = "";
                // Each round resends the same toSend and reads replies until that round's
                // terminator. _continueRead is therefore checked only between rounds, and a cancel
                // during a round takes effect after its terminator arrives.
                while (_continueRead)
                {
                    local_devicehandle.send("\r" + toSend + _computeCRC(toSend) + "\r");
                    while (true)
                    {
                        loopComplete = true;
                        while (loopComplete)
                        {
                            try
                            {
                                reply = local_devicehandle.read();
                                loopComplete = false;
                            }
                            catch (System.TimeoutException)
                            {
                            }
                        }
                        // The terminator is "94" followed by its computed CRC. It raises
                        // InventoryCompletedEvent once per round and leaves the inner loop; tag
                        // replies before it are queued one by one.
                        if (reply == ("94" + _computeCRC("94")))
                        {
                            if (InventoryCompletedEvent != null)
                            {
                                InventoryCompletedEvent(this, new EventArgs());
                            }
                            break;
                        }
                        else if (reply.StartsWith("14") && _checkCRC(reply))
                        {
                            tagData = reply;
                            tagType = this._TagType;
                            if (this._TagType == TagType.Auto)
                            {
                                // Unlike in the synchronous readers, an unknown type digit is not
                                // an error here. The tag keeps the Auto type and is still queued,
                                // with the ID taken from character 4.
                                switch (reply.Substring(3, 1))
                                {
                                    case "1":
                                    case "B": tagType = TagType.ISO15693; break;
                                    case "2": tagType = TagType.ICodeSL1; break;
                                    case "3": tagType = TagType.TagItHF; break;
                                    case "4": tagType = TagType.ISO14443A; break;
                                    case "6": tagType = TagType.PicoTag; break;
                                    default: break;
                                }
                                tagData = tagData.Substring(4, (tagData.Length - 8));
                            }
                            else
                            {
                                tagData = tagData.Substring(2, (tagData.Length - 6));
                            }
                            tag = new RfidTag(tagType);
                            tag.TagId = tagData;
                            tag.Afi = afi;
                            lock (_TagQueue) { _TagQueue.Enqueue(tag); }
                            if (TagIdReadEvent != null)
                            {
                                TagIdReadEvent(this, new EventArgs());
                            }
                        }
                        else
                        {
                            // Any other reply ends the worker. The finally below still sends the
                            // closing frame and releases the monitor.
                            _AsynchronousException = new Exception("Unexpected answer from the reader: " + reply);
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                            return;
                        }
                    }
                }
                return;
            }
            catch (Exception e)
            {
                this._AsynchronousException = new Exception("I/O Exception occurred", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            finally
            {
                // The closing frame is a fixed string, and its single reply is read and discarded.
                // It is sent only while the RF flag is on, judged at this moment rather than at
                // start.
                if (_RF_Flag)
                {
                    // this is done so that no interfering device commands are sent to the reader by a subsequent device
                    try
                    {
                        local_devicehandle.send("\r081401\r");
                        local_devicehandle.read();
                    }
                    catch (Exception e)
                    {
                        this._AsynchronousException = new Exception("I/O Exception occurred", e);
                        if (AsynchronousExceptionEvent != null)
                        {
                            AsynchronousExceptionEvent(this, new EventArgs());
                        }
                    }
                }
                // The monitor is released before TagIdReadCompletedEvent, so a handler of that
                // event can start the next read.
                Monitor.Exit(_isBusy);
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Read unique tags once. Meant to be run in separate thread.
        /// </summary>
        private void _AsyncUReaderMethod()
        {
            // Obtain the lock. This might result in System.NullReferenceExceptions when issued while some other access is still in progress!
            if (!Monitor.TryEnter(_isBusy, 50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                this._AsynchronousException = new Exception("Reader was busy");
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            try
            {
                RfidTag tag;
                TagType tagType;
                string tagData;
                bool AFIFlag = _AFIFlag;
                bool loopComplete;
                byte afi = _AFI_Async;
                // Builds the same command as _AsyncURReaderMethod but sends it once, and returns
                // at the first terminator. Here the terminator is compared against a fixed string
                // instead of one built with _computeCRC.
                int cmdLen = 32;
                if (AFIFlag)
                {
                    cmdLen += 16;
                }
                cmdLen += 2;   // for command length and colon
                string toSend = cmdLen.ToString("X2") + "14" + _computeTagType(_TagType) + (AFIFlag ? afi.ToString("X2") : "");
                local_devicehandle.send("\r" + toSend + _computeCRC(toSend) + "\r");
                string reply = "";
                while (true)
                {
                    loopComplete = true;
                    _continueRead = true;
                    while (loopComplete)
                    {
                        try
                        {
                            reply = local_devicehandle.read();
                            loopComplete = false;
                        }
                        catch (System.TimeoutException)
                        {
                        }
                    }
                    // Returning here still passes through the finally, so the closing frame, the
                    // release of the monitor and TagIdReadCompletedEvent follow just as they do
                    // after an error.
                    if (reply == "94D2AD")
                    {
                        if (InventoryCompletedEvent != null)
                        {
                            InventoryCompletedEvent(this, new EventArgs());
                        }
                        return;
                    }
                    else if (reply.StartsWith("14") && _checkCRC(reply))
                    {
                        tagData = reply;
                        tagType = this._TagType;
                        if (this._TagType == TagType.Auto)
                        {
                            switch (reply.Substring(3, 1))
                            {
                                case "1":
                                case "B": tagType = TagType.ISO15693; break;
                                case "2": tagType = TagType.ICodeSL1; break;
                                case "3": tagType = TagType.TagItHF; break;
                                case "4": tagType = TagType.ISO14443A; break;
                                case "6": tagType = TagType.PicoTag; break;
                                default: break;
                            }
                            tagData = tagData.Substring(4, (tagData.Length - 8));
                        }
                        else
                        {
                            tagData = tagData.Substring(2, (tagData.Length - 6));
                        }
                        tag = new RfidTag(tagType);
                        tag.TagId = tagData;
                        tag.Afi = afi;
                        lock (_TagQueue) { _TagQueue.Enqueue(tag); }
                        if (TagIdReadEvent != null)
                        {
                            TagIdReadEvent(this, new EventArgs());
                        }
                    }
                    else
                    {
                        this._AsynchronousException = new Exception("Unexpected answer from the reader: " + reply);
                        if (AsynchronousExceptionEvent != null)
                        {
                            AsynchronousExceptionEvent(this, new EventArgs());
                        }
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                this._AsynchronousException = new Exception("I/O Exception occurred", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            finally
            {
                if (_RF_Flag)
                {
                    // this is done so that no interfering device commands are sent to the reader by a subsequent device
                    try
                    {
                        local_devicehandle.send("\r081401\r");
                        local_devicehandle.read();
                    }
                    catch (Exception e)
                    {
                        this._AsynchronousException = new Exception("I/O Exception occurred", e);
                        if (AsynchronousExceptionEvent != null)
                        {
                            AsynchronousExceptionEvent(this, new EventArgs());
                        }
                    }
                }
                Monitor.Exit(_isBusy);
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Read unique tags continuously. Meant to be run in separate thread.
        /// </summary>
        private void _AsyncUCReaderMethod()
        {
            // Obtain the lock. This might result in System.NullReferenceExceptions when issued while some other access is still in progress!
            if (!Monitor.TryEnter(_isBusy, 50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                this._AsynchronousException = new Exception("Reader was busy");
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            try
            {
                bool cancelDone = true;

                bool AFIFlag = _AFIFlag;
                byte afi = _AFI_Async;
                bool RFFlag = _RF_Flag;
                bool innerLoop = true;
                // Worked values for the first byte: 32 + 16 for an AFI + 8 with the RF field on +
                // 3 = 59, sent as "3B"; with neither it is 35 ("23"). The synchronous commands
                // build the same 0x10 and 0x08 parts as digits: "3" or "2" for the AFI, and "8" or
                // "0" for RF.
                int cmdLen = 32;
                if (AFIFlag)
                {
                    cmdLen += 16;
                }
                if (RFFlag)
                {
                    cmdLen += 8;
                }
                cmdLen += 3;    // for command byte, colon and cancel bit
                string toSend = cmdLen.ToString("X2") + "14" + _computeTagType(_TagType) + (AFIFlag ? afi.ToString("X2") : "");
                // After this single command the loops below only read; no further inventory is
                // sent.
                local_devicehandle.send("\r" + toSend + _computeCRC(toSend) + "\r");
                string reply = "";
                innerLoop = true;
                // Waiting for the start acknowledgment goes on through a cancel; the loop below
                // then sends the cancel once the reader has started.
                while (innerLoop)
                {
                    try
                    {
                        reply = local_devicehandle.read();
                        innerLoop = false;
                    }
                    catch (System.TimeoutException)
                    {
                    }
                }
                // Only this exact reply counts as the start acknowledgment. Anything else is
                // stored as an unexpected answer, and the worker ends through the finally.
                if (reply != "1CDAED")   // check if started
                {   // if not, consider the responds unexpected
                    this._AsynchronousException = new Exception("Unexpected answer from the reader: " + reply);
                    if (AsynchronousExceptionEvent != null)
                    {
                        AsynchronousExceptionEvent(this, new EventArgs());
                    }
                    return;
                }
                while (true)
                {
                    innerLoop = true;
                    // The inner loop stops polling as soon as _continueRead is cleared, leaving
                    // reply at its previous value. The cancel branch below is tested first, so
                    // that old reply is not processed a second time.
                    while (innerLoop && _continueRead)
                    {
                        try
                        {
                            reply = local_devicehandle.read();
                            innerLoop = false;
                        }
                        catch (System.TimeoutException)
                        {
                        }
                    }
                    // The cancel handshake: the cancel frame is sent once, cancelDone blocks a
                    // second send, and _continueRead is set back to true so reading resumes. Tag
                    // replies that still arrive are queued until the acknowledgment breaks the
                    // loop.
                    if (!_continueRead && cancelDone)
                    {
                        local_devicehandle.send("\r9C5EE5\r");
                        this._continueRead = true;
                        cancelDone = false;
                    }
                    else
                    {
                        // The acknowledgment is matched as a whole string, and it is the only
                        // normal way out of this loop. If it never arrives, timeouts keep the
                        // worker reading while it holds _isBusy.
                        if (reply == "9C5EE5") // check if cancel was acknowledged
                        {   // if yes, cancellation was successful -> exit this routine
                            break;
                        }
                        else if (reply.StartsWith("14") && _checkCRC(reply))
                        {
                            // ok, looks like a tag Id was received
                            string tagData = reply;
                            TagType tagType = this._TagType;
                            if (this._TagType == TagType.Auto)
                            {
                                switch (reply.Substring(3, 1))
                                {
                                    case "1":
                                    case "B": tagType = TagType.ISO15693; break;
                                    case "2": tagType = TagType.ICodeSL1; break;
                                    case "3": tagType = TagType.TagItHF; break;
                                    case "4": tagType = TagType.ISO14443A; break;
                                    case "6": tagType = TagType.PicoTag; break;
                                    default: break;
                                }
                                tagData = tagData.Substring(4, (tagData.Length - 8));
                            }
                            else
                            {
                                tagData = tagData.Substring(2, (tagData.Length - 6));
                            }
                            RfidTag tag = new RfidTag(tagType);
                            tag.TagId = tagData;
                            tag.Afi = afi;
                            lock (_TagQueue) { _TagQueue.Enqueue(tag); }
                            if (TagIdReadEvent != null)
                            {
                                TagIdReadEvent(this, new EventArgs());
                            }
                            // In the continuous modes InventoryCompletedEvent fires after every
                            // tag, not once per round.
                            if (InventoryCompletedEvent != null)
                            {
                                InventoryCompletedEvent(this, new EventArgs());
                            }
                        }
                        else
                        {
                            this._AsynchronousException = new Exception("Unexpected answer from the reader: " + reply);
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                            return;
                        }
                    }
                }
                return;
            }
            catch (Exception e)
            {
                this._AsynchronousException = new Exception("I/O Exception occurred", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            finally
            {
                if (_RF_Flag)
                {
                    // this is done so that no interfering device commands are sent to the reader by a subsequent device
                    try
                    {
                        local_devicehandle.send("\r081401\r");
                        local_devicehandle.read();
                    }
                    catch (Exception e)
                    {
                        this._AsynchronousException = new Exception("I/O Exception occurred", e);
                        if (AsynchronousExceptionEvent != null)
                        {
                            AsynchronousExceptionEvent(this, new EventArgs());
                        }
                    }
                }
                Monitor.Exit(_isBusy);
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Continuously read tags. Meant to be run in separate thread.
        /// 
        /// Used for repeated tag Id readings with _ONT false and for continuous tag Id readings
        /// </summary>
        private void _AsyncSCReaderMethod()
        {
            // Obtain the lock. This might result in System.NullReferenceExceptions when issued while some other access is still in progress!
            if (!Monitor.TryEnter(_isBusy, 50))
            {
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
                this._AsynchronousException = new Exception("Reader was busy");
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            try
            {
                bool cancelDone = true;

                bool AFIFlag = _AFIFlag;
                byte afi = _AFI_Async;
                bool ONTFlag = _ONT;
                bool innerLoop = true;
                // First byte: 32 + 1 = 33 ("21"). An AFI adds 16 ("31") and _ONT adds 8; the RF
                // flag does not change the byte in this worker.
                int cmdLen = 32;
                if (AFIFlag)
                {
                    cmdLen += 16;
                }
                if (ONTFlag)
                {
                    cmdLen += 8;
                }
                cmdLen += 1;    // for command byte and colon
                string toSend = cmdLen.ToString("X2") + "14" + _computeTagType(_TagType) + (AFIFlag ? afi.ToString("X2") : "");
                local_devicehandle.send("\r" + toSend + _computeCRC(toSend) + "\r");
                string reply = "";
                innerLoop = true;
                while (innerLoop)
                {
                    try
                    {
                        reply = local_devicehandle.read();
                        innerLoop = false;
                    }
                    catch (System.TimeoutException)
                    {
                    }
                }
                // The same start check as in _AsyncUCReaderMethod.
                if (reply != "1CDAED")   // check if started
                {   // if not, consider the responds unexpected
                    this._AsynchronousException = new Exception("Unexpected answer from the reader: " + reply);
                    if (AsynchronousExceptionEvent != null)
                    {
                        AsynchronousExceptionEvent(this, new EventArgs());
                    }
                    return;
                }
                while (true)
                {
                    innerLoop = true;
                    while (_continueRead && innerLoop)
                    {
                        try
                        {
                            reply = local_devicehandle.read();
                            innerLoop = false;
                        }
                        catch (System.TimeoutException)
                        {
                        }
                    }
                    // The cancel here sends the same fixed frame that the finally uses, then waits
                    // for the same acknowledgment as _AsyncUCReaderMethod.
                    if (!_continueRead && cancelDone)
                    {
                        local_devicehandle.send("\r081401\r");
                        _continueRead = true;
                        cancelDone = false;
                    }
                    else
                    {
                        if (reply == "9C5EE5") // check if cancel was acknowledged
                        {   // if yes, cancellation was successful -> exit this routine
                            break;

                        }
                        else if (reply.StartsWith("14") && _checkCRC(reply))
                        {
                            // ok, looks like a tag Id was received
                            string tagData = reply;
                            TagType tagType = this._TagType;
                            if (this._TagType == TagType.Auto)
                            {
                                switch (reply.Substring(3, 1))
                                {
                                    case "1":
                                    case "B": tagType = TagType.ISO15693; break;
                                    case "2": tagType = TagType.ICodeSL1; break;
                                    case "3": tagType = TagType.TagItHF; break;
                                    case "4": tagType = TagType.ISO14443A; break;
                                    case "6": tagType = TagType.PicoTag; break;
                                    default: break;
                                }
                                tagData = tagData.Substring(4, (tagData.Length - 8));
                            }
                            else
                            {
                                tagData = tagData.Substring(2, (tagData.Length - 6));
                            }
                            RfidTag tag = new RfidTag(tagType);
                            tag.TagId = tagData;
                            tag.Afi = afi;
                            lock (_TagQueue) { _TagQueue.Enqueue(tag); }
                            if (TagIdReadEvent != null)
                            {
                                TagIdReadEvent(this, new EventArgs());
                            }
                            if (InventoryCompletedEvent != null)
                            {
                                InventoryCompletedEvent(this, new EventArgs());
                            }
                        }
                        else
                        {
                            this._AsynchronousException = new Exception("Unexpected answer from the reader: " + reply);
                            if (AsynchronousExceptionEvent != null)
                            {
                                AsynchronousExceptionEvent(this, new EventArgs());
                            }
                            return;
                        }
                    }
                }
                return;
            }
            catch (Exception e)
            {
                this._AsynchronousException = new Exception("I/O Exception occurred", e);
                if (AsynchronousExceptionEvent != null)
                {
                    AsynchronousExceptionEvent(this, new EventArgs());
                }
                return;
            }
            finally
            {
                if (_RF_Flag)
                {
                    // this is done so that no interfering device commands are sent to the reader by a subsequent device
                    try
                    {
                        local_devicehandle.send("\r081401\r");
                        local_devicehandle.read();
                    }
                    catch (Exception e)
                    {
                        this._AsynchronousException = new Exception("I/O Exception occurred", e);
                        if (AsynchronousExceptionEvent != null)
                        {
                            AsynchronousExceptionEvent(this, new EventArgs());
                        }
                    }
                }
                Monitor.Exit(_isBusy);
                if (TagIdReadCompletedEvent != null)
                {
                    TagIdReadCompletedEvent(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Returns true if tocheck's calculated CRC equals actual CRC
        /// </summary>
        internal static bool _checkCRC(string tocheck)
        {
            // The last four characters are taken as the CRC and compared with _computeCRC of
            // everything before them, as an exact case-sensitive match, so the reply's CRC must be
            // upper case like the "X4" output. Fewer than four characters or non-hex text throw,
            // rewrapped as InvalidOperationException; callers inside their try blocks then report
            // a communication error.
            try
            {
                string actual;
                actual = _computeCRC(tocheck.Substring(0, (tocheck.Length - 4)));
                return (tocheck.Substring(tocheck.Length - 4, 4) == actual);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("_checkCRC produced exception", e);
            }
        }

        /// <summary>
        /// Computes the tag's block size based on the tag
        /// </summary>
        /// <param name="tag">reference to the tag in question</param>
        /// <returns>its block size</returns>
        internal static int _computeBlockSize(RfidTag tag)
        {
            // Gives bytes per block by type. ISO15693 tags whose ID starts with "60" get 8-byte
            // blocks. Auto and any unlisted type give 0, which makes the block rounding in
            // WriteDataOnTag throw.
            switch (tag.Type)
            {
                case TagType.ISO15693: if (tag.TagId.StartsWith("60")) return (8); else return (4);
                case TagType.PicoTag: return (8);
                case TagType.TagItHF: return (4);
                case TagType.ISO14443A: return (16);
                case TagType.ICodeSL1: return (4);
            }
            return (0);
        }

        /// <summary>
        /// Returns the tag-specific start block
        /// </summary>
        /// <param name="tag">tag to be checked</param>
        /// <returns>the tag's specific block offset</returns>
        internal static int _computeStartBlock(RfidTag tag)
        {
            // Null is rejected here explicitly. The ID prefix test matches the one in
            // _computeBlockSize, so an ISO15693 tag starting with "60" gets both 8-byte blocks and
            // offset 3.
            if (tag == null)
            {
                throw new ArgumentNullException("tag", "The tag passed to _computeStartBlock() was null");
            }
            switch (tag.Type)
            {
                // These offsets are added to the caller's block number on reads, writes and
                // locks alike.
                case TagType.ISO15693: if (tag.TagId.StartsWith("60")) return (3); else return (0);
                case TagType.PicoTag: return (3);
                case TagType.TagItHF: return (0);
                case TagType.ISO14443A: return (1);
                case TagType.ICodeSL1: return (3);
                default: return (0);
            }
        }

        /// <summary>
        /// Translates tagType to a string value for M1 commands
        /// </summary>
        /// <param name="tagType">tag type to be translated</param>
        /// <returns>string</returns>
        internal static string _computeTagType(TagType tagType)
        {
            // These codes go directly into commands; types without a code throw.
            switch (tagType)
            {
                // These codes match the digits that the Auto branches of the readers decode from
                // replies; replies may also carry "B" for ISO15693.
                case TagType.Auto: return ("00");
                case TagType.ISO14443A: return ("04");
                case TagType.ISO15693: return ("01");
                case TagType.ICodeSL1: return ("02");
                case TagType.TagItHF: return ("03");
                case TagType.PicoTag: return ("06");
                default: throw new InvalidOperationException("This type of tag is not supported by this reader");
            }
        }

        /// <summary>
        /// Computes the 16 bit CRC of a hex string
        /// </summary>
        /// <param name="_tocompute">hex string to compute the CRC of</param>
        /// <returns>the CRC as four hex digits</returns>
        internal static string _computeCRC(string _tocompute)
        {
            if (_tocompute == null)
            {
                throw new ArgumentNullException("_tocompute", "The string passed to _computeCRC() was null");
            }

            try
            {
                // Each pair of hex digits becomes one byte. A trailing odd digit is ignored
                // because of the integer division, and a non-hex digit makes ushort.Parse throw,
                // rewrapped below.
                byte[] data = new byte[_tocompute.Length / 2];
                for (int i = 0; i < (_tocompute.Length / 2); i++)
                {
                    data[i] = (byte)((ushort.Parse(_tocompute.Substring(i * 2, 1), NumberStyles.HexNumber) & 255) * 16 + (ushort.Parse(_tocompute.Substring((i * 2) + 1, 1), NumberStyles.HexNumber) & 255));
                }
                // Reflected CRC-16: the register starts at 0, and each byte is XORed into the low
                // end and shifted right eight times, XORing 0x8408 (the bit-reversed form of
                // polynomial 0x1021) whenever a 1 bit falls out. There is no final XOR. For the
                // byte 0x01 the register runs 0x8408, 0x4204, 0x2102, 0x1081, 0x8C48, 0x4624,
                // 0x2312, 0x1189, so "01" yields "1189".
                ushort wCrc = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    wCrc ^= data[i];
                    for (int j = 0; j < 8; j++)
                    {
                        if ((wCrc & 0x0001) != 0)
                        {
                            wCrc >>= 1;
                            wCrc ^= 0x8408;
                        }
                        else
                        {
                            wCrc >>= 1;
                        }
                    }
                }
                // Returns four zero-padded upper-case hex digits, the form _checkCRC compares
                // against.
                return (wCrc.ToString("X4"));
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("_computeCRC() produced exception (strange string passed?)", e);
            }
        }

        #endregion

    }
}
