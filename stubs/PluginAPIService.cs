// Stand-in for the host program's plug-in API (Vector.HardwareConfigurator.Plugins) over the local devices.
// A folder plays the devices: devices.json lists them, <Id>.gpb is a device's model (none yet: an empty model),
// and each *.vaset file is a backup, read in name order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Vector.HardwareConfigurator.Plugins
{
    public class PluginDevice
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public uint HardwareType { get; set; }

        public uint HardwareIndex { get; set; }

        public uint SerialNumber { get; set; }
    }

    public class PluginAPIService
    {
        private readonly string _folder;

        public PluginAPIService() : this("Devices")
        {
        }

        public PluginAPIService(string folder)
        {
            _folder = folder;
        }

        public IEnumerable<PluginDevice> GetDevices() =>
            JsonConvert.DeserializeObject<List<PluginDevice>>(File.ReadAllText(Path.Combine(_folder, "devices.json")));

        public byte[] ReadModel(Guid deviceId) =>
            File.Exists(ModelPath(deviceId)) ? File.ReadAllBytes(ModelPath(deviceId)) : Array.Empty<byte>();

        public void WriteModel(Guid deviceId, byte[] model) => File.WriteAllBytes(ModelPath(deviceId), model);

        public void IdentifyDevice(Guid deviceId) => Console.WriteLine($"Device {deviceId} blinks.");

        public IEnumerable<string> GetBackupVasets() =>
            Directory.GetFiles(_folder, "*.vaset").OrderBy(path => path, StringComparer.Ordinal).Select(File.ReadAllText);

        private string ModelPath(Guid deviceId) => Path.Combine(_folder, deviceId + ".gpb");
    }
}
