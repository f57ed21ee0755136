/*
 * Numbers the XModem variants 1 to 3, with XModemAuto as 0, the enum's default value.
 */
namespace CommLib
{
    /// <summary>
    /// XModem Protocol
    /// </summary>
    public enum ProtocolValues
    {
        XModemCheckSum = 1,
        XModemCrc = 2,
        XModem1K = 3,
        XModemAuto = 0,
    }
}
