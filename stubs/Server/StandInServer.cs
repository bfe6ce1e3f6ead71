// Stand-in for the launcher's outside servers (the patch, update, NexusGuard and licence addresses), on the
// framework's HttpListener bound to 127.0.0.1. It serves a site folder (see Site) under the scripts' paths:
// GET and HEAD with Content-Length, "Range: bytes=N-" answered 206, 404 for a missing file, 204 for
// /generate_204. The licence check is a licence server: this stand-in always refuses, whatever the DN.
//   mono StandInServer.exe --make-site SITE     makes a site folder
//   mono StandInServer.exe SITE PORT            serves it until stopped
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public sealed class StandInServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly string root;

    public StandInServer(string siteFolder, int port)
    {
        root = Path.GetFullPath(siteFolder);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--make-site")
        {
            Site.Make(args[1]);
            return;
        }
        using (new StandInServer(args[0], int.Parse(args[1])))
        {
            Console.WriteLine($"Stand-in server on http://127.0.0.1:{args[1]}/ serving {args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        try
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
            if (path == "/generate_204")
            {
                response.StatusCode = 204;
            }
            else if (path == "/public/api/patch/check")
            {
                Send(request, response, Encoding.UTF8.GetBytes("{\"success\": false}"), 0);
            }
            else if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                response.StatusCode = 404;
            }
            else
            {
                byte[] data = File.ReadAllBytes(file);
                string range = request.Headers["Range"];
                long from = 0;
                if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
                {
                    from = long.Parse(range.Substring(6, range.Length - 7));
                    response.StatusCode = from < data.Length ? 206 : 416;
                    response.AddHeader("Content-Range", $"bytes {from}-{data.Length - 1}/{data.Length}");
                }
                if (from < data.Length)
                    Send(request, response, data, from);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    static void Send(HttpListenerRequest request, HttpListenerResponse response, byte[] data, long from)
    {
        response.ContentLength64 = data.Length - from;
        if (request.HttpMethod != "HEAD")
            response.OutputStream.Write(data, (int)from, (int)(data.Length - from));
    }

    public void Dispose() => listener.Close();
}
