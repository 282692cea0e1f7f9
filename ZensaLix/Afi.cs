namespace ZensaLix
{
    /// <summary>
    /// AFI (Application Family Identifier) to be searched for
    /// </summary>
    public enum Afi
    {
        /// <summary>
        /// The enum order sets each member's integer value, so reordering members changes what
        /// those values mean.
        /// </summary>
        None, //No AFI is searched for (all tags are read)
        Transport, //AFI for transport (e.g. for railways) was stored
        Financial, //AFI for financial application (e.g. payment) was stored
        Identification, //AFI for ID cards, passports, driving licenses was stored
        Telecommunication, //AFI for phones or pre-payment cards was stored
        Medical, //AFI for medical application was stored
        Multimedia, //AFI for multimedia services was stored
        Gaming, //AFI for gaming services was stored
        DataStorage, //AFI for data storage was stored
        EANUCC, //AFI for EAN/UCC was stored
        ISOIEC, //AFI was reserved in case of proprietary application
        IATA, //AFI for IATA (airlines) was stored
        UPU //AFI for Universal Postal Union was stored
    }
}
