/*
 * Reports a failed VTP call with a message naming the call and its HRESULT error code.
 */
using System;
using Vector.VTP.Control;

namespace XlDeviceAccess.Vtp
{
    public class VtpException : Exception
    {
        public VtpException(string message) : base(message)
        {
        }

        public VtpException(string func, VtpResult result)
            : base($"{func} failed with error code: {result.HRESULT}")
        {
        }
    }
}
