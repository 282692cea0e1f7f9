namespace ZensaLix
{
    /// <summary>
    /// Possible interface types available (USB, Ethernet, RS232) for some readers
    /// </summary>
    public enum InterfaceType
    {
        /// <summary>
        /// USB interface
        /// </summary>
        Usb,

        /// <summary>
        /// Ethernet interface
        /// </summary>
        Ethernet,

        /// <summary>
        /// RS232 interface
        /// </summary>
        RS232
    }
}
