namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    /// <summary>
    /// Lists supported options for choosing a chipset that can be used to access smart card features.
    /// </summary>
    public enum Chipset
    {
        /// <summary>
        /// Each value maps to a native driver file in GetPkcs11LibraryDllName, and new values need
        /// an entry there or they throw.
        /// </summary>
        AKIS,
        ALAADDIN,
        BIT4ID,
        CHARISMATICS,
        EKART,
        EPASS2003,
        EPASS2003V2,
        GEMPLUS,
        KOBIL,
        NETID,
        OBERTHUR,
        SIEMENS,
        STARCOS,
        WATCHDATA,
        YUBICO
    }
}
