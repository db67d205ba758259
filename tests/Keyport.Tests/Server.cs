using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Keyport.Tests;

/// <summary>A small HTTP server on 127.0.0.1 and a free port that serves files from memory with byte ranges.</summary>
sealed class Server : IDisposable
{
    public readonly ConcurrentDictionary<string, byte[]> Files = new();
    public bool IgnoreRanges;
    public int RangeRequests;
    readonly HttpListener http = new();
    public readonly string Root;

    public Server()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = "http://127.0.0.1:" + port + "/";
        http.Prefixes.Add(Root);
        http.Start();
        new Thread(Loop) { IsBackground = true }.Start();
    }

    public string Put(string name, byte[] data) { Files[name] = data; return Root + name; }
    public string Put(string name, string text) => Put(name, Encoding.UTF8.GetBytes(text));

    void Loop()
    {
        while (http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = http.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    void Serve(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            if (!Files.TryGetValue(ctx.Request.Url!.AbsolutePath.TrimStart('/'), out var data)) { res.StatusCode = 404; return; }
            res.ContentType = "application/octet-stream";
            long from = 0, to = data.Length - 1;
            string? range = ctx.Request.Headers["Range"];
            if (range != null && !IgnoreRanges && range.StartsWith("bytes="))
            {
                var p = range[6..].Split('-');
                from = long.Parse(p[0]);
                if (p[1].Length > 0) to = Math.Min(to, long.Parse(p[1]));
                if (to > from) Interlocked.Increment(ref RangeRequests);
                res.StatusCode = 206;
                res.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + data.Length;
            }
            res.ContentLength64 = to - from + 1;
            res.OutputStream.Write(data, (int)from, (int)(to - from + 1));
        }
        catch { }
        finally { try { res.Close(); } catch { } }
    }

    public void Dispose() { try { http.Stop(); } catch { } }
}
