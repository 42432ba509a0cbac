/*
 * Tests the device server end to end over TCP. Each test instance copies the Devices folder into a
 * new temporary folder and starts a server over a LocalDeviceBackend on its own free port, on a
 * background thread. The tests then send one-line JSON requests: Call opens a new connection per
 * request and retries while the server is not yet listening, and Out takes the first out value of
 * an answer. Capture swaps the process-wide console, and the assembly attribute turns off parallel
 * test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vector.HardwareConfigurator.Plugins;
using Xunit;
using XlDeviceAccess.Server;
using XlDeviceAccess.Shared;
using XlDeviceAccess.Shared.DeviceCommands;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XlDeviceAccess.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Expected to be the second entry of the copied devices.json, because the discovery and
        /// details tests read index 1.
        /// </summary>
        private const string Device = "6f1c2a3e-0002-4c4b-9a51-3d0e5b7a1c02";

        /// <summary>
        /// No listed device has this Guid, so LocalDeviceBackend.GetDevice throws for it.
        /// </summary>
        private const string UnknownDevice = "00000000-0000-0000-0000-000000000001";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own port, folder and
        /// server.
        /// </summary>
        private readonly int _port = FreePort();

        public ServerTests()
        {
            // A private copy lets WriteGpbModel create .gpb files without touching the shared
            // Devices folder, and each test starts with no models.
            var folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in Directory.GetFiles("Devices"))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            var server = new XlDeviceServer(new LocalDeviceBackend(new LocalDeviceCommandHandler(), new PluginAPIService(folder)), (ushort)_port);
            // A background thread does not keep the test process alive once the tests end.
            new Thread(server.Run) { IsBackground = true }.Start();
        }

        [Fact]
        public void Start_ServesTheGivenPort_AndPrintsAPortThatIsNoNumber()
        {
            var port = FreePort();
            // A port argument that is not a number is expected to appear in the program's output.
            // A second run on a free port must then answer discovery with both devices.
            Assert.Contains("4711x", Capture(() => RunProgram("4711x")));
            new Thread(() => RunProgram(port.ToString())) { IsBackground = true }.Start();
            Assert.Equal(2, JArray.Parse(Out(port, "DiscoverDevices")).Count);
        }

        [Fact]
        public void DiscoverDevices_AnswersTheBriefs()
        {
            // Element 1 is the second device. A brief must carry exactly the Id and Name
            // properties, which are compared in sorted order.
            var brief = JArray.Parse(Out(_port, "DiscoverDevices"))[1];
            Assert.Equal(new[] { "Id", "Name" }, brief.Children<JProperty>().Select(p => p.Name).OrderBy(n => n));
            Assert.Equal(Device, (string)brief["Id"]);
            Assert.Equal("Interface 2", (string)brief["Name"]);
        }

        [Fact]
        public void GetDeviceDetails_AnswersTheDetails()
        {
            var info = JArray.Parse(Out(_port, "GetDeviceDetails"))[1];
            Assert.Equal(Device, (string)info["Id"]);
            Assert.Equal(107, (int)info["HardwareType"]);
            Assert.Equal(0, (int)info["HardwareIndex"]);
            Assert.Equal(512002, (int)info["SerialNumber"]);
        }

        [Fact]
        public void GetGpbModel_IsEmptyAtFirst_AndAnUnknownDeviceAnswers129()
        {
            // The new folder has no .gpb file yet, so the plug-in stub answers with no bytes. Both
            // a read and a write for an unknown Guid must return the XlException status as Result,
            // not as an Error line.
            Assert.Equal("", Out(_port, "GetGpbModel", Device));
            Assert.Equal(NativeMethods.XL_ERR_HW_NOT_PRESENT, (int)Call(_port, "GetGpbModel", UnknownDevice)["Result"]);
            Assert.Equal(NativeMethods.XL_ERR_HW_NOT_PRESENT, (int)Call(_port, "WriteGpbModel", UnknownDevice, "AQID")["Result"]);
        }

        [Fact]
        public void WriteGpbModel_IsReadBack()
        {
            // The base64 argument becomes a Blob on the way in and base64 again on the way out, so
            // the same text must come back.
            Assert.Equal(0, (int)Call(_port, "WriteGpbModel", Device, "AQID")["Result"]);
            Assert.Equal("AQID", Out(_port, "GetGpbModel", Device));
        }

        [Fact]
        public void ExecuteCommand_IdentifiesTheDevice_AndRefusesForeignTypes()
        {
            // TypeNameHandling.All puts the command's class name into the JSON as $type.
            var command = JsonConvert.SerializeObject(new IdentifyDeviceCommand { DeviceUid = Guid.Parse(Device) },
                new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All });
            // The server runs on a thread of this process, so the stub's blink line is written to
            // the captured console.
            Assert.Contains($"Device {Device} blinks.", Capture(() => Assert.Equal(0, (int)Call(_port, "ExecuteCommand", command)["Result"])));
            // Replacing only the Guid keeps the command well formed but points it at no listed
            // device.
            Assert.Equal(NativeMethods.XL_ERR_HW_NOT_PRESENT, (int)Call(_port, "ExecuteCommand", command.Replace(Device, UnknownDevice))["Result"]);

            // A $type that names no command class, and text that is not JSON, must both answer
            // XL_ERR_WRONG_PARAMETER.
            var foreign = "{\"$type\":\"System.IO.FileInfo, System.Private.CoreLib\",\"fileName\":\"x\"}";
            Assert.Equal(NativeMethods.XL_ERR_WRONG_PARAMETER, (int)Call(_port, "ExecuteCommand", foreign)["Result"]);
            Assert.Equal(NativeMethods.XL_ERR_WRONG_PARAMETER, (int)Call(_port, "ExecuteCommand", "no json")["Result"]);
            // A plain call after the refused commands must still succeed, which shows the server
            // kept serving.
            Assert.Equal(0, (int)Call(_port, "BackupVasetCount")["Result"]);
        }

        [Fact]
        public void BackupVasets_AreCountedAndReadInNameOrder()
        {
            // The copied folder is expected to hold two .vaset files. The stub reads them in
            // ordinal name order, so index 0 holds "Backup 1".
            Assert.Equal(2, (int)Call(_port, "BackupVasetCount")["Out"][0]);
            Assert.Contains("Backup 1", Out(_port, "GetVaset", 0));
            Assert.Contains("Backup 2", Out(_port, "GetVaset", 1));
        }

        [Fact]
        public void FromNullTerminatedCharArray_EndsAtTheFirstNull()
        {
            // Characters after the first null are dropped, and an array with no null is taken
            // whole.
            Assert.Equal("ab", MarshalHelper.FromNullTerminatedCharArray(new[] { 'a', 'b', '\0', 'c' }));
            Assert.Equal("abc", MarshalHelper.FromNullTerminatedCharArray(new[] { 'a', 'b', 'c' }));
        }

        /// <summary>
        /// Calls the server assembly's entry point by reflection with a one-element argument array,
        /// as a command line would pass it.
        /// </summary>
        private static void RunProgram(string args) => typeof(XlDeviceServer).Assembly.EntryPoint.Invoke(null, new object[] { new[] { args } });

        /// <summary>
        /// Console.SetOut is process-wide, so output that any thread writes during the action, the
        /// server's included, lands in the capture. The finally block restores the console even
        /// when the action throws.
        /// </summary>
        private static string Capture(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Binding port 0 lets the system choose a free port, which is read and then released for a
        /// server to bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Returns the answer's first out parameter as text, such as a discovery JSON array or a
        /// model in base64.
        /// </summary>
        private static string Out(int port, string method, params object[] args) => (string)Call(port, method, args)["Out"][0];

        private static JObject Call(int port, string method, params object[] args)
        {
            // The server starts on another thread and may not be listening yet, so socket errors
            // are retried every 100 ms. After 50 retries, about five seconds, the exception
            // escapes.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    using (var reader = new StreamReader(client.GetStream()))
                    using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                    {
                        // Each connection carries one request: a single JSON line that names the
                        // XlApi object, the method and its in arguments, answered by a single
                        // line.
                        writer.WriteLine(new JObject { ["Object"] = "XlApi", ["Method"] = method, ["Args"] = JArray.FromObject(args) }.ToString(Formatting.None));
                        return JObject.Parse(reader.ReadLine());
                    }
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
