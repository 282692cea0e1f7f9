using System;
using CommunicationInterfaces;

namespace ZensaLix
{
    /// <summary>
    /// Interface for rfid reader classes
    /// </summary>
    public interface IRfidReader
    {
        #region "Events"
        /// <summary>
        /// Raised when a tag reading operation is completed
        /// </summary>
        event EventHandler InventoryCompletedEvent;

        /// <summary>
        /// Raised when a tag has been read
        /// </summary>
        event EventHandler TagIdReadEvent;

        /// <summary>
        /// Raised when the current TagIdRead operation has been completed
        /// </summary>
        event EventHandler TagIdReadCompletedEvent;

        /// <summary>
        /// Raised when a block has been locked on a tag
        /// </summary>
        event EventHandler BlockLockedEvent;
        
        /// <summary>
        /// Raised when a current execution of a block locking operation has been completed
        /// </summary>
        event EventHandler BlockLockCompletedEvent;
              
        /// <summary>
        /// Raised when a block has been read from a tag
        /// </summary>
        event EventHandler ReadBlockEvent;
        
        /// <summary>
        /// Raised when the current execution of reading blocks has been completed
        /// </summary>
        event EventHandler ReadBlockCompletedEvent;

        /// <summary>
        /// Raised when a block has been written to a tag
        /// </summary>
        event EventHandler WriteBlockEvent;
        
        /// <summary>
        /// Raised when the current execution of writing blocks has been completed
        /// </summary>
        event EventHandler WriteBlockCompletedEvent;

        /// <summary>
        /// Raised when an AFI had been written to a tag
        /// </summary>
        event EventHandler WriteAfiEvent;

        /// <summary>
        /// Raised when the current execution of the AFI-write operation has been completed
        /// </summary>
        event EventHandler WriteAfiCompletedEvent;

        /// <summary>
        /// Raised when an AFI has been locked on a tag
        /// </summary>
        event EventHandler LockAfiEvent;

        /// <summary>
        /// Raised when the current execution of the AFI-lock operation has been completed
        /// </summary>
        event EventHandler LockAfiCompletedEvent;

        /// <summary>
        /// Raised when an asynchronous function has raised an exception
        /// </summary>
        event EventHandler AsynchronousExceptionEvent;
        #endregion

        /// <summary>
        /// Returns the USB device of which this class is an instance of
        /// </summary>
        /// <returns>USB device of which this class is an instance of</returns>
        USBDevice GetUSBDevice();

        /// <summary>
        /// Returns the communication port of which this class is an instance of
        /// </summary>
        /// <returns>COM port of which this class is an instance of</returns>
        string GetCOMPort();

        /// <summary>
        /// Returns the IP address of which this class is an instance of
        /// </summary>
        /// <returns>IP address of which this class is an instance of</returns>
        string GetIPAddress();

        /// <summary>
        /// Returns the IP (TCP) port of which this class is an instance of
        /// </summary>
        /// <returns>IP (TCP) port of which this class is an instance of</returns>
        int GetTCPPort();

        /// <summary>
        /// Returns the firmware version of the connected reader
        /// </summary>
        /// <returns>Firmware version of the connected reader</returns>
        string GetFirmwareversion();

        /// <summary>
        /// Returns the hardware version of the connected reader
        /// </summary>
        /// <returns>Hardware version of the connected reader</returns>
        string GetHardwareversion();

        /// <summary>
        /// Returns the type of reader
        /// </summary>
        /// <returns>ReaderType</returns>
        ReaderType GetReaderType();

        /// <summary>
        /// Tells whether the reader is connected via Ethernet
        /// </summary>
        /// <returns>True if the reader is connected via Ethernet</returns>
        bool isIPBased();

        /// <summary>
        /// Tells whether the reader is connected via USB
        /// </summary>
        /// <returns>True if the reader is connected via USB</returns>
        bool isUSBBased();

        /// <summary>
        /// Tells whether the reader is connected via a COM port
        /// </summary>
        /// <returns>True if the reader is connected via a COM port</returns>
        bool isSerialBased();

        /// <summary>
        /// Returns the number of input pins supported by the reader
        /// </summary>
        /// <returns>The number of input pins supported by the reader</returns>
        int GetNumberInputPins();

        /// <summary>
        /// Returns the number of output pins supported by the reader
        /// </summary>
        /// <returns>The number of output pins supported by the reader</returns>
        int GetNumberOutputPins();

        /// <summary>
        /// Returns the last captured asynchronous exception
        /// </summary>
        /// <returns>The last exception (or null if there is no exception)</returns>
        Exception AsynchronousException();

        /// <summary>
        /// Get the serial number of the device
        /// </summary>
        /// <returns>Serial number of the device</returns>
        string ReaderSerialNumber();

        /// <summary>
        /// Gets status of RF-field of the device
        /// </summary>
        /// <returns>Returns true, if the RF-field is enabled</returns>
        bool RFFieldEnabled();

        /// <summary>
        /// Sets the RF-field of the device
        /// </summary>
        /// <param name="setting">Desired setting for RF-field (on/off)</param>
        /// <returns>Returns true, if the RF-field is enabled, false if it is disabled</returns>
        bool RFFieldEnabled(bool setting);

        /// <summary>
        /// Is True while the device is busy with reading or writing
        /// </summary>
        /// <returns></returns>
        bool IsBusy();

        /// <summary>
        /// Gets the index of the currently selected antenna
        /// </summary>
        /// <returns>Index of the currently selected antenna</returns>
        int AntennaSelected();

        /// <summary>
        /// Sets the currently selected antenna
        /// </summary>
        /// <param name="setting">Desired antenna setting</param> 
        /// <returns>Index of the currently selected antenna</returns>
        int AntennaSelected(int setting);

        /// <summary>
        /// Checks, if the tag type is supported by the reader
        /// </summary>
        /// <param name="tagType">The tag type to check</param>
        /// <returns>Returns true if the tag type is supported</returns>
        bool TagTypeSupported(TagType tagType);

        /// <summary>
        /// Sets an output pin to high or low, depending on isHigh
        /// </summary>
        /// <param name="pinNo">  The number of the output pin (first output pin = 1)  </param>
        /// <param name="isHigh">Set the output pin to high (true) or low (false)</param>
        void SetOutputPinHigh(int pinNo, bool isHigh);

        /// <summary>
        /// Returns the state of the input pin
        /// </summary>
        /// <param name="pinNo">The number of the digital input to test</param>
        /// <returns>True if the pin is high, otherwise false</returns>
        bool GetInputPinIsHigh(int pinNo);

        /// <summary>
        /// Directly sends a string to the connected reader, that will be executed in raw Mode
        /// So beware if using this function with QuasarMx, as it disables EOF and CRC.
        /// </summary>
        void ReaderDirectSend(string toSend);

        /// <summary>
        /// Reads a string from the reader and adds it to the readQueue, depending on the value of enableQueuing.
        /// Throws an exception when there is nothing to be read.
        /// </summary>
        string ReaderDirectRead();

        /// <summary>
        /// Closes the connection to the device and releases all resources
        /// </summary>
        void Close();

        /// <summary>
        /// Clean up allocated resources, use Close() instead
        /// </summary>
        void Dispose();

        #region "Locking Tag contents"
        /// <summary> 
        /// Locks a block on a tag. Only ISO15693 tags can be locked, others will just be ignored. 
        /// </summary>
        /// <param name="block">Block to be locked (starting at 0)</param>
        /// <param name="tag">Tag to lock the block on</param>
        void LockTagBlock(int block, RfidTag tag);

        /// <summary> 
        /// Locks a block on a tag. Only ISO15693 tags can be locked, others will just be ignored. 
        /// </summary>
        /// <param name="block">Block to be locked (starting at 0)</param>
        void LockTagBlock(int block);

        /// <summary> 
        /// Locks a block on all tags continuously. Only ISO15693 tags can be locked, others will just be ignored.
        /// </summary>
        /// <param name="block">Block to be locked (starting at 0)</param>
        void LockTagBlocksContinuously(int block);

        /// <summary> 
        /// Disables the automatic locking of blocks on new tags
        /// </summary>
        void CancelContinuousLockTagBlock();
        #endregion

        #region "Reading TagIDs"
        /// <summary> 
        /// Reads the ID from a single tag and raises the TagIdRead event. 
        ///
        /// Returns an empty string if no tag is detected. 
        /// </summary>
        /// <param name="tagType">Type of tag to be read</param>
        /// <param name="afi">The AFI of the tag. This value does only need to be specified if tagType is equal to TagType.ISO15693</param>
        void ReadSingleTagId(TagType tagType, byte afi);

        /// <summary>
        /// Reads the ID from a single tag and raises the TagIdRead event. Does not filter by AFI.
        /// 
        /// Returns an empty string if no tag is detected. 
        /// </summary>
        /// <param name="tagType">Type of tag to be read</param>
        void ReadSingleTagId(TagType tagType);

        /// <summary> 
        /// Repeatedly reads tag IDs until CancelContinuousTagIdRead is called and 
        /// raises the TagIdRead event every time a tag gets inventoried.
        /// Identical TagIDs are not filtered out.
        ///
        /// TagIds are first written into a queue and can then be retrieved by calling FetchNextTag, so 
        /// TagIdRead() must be called often enough to keep the queue size below 20 or the oldest TagIDs 
        /// will be lost.
        /// </summary>
        /// <param name="tagType">Read inventory out continuously</param>
        /// <param name="afi">The AFI of the tag. Use Afi.none to read all tags regardless of AFI</param>
        void ReadTagIdsContinuously(TagType tagType, byte afi);

        /// <summary>
        /// Repeatedly reads tag IDs until CancelContinuousTagIdRead is called and 
        /// raises the TagIdRead event every time a tag gets inventoried.
        /// Identical TagIDs are not filtered out.
        /// 
        /// TagIds are first written into a queue and can then be retrieved by calling FetchNextTag, so 
        /// TagIdRead() must be called often enough to keep the queue size below 20 or the oldest TagIDs 
        /// will be lost.
        /// </summary>
        /// <param name="tagType">Read inventory out continuously</param>
        void ReadTagIdsContinuously(TagType tagType);

        /// <summary> 
        /// Sets the reader to repeatedly read tag IDs at a rate of 200Hz.
        /// Repeatedly reads tag IDs until CancelContinuousTagIdRead is called and 
        /// raises the TagIdRead event every time a tag gets inventoried.
        /// Identical TagIDs are not filtered out.
        /// 
        /// TagIds are first written into a queue and can then be retrieved by calling FetchNextTag, so 
        /// TagIdRead() must be called often enough to keep the queue size below 20 or the oldest
        /// items will be lost.
        /// </summary>
        /// <param name="tagType">Read inventory out continuously</param>
        /// <param name="afi">The AFI of the tag. Use Afi.none to read all tags regardless of AFI</param>
        void ReadTagIdsRepeatedly(TagType tagType, byte afi);

        /// <summary>  Sets the reader to repeatedly read tag IDs at a rate of 200Hz.
        /// Repeatedly reads tag IDs until CancelContinuousTagIdRead is called and 
        /// raises the TagIdRead event every time a tag gets inventoried.
        /// Identical TagIDs are not filtered out.
        /// TagIds are first written into a queue and can then be retrieved by calling FetchNextTag, so 
        /// TagIdRead() must be called often enough to keep the queue size below 20 or the oldest
        /// items will be lost.
        /// </summary>
        /// <param name="tagType">Read inventory out continuously</param>
        void ReadTagIdsRepeatedly(TagType tagType);

        /// <summary>
        /// Reads the IDs from multiple unique tags only once, raising a TagIdRead event each time a tag is found
        /// </summary>
        /// <param name="tagType">The type of tag to be read, configured in Types.cs</param>
        /// <param name="afi">The AFI of the tags. Use Afi.none to read all tags regardless of AFI</param>
        /// <returns></returns>
        void ReadUniqueTagIds(TagType tagType, byte afi);

        /// <summary> 
        /// Reads the IDs from multiple unique tags only once, raising a TagIdRead event each time a tag is found
        /// </summary>
        /// <param name="tagType">The type of tag to be read, configured in Types.cs</param>
        /// <returns></returns>
        void ReadUniqueTagIds(TagType tagType);

        /// <summary> 
        /// Continously reads the IDs from multiple unique tags, raising a TagIdRead event each time a unique tag is found.
        /// Already read tags are emptied from the readqueue after approx. 1s.
        /// This function fails to detect cards which have *only* ch-x or card-x, but do not have a ch-x or ty-x format, too:
        /// not being able to determine the filtered or non-filtered TagID will result in the tag being rejected.
        /// 
        /// </summary>
        /// <param name="tagType">The type of tag to be read, configured in Types.cs</param>
        void ReadUniqueTagIdsContinuously(TagType tagType);

        /// <summary> 
        /// Continously reads the IDs from multiple unique tags, raising a TagIdRead event each time a unique tag is found.
        /// Already read tags are emptied from the readqueue after approx. 1s.
        /// This function fails to detect cards which have *only* ch-x or card-x, but do not have a ch-x or ty-x format, too:
        /// not being able to determine the filtered or non-filtered TagID will result in the tag being rejected.
        /// 
        /// </summary>
        /// <param name="tagType">The type of tag to be read, configured in Types.cs</param>
        /// <param name="afi">The AFI of the tags. Use Afi.none to read all tags regardless of AFI</param>
        void ReadUniqueTagIdsContinuously(TagType tagType, byte afi);

        /// <summary>
        /// Continously reads the IDs from multiple unique tags, raising a TagIdRead event each time a unique tag is found.
        /// Already read tags are emptied from the readqueue after approx. 1s. 
        /// This function fails to detect cards which have *only* ch-x or card-x, but do not have a ch-x or ty-x format, too:
        /// not being able to determine the filtered or non-filtered TagID will result in the tag being rejected.
        /// 
        /// ISO15693 tags are only checked for the filtered AFI until such a tag has been found with the specified AFI within 20 attempts.
        /// </summary>
        /// <param name="tagType">The type of tag to be read, configured in Types.cs</param>
        /// <param name="afi">The AFI of the tags to search for</param>
        void ReadUniqueTagIdsRepeatedly(TagType tagType, byte afi);

        /// <summary>
        /// Continously reads the IDs from multiple unique tags, raising a TagIdRead event each time a unique tag is found.
        /// Already read tags are emptied from the readqueue after approx. 1s. 
        /// This function fails to detect cards which have *only* ch-x or card-x, but do not have a ch-x or ty-x format, too:
        /// not being able to determine the filtered or non-filtered TagID will result in the tag being rejected.
        /// 
        /// ISO15693 tags are only checked for the filtered AFI until such a tag has been found with the specified AFI within 20 attempts.
        /// </summary>
        /// <param name="tagType">The type of tag to be read, configured in Types.cs</param>
        void ReadUniqueTagIdsRepeatedly(TagType tagType);

        /// <summary> 
        /// Disables all of the below: automatic repeated inventory and automatic repeated tag-id read
        /// </summary>
        void CancelContinuousTagIdRead();
        #endregion

        #region "Reading Tag Contents"
        /// <summary> 
        /// Reads the contents of a tag and fills the readbuffer
        /// </summary>
        /// <param name="tag">The tag to read data from</param>
        /// <param name="startBlock">The block to start reading at</param>
        /// <param name="numberBlocks">The number of blocks to read</param>
        void ReadDataFromTag(RfidTag tag, int startBlock, int numberBlocks);

        /// <summary> 
        /// Reads the contents of a tag and fills the readbuffer
        /// </summary>
        /// <param name="startBlock">The block to start reading at</param>
        /// <param name="numberBlocks">The number of blocks to read</param>
        void ReadDataFromTag(int startBlock, int numberBlocks);

        /// <summary>
        /// Reads the contents of a tag and raises the TagContentsRead event, providing the new contents as an hex-encoded string.
        /// </summary>
        /// <param name="tag">The tag to read data from</param>
        /// <param name="startBlock">The block to start reading at</param>
        /// <param name="numberBlocks">The number of blocks to read</param>
        /// <param name="readBuffer">A byte[] instance which the data will be read into</param>
        void ReadDataFromTag(RfidTag tag, int startBlock, int numberBlocks, byte[] readBuffer);

        /// <summary>
        /// Reads the contents of a tag and raises the TagContentsRead event, providing the new contents as an hex-encoded string.
        /// </summary>
        /// <param name="startBlock">The block to start reading at</param>
        /// <param name="numberBlocks">The number of blocks to read</param>
        /// <param name="readBuffer">A byte[] instance which the data will be read into</param>
        void ReadDataFromTag(int startBlock, int numberBlocks, byte[] readBuffer);

        /// <summary> 
        /// Executes a continous repeated reading of tag contents of all tags that are found in the field, starting after the readBlock'th block.
        /// For each read, the read bytes are encoded to a hexadecimal string an the TagRead event is raised.
        /// This function automatically disables inventoring and TagIDRead. It is not checked if instead of TagType.ISO180006A, another tag type 
        /// is used.
        /// </summary>
        /// <param name="startBlock">The block to start reading at</param>
        void ReadDataFromTagsContinuously(int startBlock);

        /// <summary> 
        /// Disables the automatic repeating reading of tag contents
        /// </summary>
        void CancelContinuousReadData();
        #endregion

        #region "Empty Queues"
        /// <summary> 
        /// Returns the TagID of the next tag that has been read and removes it from the tag queue
        /// </summary>
        /// <returns>The TagID of the next tag that has been read</returns>
        RfidTag FetchNextTag();

        /// <summary>
        /// Returns the contents of the next tag that has been read and removes it from the block queue
        /// </summary>
        /// <returns>The contents of the next tag that has been read</returns>
        string FetchNextBlock();

        /// <summary> 
        /// Erases the tag queue
        /// </summary>
        void EmptyTagQueue();

        /// <summary> 
        /// Erases the block queue
        /// </summary>
        void EmptyBlockQueue();
        #endregion

        #region "AFI Operations"
        /// <summary> 
        /// Writes an AFI on a tag if the tag supports writing of an AFI.Only ISO15693 tags can be locked, others will just be ignored. 
        /// </summary>
        /// <param name="tag">Tag to be written on</param>
        /// <param name="afi">Application Family Identifier to be written</param>
        void WriteAfi(RfidTag tag, byte afi);

        /// <summary> 
        /// Writes an AFI on a tag if the tag supports writing of an AFI.Only ISO15693 tags can be locked, others will just be ignored. 
        /// </summary>
        /// <param name="afi">Application Family Identifier to be written</param>
        void WriteAfi(byte afi);

        /// <summary> 
        /// Writes an AFI on new ISO15693 tags continuously.
        /// </summary>
        /// <param name="afi">Application Family Identifier to be written</param>
        void WriteAfiContinuously(byte afi);

        /// <summary> 
        /// Disables the automatic writing of AFIs
        /// </summary>
        void CancelContinuousWriteAfi();

        /// <summary> 
        /// Locks the AFI on a tag such that it cannot be changed. Only ISO15693 tags can be locked, others will just be ignored. 
        /// </summary>
        /// <param name="tag">The tag on which to lock the AFI</param>
        void LockAfi(RfidTag tag);

        /// <summary>
        /// Locks an AFI on a tag such that it cannot be changed. Only ISO15693 tags can be locked, others will just be ignored.
        /// </summary>
        void LockAfi();

        /// <summary>
        /// Locks an AFI on new tags such that it cannot be changed. Only ISO15693 tags can be locked, others will just be ignored.
        /// </summary>
        void LockAfiContinuously();

        /// <summary>
        /// Disables the automatic locking of AFIs
        /// </summary>
        void CancelContinuousLockAfi();
        #endregion

        #region "Writing Tag Contents"
        /// <summary> 
        /// Writes data given in a hexadecimal string onto a tag at startBlock from the given hexadecimal string.
        /// </summary>
        /// <param name="tag">The tag to write to</param>
        /// <param name="data">A hexadecimal string</param>
        /// <param name="startBlock">The block to start writing at</param>
        void WriteDataOnTag(RfidTag tag, string data, int startBlock);

        /// <summary> 
        /// Writes data given in a hexadecimal string onto a tag at startBlock from the given hexadecimal string.
        /// </summary>
        /// <param name="data">A string</param>
        /// <param name="startBlock">The block to start writing at</param>
        void WriteDataOnTag(string data, int startBlock);

        /// <summary> 
        /// Writes a given amount of data from a byte[] onto a tag at startBlock
        /// </summary>
        /// <param name="tag">The tag to write to</param>
        /// <param name="startBlock">The block to start writing at</param>
        /// <param name="writeBuffer">The integer of the block to start writing</param>
        void WriteDataOnTag(RfidTag tag, int startBlock, byte[] writeBuffer);

        /// <summary> 
        /// Writes a given amount of data from a byte[] onto a tag at startBlock
        /// </summary>
        /// <param name="startBlock">The integer of the block to start writing</param>  
        /// <param name="writeBuffer">The byte[] of hex bytes to be written onto the block</param>
        void WriteDataOnTag(int startBlock, byte[] writeBuffer);

        /// <summary> 
        /// Continuously writes data given in a hexadecimal string onto a every ISO18000-6A tag at startBlock
        /// </summary>
        /// <param name="data">A hexadecimal string</param>
        /// <param name="startBlock">The block to start writing at</param>
        /// <param name="tagType">Sets the tag type to be used for reading the inventory</param>
        void WriteDataOnTagsContinuously(string data, int startBlock, TagType tagType);

        /// <summary> 
        /// Disables the automatic repeating writing of tag contents
        /// </summary>
        void CancelContinuousWriteData();
        #endregion
    }

}
