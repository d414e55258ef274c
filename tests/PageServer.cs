/*
 * Runs a small HTTP server on a background task for the tests. Pages registered with Add are
 * looked up by their raw request path, and every request is logged so tests can count the calls a
 * parser makes. One lock guards both the page table and the log, because Add runs on the test
 * thread and serve runs on the task.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Serves pages from http://127.0.0.1:&lt;free port&gt;/: GET answers with the body, HEAD with
/// its Content-Length only, and an unknown path with 404. Every request is logged as "METHOD path".
/// </summary>
internal sealed class PageServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, string> pages = new Dictionary<string, string>();
    public readonly List<string> Requests = new List<string>();
    public readonly string Root;

    public PageServer()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and then released so
        // HttpListener can take it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(Root + "/");
        listener.Start();
        Task.Run(serve);
    }

    /// <summary>Serves body at path and returns the page's full URL.</summary>
    public string Add(string path, string body)
    {
        lock (pages)
            pages[path] = body;
        return Root + path;
    }

    private void serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            // RawUrl is not percent-decoded and keeps any query string, so a page added as
            // "/v%20x.mp4" matches only that exact form.
            string path = context.Request.RawUrl;
            string body;
            lock (pages)
            {
                Requests.Add(context.Request.HttpMethod + " " + path);
                pages.TryGetValue(path, out body);
            }
            if (body == null)
                context.Response.StatusCode = 404;
            else
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentLength64 = bytes.Length;
                if (context.Request.HttpMethod != "HEAD")
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Closing the listener makes the blocked GetContext call throw, which ends the serve loop.
        listener.Close();
    }
}
