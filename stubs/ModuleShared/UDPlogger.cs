// Stand-in for the panel SDK's receiver of a Source server's UDP log (logaddress_add).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ModuleShared
{
    public sealed class UDPlogger : IDisposable
    {
        private readonly UdpClient client;

        /// <summary>
        /// Binds on that address, on a port that the system chooses.
        /// </summary>
        public UDPlogger(IPAddress address)
        {
            client = new UdpClient(new IPEndPoint(address, 0));
            var local = (IPEndPoint)client.Client.LocalEndPoint;
            ListeningIP = local.Address;
            ListeningPort = local.Port;
        }

        public IPAddress ListeningIP { get; }
        public int ListeningPort { get; }

        /// <summary>
        /// One log line each, without the packet header and the leading "L ".
        /// </summary>
        public event EventHandler<string> MessageReceived;

        /// <summary>
        /// Receives until disposed.
        /// </summary>
        public async Task Listen()
        {
            while (true)
            {
                UdpReceiveResult packet;
                try
                {
                    packet = await client.ReceiveAsync();
                }
                catch (Exception e) when (e is ObjectDisposedException or SocketException)
                {
                    return;
                }
                // Header: FF FF FF FF, then the type byte ('R', or 'S' when a secret is set).
                if (packet.Buffer.Length < 5 || BitConverter.ToInt32(packet.Buffer, 0) != -1)
                    continue;
                string line = Encoding.UTF8.GetString(packet.Buffer, 5, packet.Buffer.Length - 5).TrimEnd('\0', '\n', '\r');
                MessageReceived?.Invoke(this, line.StartsWith("L ") ? line[2..] : line);
            }
        }

        public void Dispose() => client.Dispose();
    }
}
