namespace CommLib
{
    /// <summary>
    /// Flow Control
    /// </summary>
    public enum FlowControlValues
    {
        /// <summary>
        /// Zero means no flow control, which is also the default value of the enum.
        /// </summary>
        HardFlowControl = 2,
        SoftFlowControl = 1,
        NoFlowControl = 0,
    }
}
