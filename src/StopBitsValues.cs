namespace CommLib
{
    /// <summary>
    /// Stop Bit
    /// </summary>
    public enum StopBitsValues
    {
        /// <summary>
        /// Codes, not counts: one and a half stop bits is 1, two is 2.
        /// </summary>
        OneStopBit = 0,
        OneAndHalfStopBit = 1,
        TwoStopBit = 2,
    }
}
