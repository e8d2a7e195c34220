// Replacement for the panel's Source RCON client plug-in (RCONPlugin); the CoreRCON package
// speaks the protocol.
using System.Net;
using CoreRCON;
using ModuleShared;

namespace RCONPlugin
{
    public class SourceRconPacket
    {
        public enum PacketType
        {
            SERVERDATA_RESPONSE_VALUE = 0,
            SERVERDATA_EXECCOMMAND = 2,
        }

        public string Body { get; set; }
        public PacketType Type { get; set; }
    }

    public sealed class SourceRconClient : IDisposable
    {
        private RCON connection;

        public bool Connected { get; private set; }

        /// <summary>
        /// True once the server has accepted the password.
        /// </summary>
        public bool StartupCheck { get; private set; }

        /// <summary>
        /// A command that the server sent to this client.
        /// </summary>
        public event EventHandler<EventArgs<SourceRconPacket>> ExecCommand;

        /// <summary>
        /// The server's reply to a command posted here.
        /// </summary>
        public event EventHandler<EventArgs<SourceRconPacket>> Response;

        /// <summary>
        /// Connects and authenticates; throws when the server refuses.
        /// </summary>
        public async Task Connect(IPAddress address, int port, string password, CancellationToken token)
        {
            Disconnect();
            connection = new RCON(address, (ushort)port, password);
            connection.OnDisconnected += () => Connected = false;
            connection.OnPacketReceived += packet =>
            {
                if (packet.Type == PacketType.ExecCommand)
                    ExecCommand?.Invoke(this, new(new SourceRconPacket { Body = packet.Body, Type = SourceRconPacket.PacketType.SERVERDATA_EXECCOMMAND }));
            };
            await connection.ConnectAsync().WaitAsync(token);
            Connected = true;
            StartupCheck = true;
        }

        /// <summary>
        /// Sends the packet; the task completes once it is sent, and the reply comes through Response.
        /// </summary>
        public Task PostMessage(SourceRconPacket packet)
        {
            connection.SendCommandAsync(packet.Body).ContinueWith(reply =>
            {
                if (reply.IsCompletedSuccessfully)
                    Response?.Invoke(this, new(new SourceRconPacket { Body = reply.Result, Type = SourceRconPacket.PacketType.SERVERDATA_RESPONSE_VALUE }));
            });
            return Task.CompletedTask;
        }

        public void Disconnect()
        {
            Connected = false;
            StartupCheck = false;
            try
            {
                Interlocked.Exchange(ref connection, null)?.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // The server closed the connection first, and CoreRCON has let go of its socket.
            }
        }

        public void Dispose() => Disconnect();
    }
}
