namespace CommLib
{
    /// <summary>
    /// Priority of the receiving or the transmitting thread
    /// </summary>
    public enum PriorityValues
    {
        /// <summary>
        /// Lowest
        /// </summary>
        Lowest = 0,

        /// <summary>
        /// Low
        /// </summary>
        BelowNormal = 1,

        /// <summary>
        /// Normal
        /// </summary>
        Normal = 2,

        /// <summary>
        /// High
        /// </summary>
        AboveNormal = 3,

        /// <summary>
        /// Highest
        /// </summary>
        Highest = 4,
    }

}
