// Stand-in for the maker's RpcServer library, which can't be had: it carries a request, its progress and
// heartbeats and the client's answers over a Unix domain socket named from the endpoint, and takes the
// client's process id from the socket (SO_PEERCRED).
namespace RpcCommon
{
    public delegate bool RpcRequestHandler(string request, out string response, uint clientPid);
}

namespace Evritra.Vantage.RpcServer
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using Evritra.VantageService.Utilities.LogUtil;
    using RpcCommon;

    public class RpcServer
    {
        internal const byte ResponseMessage = 0;
        internal const byte ProgressMessage = 1;
        internal const byte HeartbeatMessage = 2;

        [ThreadStatic]
        private static BinaryReader _clientReader;

        [ThreadStatic]
        private static BinaryWriter _clientWriter;

        private readonly string _path;
        private Socket _listener;

        public RpcServer(string endpoint)
        {
            this._path = SocketPath(endpoint);
        }

        // Sends a progress to the client of the request handled on this thread and gives the client's answer.
        public static int ReportProgress(string progress) => Exchange(ProgressMessage, progress);

        public static int MakeHeartBeat() => Exchange(HeartbeatMessage, string.Empty);

        public void Start(RpcRequestHandler handler)
        {
            File.Delete(this._path);
            this._listener = NewSocket();
            this._listener.Bind(new UnixEndPoint(this._path));
            this._listener.Listen(16);
            new Thread(() => this.Accept(handler)) { IsBackground = true, }.Start();
        }

        public void Stop()
        {
            this._listener?.Close();
            File.Delete(this._path);
        }

        internal static string SocketPath(string endpoint) => Path.Combine(Path.GetTempPath(), "VantageRpc." + endpoint);

        internal static Socket NewSocket() => new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        private static int Exchange(byte kind, string body)
        {
            _clientWriter.Write(kind);
            _clientWriter.Write(body);
            return _clientReader.ReadInt32();
        }

        private static void Serve(Socket client, RpcRequestHandler handler)
        {
            try
            {
                using (var stream = new NetworkStream(client, true))
                {
                    _clientReader = new BinaryReader(stream);
                    _clientWriter = new BinaryWriter(stream);
                    handler(_clientReader.ReadString(), out var response, PeerProcessId(client));
                    _clientWriter.Write(ResponseMessage);
                    _clientWriter.Write(response);
                }
            }
            catch (Exception exc)
            {
                Logger.Warn("RPC client lost: " + exc.Message);
            }
        }

        private static uint PeerProcessId(Socket client)
        {
            var credentials = new int[3];
            var length = 12;
            if (NativeMethods.getsockopt(client.Handle.ToInt32(), 1, 17, credentials, ref length) != 0)
            {
                throw new SocketException(Marshal.GetLastWin32Error());
            }

            return (uint)credentials[0];
        }

        private void Accept(RpcRequestHandler handler)
        {
            try
            {
                while (true)
                {
                    var client = this._listener.Accept();
                    new Thread(() => Serve(client, handler)) { IsBackground = true, }.Start();
                }
            }
            catch (Exception exc)
            {
                Logger.Info("RPC server stopped: " + exc.Message);
            }
        }

        private static class NativeMethods
        {
            // SOL_SOCKET = 1, SO_PEERCRED = 17; credentials: pid, uid, gid.
            [DllImport("libc", SetLastError = true)]
            public static extern int getsockopt(int socket, int level, int option, int[] credentials, ref int length);
        }
    }

    // The client side, for the stand-in service and tests.
    public static class RpcClient
    {
        // Sends the request and gives the response; onProgress gets each progress (null for a heartbeat) and gives the answer.
        public static string Call(string endpoint, string request, Func<string, int> onProgress)
        {
            using (var socket = RpcServer.NewSocket())
            {
                socket.Connect(new UnixEndPoint(RpcServer.SocketPath(endpoint)));
                using (var stream = new NetworkStream(socket))
                {
                    var reader = new BinaryReader(stream);
                    var writer = new BinaryWriter(stream);
                    writer.Write(request);
                    while (true)
                    {
                        var kind = reader.ReadByte();
                        var body = reader.ReadString();
                        if (kind == RpcServer.ResponseMessage)
                        {
                            return body;
                        }

                        writer.Write(onProgress(kind == RpcServer.ProgressMessage ? body : null));
                    }
                }
            }
        }
    }

    internal sealed class UnixEndPoint : EndPoint
    {
        private readonly string _path;

        public UnixEndPoint(string path)
        {
            this._path = path;
        }

        public override AddressFamily AddressFamily => AddressFamily.Unix;

        // sockaddr_un: the family, then the path ending in a zero byte.
        public override SocketAddress Serialize()
        {
            var path = Encoding.UTF8.GetBytes(this._path);
            var address = new SocketAddress(AddressFamily.Unix, path.Length + 3);
            for (var i = 0; i < path.Length; i++)
            {
                address[i + 2] = path[i];
            }

            return address;
        }
    }
}
