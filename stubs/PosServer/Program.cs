// Stand-in for the bundled POS server (alnerix-pos-full-win.exe), which is not in this repository.
// It serves a plain page on PORT over HTTP on all interfaces, keeps DATA_DIR, and runs until killed.
using System;
using System.IO;
using System.Net;
using System.Text;

internal static class Program
{
    private static void Main()
    {
        var port = Environment.GetEnvironmentVariable("PORT") ?? "3000";
        var data = Path.GetFullPath(Environment.GetEnvironmentVariable("DATA_DIR") ?? "data");
        Directory.CreateDirectory(data);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://*:" + port + "/");
        listener.Start();
        while (true)
        {
            var ctx = listener.GetContext();
            var (status, type, body) = ctx.Request.Url.AbsolutePath switch
            {
                "/" => (200, "text/html", $"<!DOCTYPE html><html><head><title>AlneRix POS</title></head>" +
                    $"<body><h1>AlneRix POS</h1><p>Port {port}</p><p>Data folder {WebUtility.HtmlEncode(data)}</p></body></html>"),
                "/api/auth/plutox/enabled" => (200, "application/json", "{\"enabled\":false}"),
                _ => (404, "text/plain", "Not found"),
            };
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
