// Stand-in for the gateway's tool-platform control service (Vector.VTP, Vector.VTP.Control). A gateway is a device
// and a server that commands another machine, so this plain stand-in keeps each gateway in the process, keyed by its
// USB type and index or its IP address: installing keeps the application's files, an application set to autostart
// as a service runs after it (no process is started), and downloading copies the installed files into a folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Vector.VTP.Control;

namespace Vector.VTP
{
    public interface IControlServiceConnection
    {
    }

    public static class ControlAPI
    {
        private static readonly ConcurrentDictionary<string, Gateway> Gateways = new ConcurrentDictionary<string, Gateway>();

        public static VtpResult CreateControlServiceConnection(VConnectionInfo info, ref IControlServiceConnection connection)
        {
            var key = info.ConnectionType == ConnectionType.UsbDevice ? $"USB {info.UsbHwType} {info.UsbHwIndex}" : $"IP {info.IpV4Address}";
            var gateway = Gateways.GetOrAdd(key, _ => new Gateway());
            info.DeviceGuid = gateway.Guid;
            connection = gateway;
            return VtpResult.Ok;
        }

        public static VtpResult CreateControlServiceClient(ref IControlServiceConnection connection, ref IControlServiceClient client)
        {
            client = (Gateway)connection;
            return VtpResult.Ok;
        }
    }

    internal class Gateway : IControlServiceConnection, IControlServiceClient
    {
        private readonly Dictionary<string, InstalledApplication> _applications = new Dictionary<string, InstalledApplication>();

        private int _references;

        public Guid Guid { get; } = Guid.NewGuid();

        public int AddRef() => ++_references;

        public int Release() => --_references;

        public VtpResult GetListOfInstalledApplications(out IEnumerable<IVtpApplication> applications)
        {
            applications = _applications.Values.ToList();
            return VtpResult.Ok;
        }

        public VtpResult GetApplicationById(string applicationId, ref IVtpApplication application)
        {
            if (!_applications.TryGetValue(applicationId, out var installed))
            {
                return VtpResult.NotFound;
            }
            application = installed;
            return VtpResult.Ok;
        }

        public VtpResult StartInstallAplication(VtpApplicationSetupInfo setupInfo, ProgressNotificationHandler progressHandler)
        {
            if (!_applications.TryGetValue(setupInfo.ApplicationId, out var application))
            {
                application = _applications[setupInfo.ApplicationId] = new InstalledApplication(setupInfo.ApplicationId);
            }
            application.Install(setupInfo);
            progressHandler(100, VtpResult.Ok);
            return VtpResult.Ok;
        }
    }

    internal class InstalledApplication : IVtpApplication
    {
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        private readonly List<RemoteProcessInformation> _processes = new List<RemoteProcessInformation>();

        public InstalledApplication(string applicationId)
        {
            ApplicationId = applicationId;
        }

        public string ApplicationId { get; }

        public Version ApplicationVersion { get; private set; }

        public IEnumerable<RemoteProcessInformation> RemoteProcessInformationList => _processes.ToList();

        public void Install(VtpApplicationSetupInfo setupInfo)
        {
            _files.Clear();
            _processes.Clear();
            foreach (var path in setupInfo.SourceFiles)
            {
                _files[Path.GetFileName(path)] = File.ReadAllBytes(path);
            }
            ApplicationVersion = setupInfo.Version;
            if (setupInfo.StartOptions?.AutoStartMode == VAutostartMode.Service)
            {
                Start(setupInfo.StartOptions.ProgramOptions, out _);
            }
        }

        public VtpResult Start(string programOptions, out RemoteProcessInformation process)
        {
            process = new RemoteProcessInformation { IsRunning = true };
            _processes.Add(process);
            return VtpResult.Ok;
        }

        public VtpResult StopAll()
        {
            _processes.Clear();
            return VtpResult.Ok;
        }

        public VtpResult DownloadApplicationPlugin(string folderPath)
        {
            Directory.CreateDirectory(folderPath);
            foreach (var file in _files)
            {
                File.WriteAllBytes(Path.Combine(folderPath, file.Key), file.Value);
            }
            return VtpResult.Ok;
        }
    }
}

namespace Vector.VTP.Control
{
    public enum ConnectionType
    {
        UsbDevice,
        Ip
    }

    public enum VInstallationPartition
    {
        ProgramData
    }

    public enum VAutostartMode
    {
        Service = 1
    }

    public delegate VtpResult ProgressNotificationHandler(ushort progress, VtpResult result);

    public struct VtpResult
    {
        internal static readonly VtpResult Ok = new VtpResult(0);

        internal static readonly VtpResult NotFound = new VtpResult(unchecked((int)0x80070490));

        public VtpResult(int hresult)
        {
            HRESULT = hresult;
        }

        public int HRESULT { get; }

        public bool Succeeded => HRESULT >= 0;

        public override string ToString() => $"0x{HRESULT:X8}";
    }

    public class VConnectionInfo
    {
        public VConnectionInfo(string ip, ushort port)
        {
            ConnectionType = ConnectionType.Ip;
            IpV4Address = BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes(), 0);
        }

        public VConnectionInfo(uint usbHwType, uint usbHwIndex)
        {
            ConnectionType = ConnectionType.UsbDevice;
            UsbHwType = usbHwType;
            UsbHwIndex = usbHwIndex;
        }

        public ConnectionType ConnectionType { get; }

        public uint UsbHwType { get; }

        public uint UsbHwIndex { get; }

        /// <summary>
        /// In network order.
        /// </summary>
        public uint IpV4Address { get; }

        public Guid DeviceGuid { get; set; }
    }

    public class VAppExecAutostartConfiguration
    {
        public VAutostartMode AutoStartMode { get; set; }

        public string ProgramOptions { get; set; }
    }

    public class VtpApplicationSetupInfo
    {
        internal readonly List<string> SourceFiles = new List<string>();

        internal string ApplicationId { get; private set; }

        internal Version Version { get; private set; }

        internal VAppExecAutostartConfiguration StartOptions { get; private set; }

        public VtpResult AddSourceFile(string path)
        {
            SourceFiles.Add(path);
            return VtpResult.Ok;
        }

        public VtpResult SetExecutable(string executableName) => VtpResult.Ok;

        public VtpResult SetApplicationId(string applicationId)
        {
            ApplicationId = applicationId;
            return VtpResult.Ok;
        }

        public VtpResult SetApplicationVersion(Version version)
        {
            Version = version;
            return VtpResult.Ok;
        }

        public VtpResult SetAppInstallPartition(VInstallationPartition partition) => VtpResult.Ok;

        public VtpResult SetInstallationFolder(string folder) => VtpResult.Ok;

        public VtpResult SetStartOptions(VAppExecAutostartConfiguration startOptions)
        {
            StartOptions = startOptions;
            return VtpResult.Ok;
        }
    }

    public class RemoteProcessInformation
    {
        public bool IsRunning { get; set; }
    }

    public interface IVtpApplication
    {
        string ApplicationId { get; }

        Version ApplicationVersion { get; }

        IEnumerable<RemoteProcessInformation> RemoteProcessInformationList { get; }

        VtpResult Start(string programOptions, out RemoteProcessInformation process);

        VtpResult StopAll();

        VtpResult DownloadApplicationPlugin(string folderPath);
    }

    public interface IControlServiceClient
    {
        int AddRef();

        int Release();

        VtpResult GetListOfInstalledApplications(out IEnumerable<IVtpApplication> applications);

        VtpResult GetApplicationById(string applicationId, ref IVtpApplication application);

        VtpResult StartInstallAplication(VtpApplicationSetupInfo setupInfo, ProgressNotificationHandler progressHandler);
    }
}
