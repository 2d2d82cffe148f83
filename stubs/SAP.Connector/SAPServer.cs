// Stand-in for the server side of SAP's .NET Connector, which is SAP's own and served by no registry.
// It also plays the SAP gateway and the SAP system that calls through it: SAPServerHost.Start() registers
// each server at its gateway, which listens on TCP and takes one RFC call a line, "PROGID FUNCTION",
// answered with one line, OK or ERROR and the reason.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SAP.Connector
{
    // Marks the methods of a server that the SAP system may call
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RfcMethodAttribute : Attribute
    {
    }

    public delegate void ServerErrorHandler(SAPServer Server, Exception Error);

    public class SAPServer
    {
        public string ProgramID = "", GatewayHost = "", GatewayService = "";
        public event ServerErrorHandler ServerError;
        internal int Calls;

        // -a<program ID> -g<gateway host> -x<gateway service>
        public SAPServer(string[] args, SAPServerHost host)
        {
            foreach (string arg in args)
            {
                switch (arg.Substring(0, 2))
                {
                    case "-a": ProgramID = arg.Substring(2); break;
                    case "-g": GatewayHost = arg.Substring(2); break;
                    case "-x": GatewayService = arg.Substring(2); break;
                }
            }
            host.Servers.Add(this);
        }

        internal void OnError(string reason)
        {
            ServerError?.Invoke(this, new Exception(reason));
        }
    }

    public class SAPServerHost
    {
        public readonly List<SAPServer> Servers = new List<SAPServer>();

        public void Start()
        {
            foreach (var gateway in Servers.GroupBy(s => new { s.GatewayHost, s.GatewayService }))
            {
                string name = gateway.Key.GatewayHost + " " + gateway.Key.GatewayService;
                SAPServer[] registered = gateway.Where(s => s.ProgramID != "").ToArray();
                foreach (SAPServer server in gateway.Except(registered))
                    server.OnError("no program ID: not registered at gateway " + name);
                if (registered.Length == 0) continue;
                TcpListener listener;
                try
                {
                    listener = new TcpListener(Dns.GetHostAddresses(gateway.Key.GatewayHost)[0], GatewayPort(gateway.Key.GatewayService));
                    listener.Start();
                }
                catch (Exception ex)
                {
                    foreach (SAPServer server in registered)
                        server.OnError("gateway " + name + " cannot be opened: " + ex.Message);
                    continue;
                }
                new Thread(() => Accept(listener, registered)) { IsBackground = true }.Start();
            }
        }

        // A service number, or sapgwNN for port 33NN as in SAP's convention
        private static int GatewayPort(string service)
        {
            return service.StartsWith("sapgw") ? 3300 + int.Parse(service.Substring(5)) : int.Parse(service);
        }

        private void Accept(TcpListener listener, SAPServer[] registered)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, registered)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client, SAPServer[] registered)
        {
            try
            {
                using (client)
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        writer.WriteLine(Call(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries), registered));
                }
            }
            catch (IOException)
            {
            }
        }

        // One RFC call, given in turn to the servers registered with its program ID
        private string Call(string[] call, SAPServer[] registered)
        {
            if (call.Length != 2) return "ERROR expected PROGID FUNCTION";
            lock (this)
            {
                SAPServer server = registered.Where(s => s.ProgramID == call[0]).OrderBy(s => s.Calls).FirstOrDefault();
                if (server == null) return "ERROR program " + call[0] + " is not registered";
                var method = server.GetType().GetMethod(call[1]);
                if (method == null || !method.IsDefined(typeof(RfcMethodAttribute), true)) return "ERROR no RFC method " + call[1];
                server.Calls++;
                try
                {
                    method.Invoke(server, null);
                    return "OK";
                }
                catch (Exception ex)
                {
                    return "ERROR " + (ex.InnerException ?? ex).Message;
                }
            }
        }
    }
}
