/*
 * Tests gateway discovery, installation, start and update of the server application, and the
 * mapping of connection infos, all against the in-process VTP stub. Connect reaches a gateway
 * through ControlAPI, Application looks up the installed server app, and Install offers a version
 * through VtpApplicationInstaller. The stub's ControlAPI keeps its gateways in a static dictionary
 * keyed by USB type and index. Each test therefore uses its own hardware index so that it starts
 * from a gateway with nothing installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Vector.VTP;
using Vector.VTP.Control;
using Xunit;
using XlDeviceAccess.Server;
using XlDeviceAccess.Shared;
using XlDeviceAccess.Vtp;

namespace XlDeviceAccess.Tests
{
    public class VtpTests
    {
        private static readonly string AppId = XlApiServer.Info.ApplicationId;

        [Fact]
        public void Discovery_OfAUsbGateway_InstallsThenReinstallsAndStarts()
        {
            var gateway = new UsbConnectionInfo { HardwareType = 59, HardwareIndex = 1 };
            IGatewayConnectionInfo reported = null;
            // The action finishes only after a 50 ms delay, so the assertion right after Start
            // holds only if Start waits for the action's task.
            var discovery = new VtpDeviceDiscovery(gateway) { GatewayDiscoveredAction = async info => { await Task.Delay(50); reported = info; } };
            discovery.Start();
            Assert.Equal(gateway.ObjectId, reported.ObjectId);

            var client = Connect(gateway);
            // Discovery is expected to have installed the app on the new gateway.
            Assert.True(VtpApplicationInstaller.IsInstalled(client, AppId));
            // Installing an older version and stopping every process leaves an outdated, stopped
            // app. The second discovery must bring it back to the current version with exactly one
            // running process.
            Install(client, "0.1");
            Application(client).StopAll();
            discovery.Start();
            Assert.Equal(XlApiServer.Info.Version, Application(client).ApplicationVersion);
            Assert.Single(Application(client).RemoteProcessInformationList, p => p.IsRunning);
        }

        [Fact]
        public void Discovery_OfAnIpv4Gateway_ReportsPort4711()
        {
            IGatewayConnectionInfo reported = null;
            var discovery = new VtpDeviceDiscovery(new Ipv4ConnectionInfo { EndPoint = new IPEndPoint(IPAddress.Loopback, 12355) });
            // Assigning inside Task.FromResult records the info and returns a completed task in
            // one expression.
            discovery.GatewayDiscoveredAction = info => Task.FromResult(reported = info);
            discovery.Start();
            // The gateway was given port 12355, yet the reported endpoint is expected at the same
            // address on port 4711.
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 4711), ((Ipv4ConnectionInfo)reported).EndPoint);
            Assert.NotEqual(Guid.Empty, ((Ipv4ConnectionInfo)reported).Id);
        }

        [Fact]
        public void DownloadApp_CopiesTheInstalledFiles_AndNeedsTheAppInstalled()
        {
            var client = Connect(new UsbConnectionInfo { HardwareType = 59, HardwareIndex = 2 });
            var folder = Directory.CreateTempSubdirectory().FullName;
            // No other test uses index 2, so nothing is installed yet and downloading must throw
            // InvalidOperationException.
            Assert.False(VtpApplicationInstaller.IsInstalled(client, AppId));
            Assert.Throws<InvalidOperationException>(() => VtpApplicationInstaller.DownloadApp(client, AppId, folder));

            Install(client, "1.0");
            // A lower-case id is expected to match, so the installed check must ignore case.
            Assert.True(VtpApplicationInstaller.IsInstalled(client, AppId.ToLowerInvariant()));
            VtpApplicationInstaller.DownloadApp(client, AppId, folder);
            // The stub writes each installed file under its file name, so the executable must
            // appear in the folder.
            Assert.True(File.Exists(Path.Combine(folder, XlApiServer.Info.ExecutableName)));
        }

        [Fact]
        public void Start_StartsAStoppedApp_AndLeavesARunningOneAlone()
        {
            var client = Connect(new UsbConnectionInfo { HardwareType = 59, HardwareIndex = 3 });
            using (var app = new VtpApplication(AppId, client))
            {
                // Before install, the stub answers the lookup with NotFound, and IsRunning is
                // expected to raise that as VtpException.
                Assert.Throws<VtpException>(() => app.IsRunning());
                Install(client, "1.0");
                // Exactly one process must be listed afterwards, so Start adds none when the app
                // already runs, whatever install itself started.
                app.Start("4711");
                Assert.Single(Application(client).RemoteProcessInformationList);
                // StopAll empties the stub's process list, which gives a stopped app that Start
                // must run again.
                Application(client).StopAll();
                Assert.False(app.IsRunning());
                app.Start("4711");
                Assert.True(app.IsRunning());
            }
        }

        [Fact]
        public void Update_InstallsByMode()
        {
            var client = Connect(new UsbConnectionInfo { HardwareType = 59, HardwareIndex = 4 });
            Install(client, "1.0");
            using (var app = new VtpApplication(AppId, client))
            {
                // UseExisting keeps the installed 1.0 even when 2.0 is offered. Update installs
                // only a newer version, so it skips 0.5 and takes 2.0. Force installs whatever is
                // offered, even the older 0.5.
                app.Update(InstallationMode.UseExisting, Offer("2.0"));
                Assert.Equal(new Version("1.0"), Application(client).ApplicationVersion);
                app.Update(InstallationMode.Update, Offer("0.5"));
                Assert.Equal(new Version("1.0"), Application(client).ApplicationVersion);
                app.Update(InstallationMode.Update, Offer("2.0"));
                Assert.Equal(new Version("2.0"), Application(client).ApplicationVersion);
                app.Update(InstallationMode.Force, Offer("0.5"));
                Assert.Equal(new Version("0.5"), Application(client).ApplicationVersion);
                // The app is expected to be running after the forced install.
                Assert.True(app.IsRunning());
            }

            // A failed result, before or at progress 100, fails the install.
            foreach (ushort progress in new ushort[] { 50, 100 })
            {
                // Task.Run with a 10 s Wait turns a hang into a failure, because Wait then returns
                // false instead of throwing and Assert.Throws fails. A VtpException thrown inside
                // the task arrives wrapped in AggregateException.
                var install = Task.Run(() => Install(new FailingClient { Progress = progress }, "2.0"));
                Assert.IsType<VtpException>(Assert.Throws<AggregateException>(() => install.Wait(10000)).InnerException);
            }
        }

        [Fact]
        public void ConnectionInfos_MapToTheControlServiceAndBack()
        {
            var usb = new UsbConnectionInfo { HardwareType = 59, HardwareIndex = 5 };
            // The object id depends on the order of type and index, so 59/5 and 5/59 differ. An IP
            // info without an endpoint gives "Unknown".
            Assert.Equal(usb.ObjectId, new UsbConnectionInfo { HardwareType = 59, HardwareIndex = 5 }.ObjectId);
            Assert.NotEqual(usb.ObjectId, new UsbConnectionInfo { HardwareType = 5, HardwareIndex = 59 }.ObjectId);
            Assert.Equal("Unknown", new Ipv4ConnectionInfo().ObjectId);
            // VConnectionInfo takes the type as uint, so converting -1 is expected to throw
            // OverflowException rather than wrap around.
            Assert.Throws<OverflowException>(() => new UsbConnectionInfo { HardwareType = -1 }.ToVConnectionInfo());

            var info = usb.ToVConnectionInfo();
            IControlServiceConnection connection = null;
            // Here the stub sets DeviceGuid to the gateway's Guid, so the round trip can be
            // checked for type, index and that Guid.
            ControlAPI.CreateControlServiceConnection(info, ref connection);
            var back = (UsbConnectionInfo)info.ToGatewayConnectionInfo();
            Assert.Equal((59, 5, info.DeviceGuid), (back.HardwareType, back.HardwareIndex, back.Id));

            // The stub's VConnectionInfo keeps no port, so only the address is compared after the
            // round trip.
            var ip = new Ipv4ConnectionInfo { EndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.2"), 80) }.ToVConnectionInfo();
            Assert.Equal(ConnectionType.Ip, ip.ConnectionType);
            Assert.Equal(IPAddress.Parse("127.0.0.2"), ((Ipv4ConnectionInfo)ip.ToGatewayConnectionInfo()).EndPoint.Address);
        }

        /// <summary>
        /// The stub returns one Gateway object as both connection and client, found by the info's
        /// USB type and index or by its IP address.
        /// </summary>
        private static IControlServiceClient Connect(IGatewayConnectionInfo gateway)
        {
            IControlServiceConnection connection = null;
            IControlServiceClient client = null;
            ControlAPI.CreateControlServiceConnection(gateway.ToVConnectionInfo(), ref connection);
            ControlAPI.CreateControlServiceClient(ref connection, ref client);
            return client;
        }

        /// <summary>
        /// The lookup's result is ignored. When nothing is installed, the stub returns NotFound and
        /// leaves the application null, so null is returned.
        /// </summary>
        private static IVtpApplication Application(IControlServiceClient client)
        {
            IVtpApplication application = null;
            client.GetApplicationById(AppId, ref application);
            return application;
        }

        /// <summary>
        /// Copies the server's install info with only the version changed, so every install or
        /// update offers the same files.
        /// </summary>
        private static XlApiServerInfo Offer(string version) => new XlApiServerInfo
        {
            Version = new Version(version),
            ApplicationId = AppId,
            ExecutableName = XlApiServer.Info.ExecutableName,
            SourcePath = XlApiServer.Info.SourcePath,
            ProgramOptions = XlApiServer.Info.ProgramOptions
        };

        /// <summary>
        /// Reports a failed result through the progress handler but returns success itself, so the
        /// installer must detect the failure from the handler alone. The unchecked cast gives a
        /// negative HRESULT, which VtpResult.Succeeded treats as a failure.
        /// </summary>
        private class FailingClient : IControlServiceClient
        {
            public ushort Progress;

            public int AddRef() => 1;

            public int Release() => 0;

            public VtpResult GetListOfInstalledApplications(out IEnumerable<IVtpApplication> applications) => throw new NotSupportedException();

            public VtpResult GetApplicationById(string applicationId, ref IVtpApplication application) => throw new NotSupportedException();

            public VtpResult StartInstallAplication(VtpApplicationSetupInfo setupInfo, ProgressNotificationHandler progressHandler)
            {
                progressHandler(Progress, new VtpResult(unchecked((int)0x80004005)));
                return new VtpResult(0);
            }
        }

        /// <summary>
        /// Offers the version through a new installer, which is disposed when the install ends.
        /// </summary>
        private static void Install(IControlServiceClient client, string version)
        {
            using (var installer = new VtpApplicationInstaller(client))
            {
                installer.Install(Offer(version));
            }
        }
    }
}
