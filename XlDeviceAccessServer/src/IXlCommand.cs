using System;

namespace XlDeviceAccess.Contracts
{
    /// <summary>
    /// A command for one device.
    /// </summary>
    public interface IXlCommand
    {
        Guid DeviceUid { get; }
    }
}
