/*
 * Builds a local device backend, wraps it in a server on the chosen port and runs the server's
 * event loop, printing only the message of any exception.
 */
using Vector.HardwareConfigurator.Plugins;
using XlDeviceAccess.Shared;
using XlDeviceAccess.Shared.DeviceCommands;

namespace XlDeviceAccess.Server
{
    using System;

    internal class Program
    {
        /// <summary>
        /// Main entry point - Starts a server instance.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                // Parse args: expect only port
                var port = args.Length == 1 ? Convert.ToUInt16(args[0]) : (ushort)4711;

                var backend = new LocalDeviceBackend(new LocalDeviceCommandHandler(), new PluginAPIService());
                var server = new XlDeviceServer(backend, port);

                server.Run();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
