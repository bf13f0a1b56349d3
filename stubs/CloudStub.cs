/*
 * Stand-in for the cloud server (星河服务器), for local runs and the tests: a plain file store on
 * 127.0.0.1. POST /upload?code=CODE&name=NAME stores the body as NAME (403 when the code is empty);
 * GET /files/NAME returns the stored file, 404 when there is none.
 * Start: dotnet run --project stubs -- PORT FOLDER
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

public static class CloudStub
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
        string folder = args.Length > 1 ? args[1] : "cloud";
        Start(port, folder);
        Console.WriteLine("cloud stand-in on http://127.0.0.1:" + port + "/ serving " + Path.GetFullPath(folder));
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string folder)
    {
        Directory.CreateDirectory(folder);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Thread t = new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                try { Handle(ctx, folder); }
                catch { ctx.Response.StatusCode = 500; }
                ctx.Response.Close();
            }
        });
        t.IsBackground = true;
        t.Start();
        return listener;
    }

    static void Handle(HttpListenerContext ctx, string folder)
    {
        HttpListenerRequest req = ctx.Request;
        string path = req.Url.AbsolutePath;
        if (req.HttpMethod == "POST" && path == "/upload")
        {
            string name = Path.GetFileName(req.QueryString["name"] ?? "");
            if (string.IsNullOrEmpty(req.QueryString["code"])) { ctx.Response.StatusCode = 403; return; }
            if (name.Length == 0) { ctx.Response.StatusCode = 400; return; }
            using (FileStream f = File.Create(Path.Combine(folder, name))) req.InputStream.CopyTo(f);
            return;
        }
        if (req.HttpMethod == "GET" && path.StartsWith("/files/"))
        {
            string file = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(path.Substring(7))));
            if (!File.Exists(file)) { ctx.Response.StatusCode = 404; return; }
            byte[] data = File.ReadAllBytes(file);
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            return;
        }
        ctx.Response.StatusCode = 404;
    }
}
