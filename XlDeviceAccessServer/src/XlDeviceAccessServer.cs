/*
 * Exposes local device operations to remote clients through an RPC ORB that listens on TCP and
 * USB. XlDeviceServer configures the ORB, activates an XlApiServer servant under the XlApi
 * contract name, and Run blocks in the event loop. Each servant call logs itself, forwards to the
 * IDeviceBackend, returns JSON text or a Blob, and turns an XlException into its status code.
 * Commands arrive as JSON with "$type" names that are checked against allowed types before
 * deserialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VectorLightRPCNet;
using XlDeviceAccess.Api;
using XlDeviceAccess.Contracts;
using XlDeviceAccess.Shared;

// ReSharper disable InconsistentNaming

namespace XlDeviceAccess.Server
{
    public class XlDeviceServer
    {
        #region Fields
        private readonly ORB _orb;

        private readonly XlApiServer _server;
        #endregion

        #region Constructors
        public XlDeviceServer(IDeviceBackend backend, ushort port)
        {
            // Init utils
            VectorLightRPCWrapper.Init();

            // Create server
            VectorLightRPCWrapper.CreateOrb(ref _orb);

            // Inform about connection state changes
            _orb.SetClientConnectedCB(OnClientConnected, IntPtr.Zero);
            _orb.SetConnectionFromClientClosedCB(OnClientClosed, IntPtr.Zero);

            // Add transport channels
            _orb.AddListenEndpointTcp("0.0.0.0", port);
            _orb.AddListenEndpointUsb(0, 0, XlApiServer.UsbConnectionName);

            // Add/Activate device account service
            _server = new XlApiServer(backend);
            _server.ActivateServant(_orb, typeof(XlApi).Name);
        }
        #endregion

        #region Public methods
        public void Run()
        {
            XlApiServer.Output(this.GetType().Assembly.GetName().Version.ToString());
            // Blocks the calling thread while the ORB dispatches requests; Run returns only when
            // the loop ends.
            _orb.RunEventLoop();
        }
        #endregion

        #region Callbacks
        private void OnClientConnected(uint handle, IntPtr clientData)
        {
        }

        private void OnClientClosed(uint handle, IntPtr clientData)
        {

        }
        #endregion
    }

    public class XlApiServer : XlApiServant
    {
        #region Fields
        private readonly IDeviceBackend _backend;
        #endregion

        #region Properties
        public static string UsbConnectionName => "XlDeviceAccessServer";

        private static string AssemblyName => System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;

        private static string AssemblyPath => Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        #endregion

        #region Constructor
        public XlApiServer(IDeviceBackend backend)
        {
            _backend = backend;
        }
        #endregion

        #region XlApi implementation
        public override int DiscoverDevices(out string data)
        {
            try
            {
                Output("DiscoverDevices");
                // On XlException the data is null and that exception's status is returned; any
                // other exception leaves the method.
                IEnumerable<DeviceBrief> deviceBriefs = _backend.DiscoverDevices().ToList();
                data = JsonConvert.SerializeObject(deviceBriefs);
                return NativeMethods.XL_SUCCESS;
            }
            catch (XlException e)
            {
                data = null;
                return e.Status;
            }
        }

        public override int GetDeviceDetails(out string data)
        {
            try
            {
                Output("GetDeviceDetails");
                IEnumerable<DeviceInfo> deviceInfos = _backend.GetDeviceDetails();
                data = JsonConvert.SerializeObject(deviceInfos);
                return NativeMethods.XL_SUCCESS;
            }
            catch (XlException e)
            {
                data = null;
                return e.Status;
            }
        }

        public override int GetGpbModel(string deviceUid, out Blob data)
        {
            try
            {
                Output("GetGpbModel" + deviceUid);
                // A malformed deviceUid makes Guid.Parse throw FormatException, which the
                // XlException catch does not handle.
                var rawData = _backend.GetGpbModel(Guid.Parse(deviceUid));
                data = new Blob(rawData);
                return NativeMethods.XL_SUCCESS;
            }
            catch (XlException e)
            {
                Console.WriteLine($"Failed to get GpbModel from device [ErrorCode: {e.Status}]");
                // On failure the caller gets an empty Blob rather than null, along with the
                // status.
                data = new Blob();
                return e.Status;
            }
        }

        public override int WriteGpbModel(string deviceUid, Blob data)
        {
            try
            {
                Output("WriteGpbModel" + deviceUid);
                _backend.WriteGpbModel(Guid.Parse(deviceUid), data.PeekData());
                return NativeMethods.XL_SUCCESS;
            }
            catch (XlException e)
            {
                data = null;
                return e.Status;
            }
        }

        public override int ExecuteCommand(string command)
        {
            try
            {
                Output($"ExecuteCommand{command}");
                // TypeNameHandling.All lets each "$type" in the JSON choose the class to create.
                // EnsureCommandTypes must therefore run first, so that a disallowed type is
                // rejected before anything is instantiated.
                var jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };
                EnsureCommandTypes(command);
                _backend.ExecuteCommand(JsonConvert.DeserializeObject<IXlCommand>(command, jsonSettings));
                return NativeMethods.XL_SUCCESS;
            }
            catch (XlException e)
            {
                return e.Status;
            }
            catch (Exception e) when (e is JsonException || e is FileLoadException)
            {
                // JsonException covers parse errors from JToken.Parse and the
                // JsonSerializationException thrown by EnsureCommandTypes. FileLoadException can
                // come from Type.GetType loading an assembly named in "$type". Both map to
                // XL_ERR_WRONG_PARAMETER.
                return NativeMethods.XL_ERR_WRONG_PARAMETER;
            }
        }

        public override int BackupVasetCount(out uint count)
        {
            // Not wrapped in a try, so a backend exception leaves the method instead of becoming a
            // status.
            count = (uint)_backend.GetBackupVasetContents().Count();
            return NativeMethods.XL_SUCCESS;
        }

        public override int GetVaset(uint index, out string fileContent)
        {
            // An index equal to or above the count, or above int.MaxValue (which the cast turns
            // negative), makes ElementAt throw ArgumentOutOfRangeException.
            fileContent = _backend.GetBackupVasetContents().ElementAt((int) index);
            return NativeMethods.XL_SUCCESS;
        }
        #endregion

        #region Helpers
        public static void Output(string message)
        {
            Console.WriteLine($"{DateTime.Now.ToLongTimeString()}: {message}");
        }

        private static void EnsureCommandTypes(string command)
        {
            // JSON that parses to a plain value, such as a number, has no properties and so no
            // "$type" to check.
            var container = JToken.Parse(command) as JContainer;
            if (container == null)
            {
                return;
            }
            // DescendantsAndSelf reaches properties at every depth, so a "$type" nested in an
            // array or child object is checked too.
            foreach (var property in container.DescendantsAndSelf().OfType<JProperty>().Where(p => p.Name == "$type"))
            {
                var typeName = property.Value.Type == JTokenType.String ? (string)property.Value : null;
                // Type.GetType with false returns null for an unresolvable name, and IsCommandType
                // rejects null, as it does a non-string "$type".
                if (typeName == null || !IsCommandType(Type.GetType(typeName, false)))
                {
                    throw new JsonSerializationException($"Type '{typeName}' is not allowed in a command.");
                }
            }
        }

        /// <summary>
        /// Recursively decides whether a type may appear in a command: arrays by their element
        /// type, generics by their definition and every type argument. For example, int[] passes
        /// through int, List&lt;object&gt; fails on object, and Nullable&lt;Guid&gt; passes.
        /// </summary>
        private static bool IsCommandType(Type type)
        {
            if (type == null)
            {
                return false;
            }
            if (type.IsArray)
            {
                return IsCommandType(type.GetElementType());
            }
            if (type.IsGenericType)
            {
                var definition = type.GetGenericTypeDefinition();
                // A definition from the contract assembly, System.Collections.Generic, or
                // Nullable<> is accepted only if each type argument also passes.
                return (definition.Assembly == typeof(IXlCommand).Assembly || definition.Namespace == "System.Collections.Generic"
                        || definition == typeof(Nullable<>))
                       && type.GetGenericArguments().All(IsCommandType);
            }
            // Otherwise allows types from the assembly defining IXlCommand, string, and value
            // types from the core library such as int or Guid.
            return type.Assembly == typeof(IXlCommand).Assembly
                   || type == typeof(string)
                   || (type.IsValueType && type.Assembly == typeof(object).Assembly);
        }
        #endregion

        #region Static

        public static XlApiServerInfo Info = new XlApiServerInfo
        {
            Version = new Version(Assembly.GetExecutingAssembly().GetName().Version.Major, Assembly.GetExecutingAssembly().GetName().Version.Minor, Assembly.GetExecutingAssembly().GetName().Version.Build),
            ApplicationId = "XlApiServer",
            ExecutableName = AssemblyName + ".exe",
            SourcePath = Path.Combine(AssemblyPath, AssemblyName),
            ProgramOptions = "4711"
        };
        #endregion
    }
}
