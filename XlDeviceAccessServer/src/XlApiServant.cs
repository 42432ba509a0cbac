/*
 * Joins the remote-call Servant base with the XlApi interface and leaves each remote method
 * abstract. Every method returns an int status and hands its results back through out parameters.
 */
using VectorLightRPCNet;

namespace XlDeviceAccess.Api
{
    public abstract class XlApiServant : Servant, XlApi
    {
        public abstract int DiscoverDevices(out string data);

        public abstract int GetDeviceDetails(out string data);

        public abstract int GetGpbModel(string deviceUid, out Blob data);

        public abstract int WriteGpbModel(string deviceUid, Blob data);

        public abstract int ExecuteCommand(string command);

        public abstract int BackupVasetCount(out uint count);

        public abstract int GetVaset(uint index, out string fileContent);
    }
}
