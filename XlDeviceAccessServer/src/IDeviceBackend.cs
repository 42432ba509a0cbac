/*
 * Declares what a server backend offers: brief or detailed device lists, a device's model bytes
 * read and written by Guid, running a command, and backup contents.
 */
using System;
using System.Collections.Generic;

namespace XlDeviceAccess.Contracts
{
    /// <summary>
    /// The devices that the server answers for.
    /// </summary>
    public interface IDeviceBackend
    {
        IEnumerable<DeviceBrief> DiscoverDevices();

        IEnumerable<DeviceInfo> GetDeviceDetails();

        byte[] GetGpbModel(Guid deviceUid);

        void WriteGpbModel(Guid deviceUid, byte[] model);

        void ExecuteCommand(IXlCommand command);

        IEnumerable<string> GetBackupVasetContents();
    }
}
