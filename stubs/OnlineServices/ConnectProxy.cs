// Stand-in for the network path to Microsoft's hosts: an HTTP proxy (the product's own proxy setting, or HTTPS_PROXY
// for curl) that answers CONNECT for the hosts this program serves and joins each tunnel to its own TLS port,
// where the host's certificate is issued (Authority). CONNECT to any other host is refused with 502, as a host
// that can't be reached. A plain-HTTP request in absolute form, which a client whose proxy covers every host sends
// for this machine's own hosts (the vendor hosts on http://localhost:PORT), goes on to the loopback host and port it
// names, one request per connection; to another host it is refused with 502 likewise.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OnlineServices
{
    public class ConnectProxy
    {
        private readonly int port;
        private readonly int tlsPort;

        public ConnectProxy(int port, int tlsPort)
        {
            this.port = port;
            this.tlsPort = tlsPort;
        }

        public void Start()
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start(256);
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var head = await ReadHead(stream);
                var line = head?.Split("\r\n")[0].Split(' ');
                if (line == null || line.Length < 3)
                {
                    await Answer(stream, "405 Method Not Allowed");
                    return;
                }
                if (line[0] != "CONNECT")
                {
                    await Forward(stream, head, line);
                    return;
                }
                var host = line[1].Split(':')[0];
                if (!Served.Hosts.Contains(host))
                {
                    await Answer(stream, "502 Bad Gateway");
                    return;
                }
                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, tlsPort);
                await Answer(stream, "200 Connection Established");
                var up = upstream.GetStream();
                await Task.WhenAny(Pipe(stream, up), Pipe(up, stream));
            }
        }

        private static async Task Forward(Stream stream, string head, string[] line)
        {
            if (!Uri.TryCreate(line[1], UriKind.Absolute, out var target) || target.Scheme != "http")
            {
                await Answer(stream, "405 Method Not Allowed");
                return;
            }
            if (!target.IsLoopback)
            {
                await Answer(stream, "502 Bad Gateway");
                return;
            }
            // localhost names ::1 and 127.0.0.1: the first that takes the connection.
            TcpClient upstream = null;
            foreach (var address in await Dns.GetHostAddressesAsync(target.DnsSafeHost))
            {
                try
                {
                    upstream = new TcpClient(address.AddressFamily);
                    await upstream.ConnectAsync(address, target.Port);
                    break;
                }
                catch (SocketException)
                {
                    upstream.Dispose();
                    upstream = null;
                }
            }
            if (upstream == null)
            {
                await Answer(stream, "502 Bad Gateway");
                return;
            }
            using var _ = upstream;
            var fields = head.Split("\r\n").Skip(1).Where(f => f.Length > 0
                && !f.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) && !f.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase));
            // The path as the client wrote it; the head was read a byte a character, so Latin1 gives back its bytes.
            var path = line[1].IndexOf('/', "http://".Length) is var slash and >= 0 ? line[1].Substring(slash) : "/";
            var request = Encoding.Latin1.GetBytes($"{line[0]} {path} {line[2]}\r\n{string.Join("\r\n", fields)}\r\nConnection: close\r\n\r\n");
            var up = upstream.GetStream();
            await up.WriteAsync(request, 0, request.Length);
            await Task.WhenAny(Pipe(stream, up), Pipe(up, stream));
        }

        private static async Task Pipe(Stream from, Stream to)
        {
            try
            {
                await from.CopyToAsync(to);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static Task Answer(Stream stream, string status)
        {
            var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\n\r\n");
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        // Reads the request head byte by byte, so that nothing of the tunnel that follows it is taken.
        private static async Task<string> ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (head.Length < 16384)
            {
                if (await stream.ReadAsync(one, 0, 1) == 0)
                {
                    return null;
                }
                head.Append((char)one[0]);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                {
                    return head.ToString();
                }
            }
            return null;
        }
    }
}
