/*
 * A test HTTP server: Put stores files in memory under a name, and they are served at Root plus
 * that name, with byte ranges, optional throttling and counters the tests read. The constructor
 * finds a free loopback port, starts an HttpListener on it and a background accept loop that hands
 * each request to the thread pool. Static helpers build keys, SHA-256 digests and repeatable
 * random data.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Keyport.Tests;

/// <summary>A small HTTP server on 127.0.0.1 and a free port that serves files from memory with byte ranges.</summary>
sealed class Server : IDisposable
{
    public readonly ConcurrentDictionary<string, byte[]> Files = new();
    public bool IgnoreRanges;
    /// <summary>Milliseconds to wait after each 64 KiB sent, so a download stays running for a while.</summary>
    public int Slow;
    /// <summary>
    /// Counts ranged requests that cover more than one byte; updated with Interlocked from many
    /// threads.
    /// </summary>
    public int RangeRequests;
    /// <summary>
    /// Total body bytes sent across all requests.
    /// </summary>
    public long Served;
    readonly HttpListener http = new();
    public readonly string Root;

    public Server()
    {
        // Port 0 lets the system pick a free port; the probe is stopped so HttpListener can take
        // it.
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
            // GetContext throws once Dispose stops the listener, which ends the loop.
            try { ctx = http.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    void Serve(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            // The path without its leading slash is the name given to Put; any other name gets a
            // 404.
            if (!Files.TryGetValue(ctx.Request.Url!.AbsolutePath.TrimStart('/'), out var data)) { res.StatusCode = 404; return; }
            res.ContentType = "application/octet-stream";
            long from = 0, to = data.Length - 1;
            string? range = ctx.Request.Headers["Range"];
            // For bytes=100- on a 1000-byte file: from 100, to 999, a 206 with Content-Range bytes
            // 100-999/1000 and 900 bytes of body. An end past the file is clipped to the last
            // byte.
            if (range != null && !IgnoreRanges && range.StartsWith("bytes="))
            {
                var p = range.Substring(6).Split('-');
                from = long.Parse(p[0]);
                if (p[1].Length > 0) to = Math.Min(to, long.Parse(p[1]));
                if (to > from) Interlocked.Increment(ref RangeRequests);
                res.StatusCode = 206;
                res.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + data.Length;
            }
            res.ContentLength64 = to - from + 1;
            // Sends 64 KiB at a time, so Served grows as it goes and Slow can pause between
            // blocks.
            for (long at = from; at <= to; at += 65536)
            {
                res.OutputStream.Write(data, (int)at, (int)Math.Min(65536, to - at + 1));
                Interlocked.Add(ref Served, Math.Min(65536, to - at + 1));
                if (Slow > 0) Thread.Sleep(Slow);
            }
        }
        catch { }
        finally { try { res.Close(); } catch { } }
    }

    public void Dispose() { try { http.Stop(); } catch { } }

    /// <summary>A keyport:1: key as Links.FromKey reads it: the JSON XORed with "keyport", in base64url.</summary>
    public static string Key(object fields)
    {
        // Null properties of the anonymous object are written as JSON nulls.
        byte[] data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields));
        byte[] pad = Encoding.ASCII.GetBytes("keyport");
        for (int i = 0; i < data.Length; i++) data[i] ^= pad[i % pad.Length];
        // Base64url form: padding dropped, and + and / replaced by - and _.
        return "keyport:1:" + Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static string Sha(byte[] data)
    {
        // Lowercase hex without separators.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Seeded with the length, so the same size always gives the same bytes.
    /// </summary>
    public static byte[] Random(int n) { var b = new byte[n]; new Random(n).NextBytes(b); return b; }
}
