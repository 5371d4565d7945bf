// Stand-in for FXServer, the FiveM/RedM game server: runs the +exec config files, writes its console to
// standard output and to udpLogAddress, starts the ensured resources it finds under resources/, plays the
// part of AMP's integration resource, and answers Quake RCON on its UDP endpoint.
namespace FXServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public static class Program
    {
        private static readonly byte[] Header = { 0xFF, 0xFF, 0xFF, 0xFF };
        private static readonly Dictionary<string, string> Convars = new();
        private static readonly UdpClient LogClient = new();

        private static UdpClient endpoint;
        private static string rconPassword;
        private static bool integrationStarted;

        public static void Main(string[] args)
        {
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "+exec")
                {
                    foreach (string line in File.ReadAllLines(args[++i]))
                    {
                        Exec(line);
                    }
                }
            }

            if (integrationStarted)
            {
                Log("[AMP] Ready"); //AMPFiveMIntegrationServer's part: the panel may connect RCON now
            }

            ServeRcon();
        }

        private static void Exec(string line)
        {
            string[] words = Regex.Matches(line, @"""([^""]*)""|(\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();

            if (words.Length < 2 || words[0].StartsWith('#'))
            {
                return;
            }

            // Only set, sets, rcon_password, endpoint_add_udp and ensure take effect in this stub;
            // any other line, including exec of a further config file, which FXServer runs, is
            // skipped.
            switch (words[0])
            {
                case "set":
                case "sets":
                    Convars[words[1]] = words.ElementAtOrDefault(2) ?? "";
                    break;
                case "rcon_password":
                    rconPassword = words[1];
                    break;
                case "endpoint_add_udp":
                    endpoint = new UdpClient(IPEndPoint.Parse(words[1]));
                    break;
                case "ensure":
                    Ensure(words[1]);
                    break;
            }
        }

        private static void Ensure(string name)
        {
            bool found = Directory.Exists("resources") && Directory.EnumerateFiles("resources", "fxmanifest.lua", SearchOption.AllDirectories)
                .Any(manifest => Path.GetFileName(Path.GetDirectoryName(manifest)) == name);

            Log(found ? $"Started resource {name}" : $"Couldn't find resource {name}.");
            integrationStarted |= found && name == "AMPFiveMIntegrationServer";
        }

        private static void Log(string line)
        {
            Console.WriteLine(line);

            if (Convars.TryGetValue("udpLogAddress", out string address) && IPEndPoint.TryParse(address, out IPEndPoint logTo))
            {
                LogClient.Send(Encoding.UTF8.GetBytes(line), logTo);
            }
        }

        //\xFF\xFF\xFF\xFFrcon PASSWORD COMMAND
        private static void ServeRcon()
        {
            if (endpoint == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }

            var from = new IPEndPoint(IPAddress.Any, 0);

            while (true)
            {
                byte[] datagram = endpoint.Receive(ref from);
                string text = Encoding.UTF8.GetString(datagram.Skip(Header.Length).ToArray());

                if (!datagram.Take(Header.Length).SequenceEqual(Header) || !text.StartsWith("rcon "))
                {
                    continue;
                }

                string[] parts = text.Substring(5).Split(' ', 2);

                if (parts[0] != rconPassword)
                {
                    endpoint.Send(Header.Concat(Encoding.UTF8.GetBytes("print Invalid password.\n")).ToArray(), from);
                    continue;
                }

                // A command with the right password gets no reply in this stub, unlike FXServer,
                // which sends the command's console output back as a print packet; only shutdown
                // has any effect here.
                string command = parts.ElementAtOrDefault(1) ?? "";
                Log("[Console] " + command);

                if (command.StartsWith("shutdown"))
                {
                    Log("[Console] Goodbye!");
                    Thread.Sleep(Timeout.Infinite); //the real server hangs here until it is killed
                }
            }
        }
    }
}
