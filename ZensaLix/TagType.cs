namespace ZensaLix
{
    /// <summary>
    /// Tag Types which can be filtered
    /// </summary>
    public enum TagType
    {
        /// <summary>
        /// The reader automatically detects the next tag, this can be slow
        /// </summary>
        Auto,
        /// <summary>
        /// Mifare Classic Ultralight, Mifare Desfire Ein, Mifare Desfire Zwei
        /// </summary>
        ISO14443A,

        /// <summary>
        /// Identive ID-Passports, ISO14443B Standard-Cards
        /// </summary>
        ISO14443B,

        /// <summary>
        /// No TagType, maintained for backwards compatibility
        /// </summary>
        ISO15693,

        /// <summary>
        /// Texas Instruments TagIt HF-I, NXP I-Code EPC
        /// </summary>
        TagItHF,

        /// <summary>
        /// NXP ICode SL1, Tag-It HF-I Pro, ST LRI1K, LRI2K, Fujitsu MB89R118C, MB89R119
        /// </summary>
        ICodeSL1,

        /// <summary>
        /// NXP I-Code EPC, NXP I-Code G2
        /// </summary>
        PicoTag,

        /// <summary>
        /// EPC Generation 1 Version 2 Tags
        /// </summary>
        EPC1Gen2,

        /// <summary>
        /// EPC Generation 1 Version 1 Tags
        /// </summary>
        EPC1Gen1,

        /// <summary>
        /// EPC 0 Tags
        /// </summary>
        EPC0,

        /// <summary>
        /// ISO 18000-6A Tags
        /// </summary>
        ISO180006A,

        /// <summary> 
        /// ISO 18000-6B Tags
        /// </summary>
        ISO180006B,

        /// <summary>
        /// ISO 15693 Tag, NXP I-Code SLI EPC, TI TagIt HF-I, TI IEEE EPC, TI Plus 512, TI Plus 2048, TI Standard 2048, TI Standard 1024,
        /// 2-10% Modulation
        /// </summary>
        ISO15693ASK10,

        /// <summary> 
        /// ISO 15693 Tag, NXP I-Code SLI EPC, TI TagIt HF-I, TI IEEE EPC, TI Plus 512, TI Plus 2048, TI Standard 2048, TI Standard 1024,
        /// 10-30% Modulation
        /// </summary>
        ISO15693ASK100
    }
}
