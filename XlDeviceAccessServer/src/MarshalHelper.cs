/*
 * Converts a char buffer to a string that stops at the first NUL character, or covers the whole
 * buffer when there is none.
 */
using System;

namespace XlDeviceAccess.Server
{
    public static class MarshalHelper
    {
        public static string FromNullTerminatedCharArray(char[] array)
        {
            int len = Array.IndexOf(array, '\0');
            if (len != -1)
            {
                return new string(array, 0, len);
            }
            return new string(array);
        }
    }
}
