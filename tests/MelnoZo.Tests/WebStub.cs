using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// The tests share process-wide settings (environment variables, the emulated registry).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelnoZo.Tests
{
    /// <summary>
    /// A listener on 127.0.0.1 standing in for the tool's web services: GET answers from the
    /// given map of paths, POST bodies are kept, decoded, in Posts.
    /// </summary>
    internal sealed class WebStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        public readonly List<string> Posts = new List<string>();

        public WebStub(Dictionary<string, string> answers)
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch { return; }
                    string body;
                    if (context.Request.HttpMethod == "POST")
                    {
                        using (StreamReader reader = new StreamReader(context.Request.InputStream))
                            lock (Posts) Posts.Add(Uri.UnescapeDataString(reader.ReadToEnd().Replace('+', ' ')));
                        body = "OK";
                    }
                    else if (!answers.TryGetValue(context.Request.Url.AbsolutePath, out body))
                    {
                        context.Response.StatusCode = 404;
                        body = "";
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { _listener.Stop(); }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>The repository root, found from the test's output folder.</summary>
        public static string Repo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "data.enc"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>A store list in data.enc's format: its header, then AES-256-CBC in base64.</summary>
        public static string Encrypt(string csv)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_32_BYTES_LONG!!!"), Encoding.UTF8.GetBytes("IV_PLACEHOLDER16")))
            {
                byte[] plain = Encoding.UTF8.GetBytes(csv);
                return "PRILEVO_ENC_V1:" + Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }
    }
}
