using System;
using XlDeviceAccess.Contracts;

namespace XlDeviceAccess.Shared.DeviceCommands
{
    /// <summary>
    /// The device identifies itself: it blinks.
    /// </summary>
    public class IdentifyDeviceCommand : IXlCommand
    {
        public Guid DeviceUid { get; set; }
    }
}
