// Stand-in for FiveM's changelog API and artifacts server: an HTTPS proxy on 127.0.0.1 that answers
// CONNECT HOST:443 itself, completes TLS as that host with the certificate it is given, and serves
// GET requests from the files under ROOT/HOST/PATH (query dropped; 404 when missing).
// Usage: FiveMDownloads ROOT CERT.pem KEY.pem - prints the port it listens on.
namespace FiveMDownloads
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading.Tasks;

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            string root = args[0];
            var certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port);

            while (true)
            {
                _ = Serve(await listener.AcceptTcpClientAsync(), root, certificate);
            }
        }

        private static async Task Serve(TcpClient client, string root, X509Certificate2 certificate)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    string host = (await ReadHead(stream)).Split(' ')[1].Split(':')[0]; //CONNECT HOST:443 HTTP/1.1
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));

                    using var tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(certificate);

                    string path = (await ReadHead(tls)).Split(' ')[1].Split('?')[0]; //GET /PATH?QUERY HTTP/1.1
                    string file = Path.Combine(root, host, path.TrimStart('/'));
                    bool found = File.Exists(file);
                    byte[] body = found ? await File.ReadAllBytesAsync(file) : Array.Empty<byte>();

                    await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                    await tls.WriteAsync(body);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        //reads a request head a byte at a time, so that nothing after it is taken; returns its first line
        private static async Task<string> ReadHead(Stream stream)
        {
            string head = "";
            var one = new byte[1];

            while (!head.EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
            {
                head += (char)one[0];
            }

            return head.Split("\r\n")[0];
        }
    }
}
