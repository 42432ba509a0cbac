/*
 * Starts gateway discovery and reports found gateways through an asynchronous callback.
 */
using System;
using System.Threading.Tasks;

namespace XlDeviceAccess.Vtp
{
    public interface IVtpDeviceDiscovery
    {
        void Start();

        Func<IGatewayConnectionInfo, Task> GatewayDiscoveredAction { get; set; }
    }
}
