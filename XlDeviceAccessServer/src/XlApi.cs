using VectorLightRPCNet;

// ReSharper disable InconsistentNaming

namespace XlDeviceAccess.Api
{
    /// <summary>
    /// The remote interface; its name is the servant's name.
    /// </summary>
    public interface XlApi
    {
        int DiscoverDevices(out string data);

        int GetDeviceDetails(out string data);

        int GetGpbModel(string deviceUid, out Blob data);

        int WriteGpbModel(string deviceUid, Blob data);

        int ExecuteCommand(string command);

        int BackupVasetCount(out uint count);

        int GetVaset(uint index, out string fileContent);
    }
}
