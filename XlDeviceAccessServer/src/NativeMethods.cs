// ReSharper disable InconsistentNaming

namespace XlDeviceAccess.Shared
{
    /// <summary>
    /// The XL driver's status codes.
    /// </summary>
    public static class NativeMethods
    {
        public const short XL_SUCCESS = 0;

        public const short XL_ERR_WRONG_PARAMETER = 101;

        public const short XL_ERR_HW_NOT_PRESENT = 129;
    }
}
