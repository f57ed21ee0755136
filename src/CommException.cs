using System;

namespace CommLib
{
    /// <summary>
    /// Error of a serial port (codes in README.md)
    /// </summary>
    public class CommException : Exception
    {
        /// <summary>Error code</summary>
        public int Code { get; }

        /// <summary>Detail of the error</summary>
        public int Detail { get; }

        /// <summary>Makes the error</summary>
        public CommException(int code, int detail)
            : base("CommLib error " + code + ", detail " + detail)
        {
            Code = code;
            Detail = detail;
        }
    }
}
