using System;

namespace XlDeviceAccess.Contracts
{
    /// <summary>
    /// Carries the XL status that the server answers with.
    /// </summary>
    public class XlException : Exception
    {
        public XlException(short status) : base($"XL status {status}")
        {
            Status = status;
        }

        public short Status { get; }
    }
}
