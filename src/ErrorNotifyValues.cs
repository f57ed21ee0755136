namespace CommLib
{
    /// <summary>
    /// Error Notify
    /// </summary>
    public enum ErrorNotifyValues
    {
        /// <summary>
        /// Chooses whether errors are thrown or raised as events; events are the zero default.
        /// </summary>
        ByException = 1,
        ByEvent = 0,
    }
}
