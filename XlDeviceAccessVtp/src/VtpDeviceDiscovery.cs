/*
 * Connects to one known gateway and makes sure the XL API server application is installed, or
 * updated and started, there. It then hands the gateway to the discovery callback. Start blocks
 * until the asynchronous sequence finishes, so failures surface from Start wrapped in an
 * AggregateException by Task.Wait. The sequence opens a control service connection and builds a
 * client on it before touching the application.
 */
using System;
using System.Threading.Tasks;
using Vector.VTP;
using Vector.VTP.Control;
using XlDeviceAccess.Server;

namespace XlDeviceAccess.Vtp
{
    public class VtpDeviceDiscovery : IVtpDeviceDiscovery
    {
        private IGatewayConnectionInfo GatewayInfo { get; set; }

        public VtpDeviceDiscovery(IGatewayConnectionInfo info)
        {
            GatewayInfo = info;
        }

        public Func<IGatewayConnectionInfo, Task> GatewayDiscoveredAction { get; set; }

        public void Start()
        {
            var info = GatewayInfo.ToVConnectionInfo();
            ConnectToDeviceAsync(info).Wait();
        }

        protected async Task ConnectToDeviceAsync(VConnectionInfo connectionInfo)
        {
            IControlServiceConnection clientConnection = null;
            var result = ControlAPI.CreateControlServiceConnection(connectionInfo, ref clientConnection);

            // VTP calls report failure through their result instead of throwing, so each result is
            // checked and turned into a VtpException that names the call.
            if (!result.Succeeded)
            {
                throw new VtpException(nameof(ControlAPI.CreateControlServiceConnection), result);
            }

            IControlServiceClient client = null;
            result = ControlAPI.CreateControlServiceClient(ref clientConnection, ref client);
            if (!result.Succeeded)
            {
                throw new VtpException(nameof(ControlAPI.CreateControlServiceClient), result);
            }

            // A missing application is only installed here. An installed one is reinstalled
            // unconditionally through Force, then started unless it already runs.
            if (!VtpApplicationInstaller.IsInstalled(client, XlApiServer.Info.ApplicationId))
            {
                using (var installer = new VtpApplicationInstaller(client))
                {
                    installer.Install(XlApiServer.Info);
                }
            }
            else
            {
                using (var vtpApp = new VtpApplication(XlApiServer.Info.ApplicationId, client))
                {
                    vtpApp.Update(InstallationMode.Force, XlApiServer.Info);
                    vtpApp.Start(XlApiServer.Info.ProgramOptions);
                }
            }

            // The callback receives a new gateway description built from the VTP connection info,
            // not the GatewayInfo given to the constructor. With no callback set, a completed task
            // is awaited.
            await (GatewayDiscoveredAction?.Invoke(connectionInfo.ToGatewayConnectionInfo()) ?? Task.CompletedTask);
        }
    }
}
