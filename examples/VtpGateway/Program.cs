// Installs and starts the server on a gateway twice, prints each report, then downloads the installed app.
// usb <hwType> <hwIndex> <folder> | ip <address> <folder>
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Vector.VTP;
using Vector.VTP.Control;
using XlDeviceAccess.Server;
using XlDeviceAccess.Vtp;

// The first argument picks the transport, and anything but "usb" is read as an IP address. An IP
// gateway is addressed on port 4711 whatever the arguments say.
IGatewayConnectionInfo gateway = args[0] == "usb"
    ? new UsbConnectionInfo { HardwareType = int.Parse(args[1]), HardwareIndex = int.Parse(args[2]) }
    : new Ipv4ConnectionInfo { EndPoint = new IPEndPoint(IPAddress.Parse(args[1]), 4711) };

// Runs discovery twice against the same gateway, and each Start reports through Report.
for (var i = 0; i < 2; i++)
{
    new VtpDeviceDiscovery(gateway) { GatewayDiscoveredAction = Report }.Start();
}

IControlServiceConnection connection = null;
IControlServiceClient client = null;
// Reaches the control service of the same gateway, then downloads the installed server app into
// the folder named by the last argument; args[^1] picks that folder in both argument forms.
ControlAPI.CreateControlServiceConnection(gateway.ToVConnectionInfo(), ref connection);
ControlAPI.CreateControlServiceClient(ref connection, ref client);
VtpApplicationInstaller.DownloadApp(client, XlApiServer.Info.ApplicationId, args[^1]);
foreach (var file in Directory.GetFiles(args[^1]))
{
    Console.WriteLine(file);
}

// Prints the gateway's object id, then either the USB type and index or the IP endpoint, then its
// Id. It returns a completed task because nothing is awaited.
static Task Report(IGatewayConnectionInfo info)
{
    Console.WriteLine(info is UsbConnectionInfo usb
        ? $"Gateway {info.ObjectId}: USB type {usb.HardwareType}, index {usb.HardwareIndex}, {usb.Id}"
        : $"Gateway {info.ObjectId}: {((Ipv4ConnectionInfo)info).EndPoint}, {((Ipv4ConnectionInfo)info).Id}");
    return Task.CompletedTask;
}
