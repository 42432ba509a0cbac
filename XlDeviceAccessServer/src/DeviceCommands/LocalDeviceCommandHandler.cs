using Vector.HardwareConfigurator.Plugins;
using XlDeviceAccess.Contracts;

namespace XlDeviceAccess.Shared.DeviceCommands
{
    /// <summary>
    /// Runs a command against its device through the plug-in API.
    /// </summary>
    public class LocalDeviceCommandHandler
    {
        public void Execute(IXlCommand command, PluginDevice device, PluginAPIService pluginApi)
        {
            if (command is IdentifyDeviceCommand)
            {
                pluginApi.IdentifyDevice(device.Id);
            }
        }
    }
}
