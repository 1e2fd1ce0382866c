// Stand-in for the network path to Microsoft's hosts: an HTTP proxy (the product's HttpClient takes it from
// HTTPS_PROXY) that answers CONNECT for the hosts this program serves and joins each tunnel to its own TLS port,
// where the host's certificate is issued (Authority). CONNECT to any other host is refused with 502, as a host
// that can't be reached.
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
                if (line == null || line.Length < 3 || line[0] != "CONNECT")
                {
                    await Answer(stream, "405 Method Not Allowed");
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
