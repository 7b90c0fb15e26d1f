// Stand-in for the speed test's remote servers (the test files, the ping host and the upload
// echo): a small local server on 127.0.0.1 that moves bodies at a set rate, as a real link would.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// HEAD to any path: 200. GET /N: N bytes at the rate. POST to any path: the body read at the rate,
/// then 200. Anything else: 404. Usage: SpeedTestServer port bytesPerSecond.
/// </summary>
public static class SpeedTestServer
{
    static void Main(string[] args)
    {
        Start(int.Parse(args[0]), int.Parse(args[1]));
        Console.WriteLine($"Listening on 127.0.0.1:{args[0]} at {args[1]} bytes per second");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, int bytesPerSecond)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(context, bytesPerSecond));
            }
        });
        return listener;
    }

    static void Serve(HttpListenerContext context, int bytesPerSecond)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        try
        {
            if (request.HttpMethod == "GET" && long.TryParse(request.Url.AbsolutePath.Trim('/'), out long size))
            {
                response.ContentLength64 = size;
                Pace(size, bytesPerSecond, (buffer, count) =>
                {
                    response.OutputStream.Write(buffer, 0, count);
                    return count;
                });
            }
            else if (request.HttpMethod == "POST")
            {
                Pace(long.MaxValue, bytesPerSecond, (buffer, count) => request.InputStream.Read(buffer, 0, count));
            }
            else if (request.HttpMethod != "HEAD")
            {
                response.StatusCode = 404;
            }
            response.Close();
        }
        catch (Exception e) when (e is IOException || e is HttpListenerException)
        {
            response.Abort();
        }
    }

    // Moves up to size bytes in pieces of a twentieth of a second, each not before the time at which
    // the bytes up to its end are due at the rate; stops early when move returns 0.
    static void Pace(long size, int bytesPerSecond, Func<byte[], int, int> move)
    {
        byte[] buffer = new byte[Math.Max(1, bytesPerSecond / 20)];
        Stopwatch clock = Stopwatch.StartNew();
        for (long moved = 0, count = 1; moved < size && count > 0; moved += count)
        {
            int piece = (int)Math.Min(buffer.Length, size - moved);
            Thread.Sleep((int)Math.Max(0, (moved + piece) * 1000 / bytesPerSecond - clock.ElapsedMilliseconds));
            count = move(buffer, piece);
        }
    }
}
