// Stand-in for the game's servers (interface, update and download): serves one folder over HTTP on a
// loopback port. GET and HEAD with Content-Length, a Range request answered with 206 and the asked
// bytes, the query string ignored, 404 for a missing file. The .do answers are files in the folder.
using System;
using System.IO;
using System.Net;
using System.Threading;

public class StandInServer
{
    readonly HttpListener listener = new HttpListener();
    readonly string folder;

    public StandInServer(string folder, int port)
    {
        this.folder = Path.GetFullPath(folder);
        listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public void Start()
    {
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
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
        HttpListenerResponse response = context.Response;
        try
        {
            string path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
            if (!File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            byte[] body = File.ReadAllBytes(path);
            long start = 0, end = body.Length - 1;
            string range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                string[] bounds = range.Substring(6).Split('-');
                start = long.Parse(bounds[0]);
                if (bounds[1] != "")
                    end = Math.Min(end, long.Parse(bounds[1]));
                if (start > end)
                {
                    response.StatusCode = 416;
                    return;
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {start}-{end}/{body.Length}");
            }
            response.ContentLength64 = end - start + 1;
            if (context.Request.HttpMethod != "HEAD")
                response.OutputStream.Write(body, (int)start, (int)(end - start + 1));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
        }
        finally
        {
            response.Close();
        }
    }

    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Server.exe <folder> <port>");
            return;
        }
        new StandInServer(args[0], int.Parse(args[1])).Start();
        Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at http://localhost:{args[1]}/ until stopped (Ctrl+C)");
        Thread.Sleep(Timeout.Infinite);
    }
}
