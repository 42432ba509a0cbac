/*
 * Describes an IP gateway. Only the endpoint's address is passed to VTP, always with port 12355,
 * and the object id is always the literal Unknown.
 */
using System;
using System.Net;
using Vector.VTP.Control;

namespace XlDeviceAccess.Vtp
{
    public class Ipv4ConnectionInfo : IGatewayConnectionInfo
    {
        public string ObjectId => "Unknown";

        public IPEndPoint EndPoint { get; set; }

        public Guid Id { get; set; }

        public VConnectionInfo ToVConnectionInfo()
        {
            return new VConnectionInfo(EndPoint.Address.ToString(), 12355);
        }
    }
}
