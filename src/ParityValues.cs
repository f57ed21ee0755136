namespace CommLib
{
    /// <summary>
    /// Parity Mode
    /// </summary>
    public enum ParityValues
    {
        /// <summary>
        /// Odd Parity
        /// </summary>
        OddParity = 1,

        /// <summary>
        /// No Parity
        /// </summary>
        NoParity = 0,

        /// <summary>
        /// Even Parity
        /// </summary>
        EvenParity = 2,
    }
}
