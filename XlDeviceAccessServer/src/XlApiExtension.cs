/*
 * Builds an object id from hardware type and index: 59 and 1 give "59-1".
 */
namespace XlDeviceAccess.Shared
{
    public static class XlApiExtension
    {
        public static string GetObjectId(uint hwType, uint hwIndex) => $"{hwType}-{hwIndex}";
    }
}
