// Stand-in for AMP's RCON plug-in (RCONPlugin): the UDP log listener and the Quake RCON client the module calls.
namespace RCONPlugin
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    //listens on a free UDP port of one address and raises each datagram it gets as a message
    public class UDPlogger : IDisposable
    {
        private readonly UdpClient client;

        public event EventHandler<string> MessageReceived;

        public IPAddress ListeningIP { get; }
        public int ListeningPort { get; }

        public UDPlogger(IPAddress ip)
        {
            client = new UdpClient(new IPEndPoint(ip, 0));
            var local = (IPEndPoint)client.Client.LocalEndPoint;
            ListeningIP = local.Address;
            ListeningPort = local.Port;
        }

        public void Listen()
        {
            _ = Receive();
        }

        private async Task Receive()
        {
            try
            {
                while (true)
                {
                    var datagram = await client.ReceiveAsync().ConfigureAwait(false);
                    MessageReceived?.Invoke(this, Encoding.UTF8.GetString(datagram.Buffer));
                }
            }
            catch (ObjectDisposedException)
            {
                //disposed - stop listening
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }

    //sends console commands to a Quake-style RCON endpoint: \xFF\xFF\xFF\xFFrcon PASSWORD COMMAND
    public class QuakeRconClient
    {
        private static readonly byte[] Header = { 0xFF, 0xFF, 0xFF, 0xFF };

        private UdpClient client;
        private string password;

        public Task Connect(IPAddress ip, int port, string password, CancellationToken token)
        {
            this.password = password;
            client = new UdpClient();
            client.Connect(ip, port);
            return Task.CompletedTask;
        }

        public async Task SendMessage(string command)
        {
            await client.SendAsync(Header.Concat(Encoding.UTF8.GetBytes($"rcon {password} {command}")).ToArray());
        }

        public void Disconnect()
        {
            client?.Dispose();
            client = null;
        }
    }
}
