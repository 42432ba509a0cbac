/*
 * Adapts the plug-in API's device list to IDeviceBackend. Each call reads the devices again from
 * PluginAPIService and copies the fields it needs into DeviceBrief or DeviceInfo. Calls for one
 * device first resolve its Guid through GetDevice, which throws XlException with
 * XL_ERR_HW_NOT_PRESENT when no listed device matches. Model reads, model writes and commands then
 * go to the plug-in API, and commands pass through LocalDeviceCommandHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vector.HardwareConfigurator.Plugins;
using XlDeviceAccess.Contracts;
using XlDeviceAccess.Shared.DeviceCommands;

namespace XlDeviceAccess.Shared
{
    /// <summary>
    /// The local devices, as the plug-in API lists them.
    /// </summary>
    public class LocalDeviceBackend : IDeviceBackend
    {
        private readonly LocalDeviceCommandHandler _commandHandler;

        private readonly PluginAPIService _pluginApi;

        public LocalDeviceBackend(LocalDeviceCommandHandler commandHandler, PluginAPIService pluginApi)
        {
            _commandHandler = commandHandler;
            _pluginApi = pluginApi;
        }

        /// <summary>
        /// Select is lazy, so the device list is read only when the caller enumerates the result,
        /// not when this method returns.
        /// </summary>
        public IEnumerable<DeviceBrief> DiscoverDevices() =>
            _pluginApi.GetDevices().Select(d => new DeviceBrief { Id = d.Id, Name = d.Name });

        public IEnumerable<DeviceInfo> GetDeviceDetails() =>
            _pluginApi.GetDevices().Select(d => new DeviceInfo
            {
                Id = d.Id, Name = d.Name, HardwareType = d.HardwareType, HardwareIndex = d.HardwareIndex, SerialNumber = d.SerialNumber
            });

        public byte[] GetGpbModel(Guid deviceUid) => _pluginApi.ReadModel(GetDevice(deviceUid).Id);

        public void WriteGpbModel(Guid deviceUid, byte[] model) => _pluginApi.WriteModel(GetDevice(deviceUid).Id, model);

        public void ExecuteCommand(IXlCommand command) => _commandHandler.Execute(command, GetDevice(command.DeviceUid), _pluginApi);

        public IEnumerable<string> GetBackupVasetContents() => _pluginApi.GetBackupVasets();

        /// <summary>
        /// If two devices share an Id, FirstOrDefault takes the first one listed.
        /// </summary>
        private PluginDevice GetDevice(Guid deviceUid) =>
            _pluginApi.GetDevices().FirstOrDefault(d => d.Id == deviceUid) ?? throw new XlException(NativeMethods.XL_ERR_HW_NOT_PRESENT);
    }
}
