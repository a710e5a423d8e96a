using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// The loopback peers share Mono's small thread pool, on which the link's connect waits: the tests
// run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceManager.WPF.Tests
{
    /// <summary>
    /// A controller on a loopback TCP port: it reads each request frame, keeps its packet and
    /// sends the next prepared reply bytes (null: no reply).
    /// </summary>
    internal sealed class FakeDevice : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Queue<byte[]> replies;
        private readonly Thread serving;

        public FakeDevice(params byte[][] replies)
        {
            this.replies = new Queue<byte[]>(replies);
            this.listener.Start();
            this.serving = new Thread(this.Serve) { IsBackground = true };
            this.serving.Start();
        }

        public int Port { get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; } }

        public List<byte[]> Requests { get; } = new List<byte[]>();

        /// <summary>
        /// A frame as the library documents it: 0xAA, length low, length high, packet, sum of the
        /// packet modulo 256.
        /// </summary>
        public static byte[] Frame(params byte[] packet)
        {
            return new byte[] { 0xAA, (byte)(packet.Length & 0xFF), (byte)(packet.Length >> 8) }
                .Concat(packet).Concat(new[] { (byte)packet.Sum(b => b) }).ToArray();
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            this.listener.Stop();
            this.serving.Join(2000);
        }

        private void Serve()
        {
            try
            {
                using (TcpClient client = this.listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    while (this.replies.Count > 0)
                    {
                        byte[] header = ReadExactly(stream, 3);
                        byte[] packet = ReadExactly(stream, header[1] | (header[2] << 8));
                        ReadExactly(stream, 1);
                        lock (this.Requests)
                        {
                            this.Requests.Add(packet);
                        }
                        byte[] reply = this.replies.Dequeue();
                        if (reply != null)
                        {
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                    Thread.Sleep(1500);
                }
            }
            catch (Exception)
            {
                // The test ended the link.
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int got = stream.Read(buffer, read, count - read);
                if (got <= 0)
                {
                    throw new IOException("closed");
                }
                read += got;
            }
            return buffer;
        }
    }

    /// <summary>
    /// A web server on a loopback port that answers each request with the status and body that
    /// the test's function gives for its method, path and query, and keeps the requests.
    /// </summary>
    internal sealed class FakeWebServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<HttpListenerRequest, string, Tuple<int, string>> answer;

        public FakeWebServer(Func<HttpListenerRequest, string, Tuple<int, string>> answer)
        {
            this.answer = answer;
            this.Port = FakeDevice.FreePort();
            this.listener.Prefixes.Add("http://127.0.0.1:" + this.Port + "/");
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public string Url { get { return "http://127.0.0.1:" + this.Port; } }

        public List<string> Requests { get; } = new List<string>();

        public void Dispose()
        {
            this.listener.Close();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = this.listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (this.Requests)
                    {
                        this.Requests.Add(context.Request.HttpMethod + " " + Uri.UnescapeDataString(context.Request.Url.PathAndQuery) + " " + body);
                    }
                    Tuple<int, string> reply = this.answer(context.Request, body);
                    byte[] bytes = Encoding.UTF8.GetBytes(reply.Item2);
                    context.Response.StatusCode = reply.Item1;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }
    }
}
