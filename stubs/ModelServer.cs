/*
 * Stand-in for an AI model server: a plain HTTP server on 127.0.0.1 at a free port. A chat request
 * (POST /v1/chat/completions) gets a chat-style JSON answer that echoes its last message; any other
 * request gets a plain answer naming its method, path and body size.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ModelServer
{
    /// <summary>
    /// Any other method or path still gets a 200 with plain text, and a chat body that cannot be
    /// read as messages gets "echo: " with nothing after it; an OpenAI-style model server answers
    /// such requests with an error status instead.
    /// </summary>
    public class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string BaseUrl { get; }

        public Server()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes(Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath, body));
                context.Response.ContentLength64 = answer.Length;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        private static string Answer(string method, string path, string body)
        {
            if (method != "POST" || path != "/v1/chat/completions")
            {
                return method + " " + path + ": " + Encoding.UTF8.GetByteCount(body) + " bytes received";
            }
            string last;
            try
            {
                last = JsonDocument.Parse(body).RootElement.GetProperty("messages").EnumerateArray().Last()
                    .GetProperty("content").GetString();
            }
            catch (Exception) { last = ""; }
            return JsonSerializer.Serialize(new
            {
                choices = new[] { new { message = new { role = "assistant", content = "echo: " + last } } }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
