using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LiveUpdate.Tests
{
    // The update server in tests: serves Files by path on 127.0.0.1, 404 for any other path,
    // records every requested path and, before answering, hands it to OnRequest.
    internal class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        public Action<string> OnRequest;

        public TestServer()
        {
            this.listener.Prefixes.Add(this.Url);
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = this.listener.GetContext(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                lock (this.Requests) this.Requests.Add(path);
                if (this.OnRequest != null)
                    this.OnRequest(path);
                byte[] body;
                if (this.Files.TryGetValue(path, out body))
                    context.Response.OutputStream.Write(body, 0, body.Length);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public int Count(string path)
        {
            lock (this.Requests) return this.Requests.FindAll(p => p == path).Count;
        }

        public void Dispose()
        {
            this.listener.Close();
        }
    }
}
