namespace CommLib
{
    /// <summary>
    /// Character Code
    /// </summary>
    public enum ByteSizeValues
    {
        /// <summary>
        /// Values are codes, not bit counts: seven bits is 0 and eight is 1.
        /// </summary>
        EightBits = 1,
        SevenBits = 0,
    }
}
