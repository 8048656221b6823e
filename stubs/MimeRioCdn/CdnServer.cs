// Part of the MimeRio CDN stand-in: serves the files of a folder over http on 127.0.0.1, through the
// framework's HttpListener, asking for Basic credentials when User is set.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace MimeRioCdn
{
    /// <summary>
    /// Each request is answered on the listener's callback, which asks for the next request before
    /// answering. Every answer first waits Delay milliseconds, and a path that leaves the root
    /// folder or names no file gets 404.
    /// </summary>
    public class CdnServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;

        public string User;
        public string Password;

        /// <summary>
        /// Milliseconds that each answer waits, as over a slow line.
        /// </summary>
        public int Delay;

        public string Url { get; private set; }

        public CdnServer(string root, int port)
        {
            _root = Path.GetFullPath(root);
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _listener.BeginGetContext(Answer, null);
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(Answer, null);
            }
            catch (Exception)
            {
                return;
            }

            HttpListenerResponse response = context.Response;
            string file = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));

            Thread.Sleep(Delay);
            if (User != null && context.Request.Headers["Authorization"] != expected)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"MimeRio\"");
            }
            else if (!file.StartsWith(_root + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                response.StatusCode = 404;
            }
            else
            {
                byte[] data = File.ReadAllBytes(file);
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
            }
            response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
