/*
 * Describes a gateway by an object id and converts it to the VTP connection type.
 */
using Vector.VTP.Control;

namespace XlDeviceAccess.Vtp
{
    public interface IGatewayConnectionInfo
    {
        string ObjectId { get; }
       
        VConnectionInfo ToVConnectionInfo();
    }
}
