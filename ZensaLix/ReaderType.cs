namespace ZensaLix
{
    /// <summary>
    /// Enum containing the possible readers that can be accessed with this library
    /// </summary>
    public enum ReaderType
    {
        /// <summary>
        /// These values follow declaration order, so new reader types should be added at the end.
        /// </summary>
        DeskID_ISO,
        QuasarMX,
        QR15,
        Dwarf15,
        QuasarLR,
        QuasarMR1,
        QuasarSR
    }
}
