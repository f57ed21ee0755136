/*
 * Lists the baud rates as codes running from 0 for 75 baud to 14 for 115200, each faster rate
 * taking the next higher code.
 */
namespace CommLib
{
    /// <summary>
    /// BaudRate
    /// </summary>
    public enum BaudRateValues
    {
        Baud115200 = 14,
        Baud57600 = 13,
        Baud38400 = 12,
        Baud28800 = 11,
        Baud19200 = 10,
        Baud14400 = 9,
        Baud9600 = 8,
        Baud4800 = 7,
        Baud2400 = 6,
        Baud1200 = 5,
        Baud600 = 4,
        Baud300 = 3,
        Baud150 = 2,
        Baud110 = 1,
        Baud75 = 0,
    }
}
