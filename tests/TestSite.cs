using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Scratch folders, the stand-in server on a made site, and a runner for the scripts' coroutines.</summary>
static class TestSite
{
    class Host : MonoBehaviour
    {
    }

    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Points the scripts' addresses at a free port of this machine, where nothing answers yet.</summary>
    public static int PointAtFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("LAUNCHER_SERVER", "http://127.0.0.1:" + port);
        return port;
    }

    public static StandInServer Serve(out string site)
    {
        site = NewFolder();
        Site.Make(site);
        return new StandInServer(site, PointAtFreePort());
    }

    /// <summary>A server that ignores Range: every GET gets the whole body with 200.</summary>
    public static HttpListener ServeIgnoringRange(byte[] body)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{PointAtFreePort()}/");
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.ContentLength64 = body.Length;
                if (context.Request.HttpMethod != "HEAD")
                    context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        return listener;
    }

    public static void Run(IEnumerator routine)
    {
        bool finished = false;
        EngineLoop.Clear();
        new Host().StartCoroutine(Then(routine, () => finished = true));
        Assert.True(EngineLoop.RunUntil(() => finished, 60), "the coroutine did not finish");
    }

    static IEnumerator Then(IEnumerator routine, Action after)
    {
        yield return routine;
        after();
    }
}
