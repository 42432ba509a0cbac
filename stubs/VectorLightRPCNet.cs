// Stand-in for the VectorLightRPCNet remote-call library, which no registry serves: a small working replacement.
// Wire format over TCP: one JSON object a line, {"Object":"XlApi","Method":"GetVaset","Args":[0]}, answered by
// {"Result":0,"Out":[...]} (out parameters in order, a Blob as base64) or {"Error":"..."} when the call throws.
// Only methods of the interface named by the servant's name can be called. There is no USB here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VectorLightRPCNet
{
    public delegate void ConnectionCallback(uint handle, IntPtr clientData);

    public static class VectorLightRPCWrapper
    {
        public static void Init()
        {
        }

        public static void CreateOrb(ref ORB orb)
        {
            orb = new ORB();
        }
    }

    public class Blob
    {
        private readonly byte[] _data;

        public Blob() : this(Array.Empty<byte>())
        {
        }

        public Blob(byte[] data)
        {
            _data = data;
        }

        public byte[] PeekData() => _data;
    }

    public abstract class Servant
    {
        public void ActivateServant(ORB orb, string name)
        {
            orb.Servants[name] = this;
        }
    }

    public class ORB
    {
        internal readonly Dictionary<string, Servant> Servants = new Dictionary<string, Servant>();

        private readonly List<TcpListener> _listeners = new List<TcpListener>();

        private ConnectionCallback _connected, _closed;

        private IntPtr _connectedData, _closedData;

        private int _lastHandle;

        public void SetClientConnectedCB(ConnectionCallback callback, IntPtr clientData)
        {
            _connected = callback;
            _connectedData = clientData;
        }

        public void SetConnectionFromClientClosedCB(ConnectionCallback callback, IntPtr clientData)
        {
            _closed = callback;
            _closedData = clientData;
        }

        public void AddListenEndpointTcp(string address, ushort port)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            _listeners.Add(listener);
        }

        public void AddListenEndpointUsb(uint hwType, uint hwIndex, string name)
        {
        }

        public void RunEventLoop()
        {
            Task.WaitAll(_listeners.Select(listener => Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            })).ToArray());
        }

        private void Serve(TcpClient client)
        {
            var handle = (uint)Interlocked.Increment(ref _lastHandle);
            _connected?.Invoke(handle, _connectedData);
            using (client)
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    writer.WriteLine(Answer(line));
                }
            }
            _closed?.Invoke(handle, _closedData);
        }

        private string Answer(string line)
        {
            try
            {
                var request = JObject.Parse(line);
                var name = (string)request["Object"];
                var servant = Servants[name];
                var method = servant.GetType().GetInterface(name).GetMethod((string)request["Method"]);
                var parameters = method.GetParameters();
                var args = request["Args"]?.ToArray() ?? Array.Empty<JToken>();
                var values = new object[parameters.Length];
                var next = 0;
                foreach (var parameter in parameters.Where(p => !p.IsOut))
                {
                    var arg = args[next++];
                    values[parameter.Position] = parameter.ParameterType == typeof(Blob)
                        ? new Blob(Convert.FromBase64String((string)arg))
                        : arg.ToObject(parameter.ParameterType);
                }
                var result = method.Invoke(servant, values);
                var outs = parameters.Where(p => p.IsOut).Select(p => values[p.Position] is Blob blob
                    ? Convert.ToBase64String(blob.PeekData())
                    : values[p.Position]);
                return new JObject { ["Result"] = JToken.FromObject(result), ["Out"] = new JArray(outs.ToArray()) }
                    .ToString(Formatting.None);
            }
            catch (Exception e)
            {
                var cause = (e as TargetInvocationException)?.InnerException ?? e;
                return new JObject { ["Error"] = cause.Message }.ToString(Formatting.None);
            }
        }
    }
}
