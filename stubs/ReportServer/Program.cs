// Stand-in for the crash-report server, which can't be had here.
//   ReportServer.exe <prefix> <folder>     e.g. http://127.0.0.1:8080/reports/ received
// It takes PUT <prefix><name>.zip with the zip as its body, saves it as <folder>/<name>.zip and
// answers 201 Created; another method gets 405, another path 404.
using System;
using System.IO;
using System.Net;

static class Program
{
    static void Main(string[] args)
    {
        var folder = Directory.CreateDirectory(args[1]).FullName;
        var listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("Listening on " + args[0] + ", saving reports in " + folder);
        var basePath = new Uri(args[0]).AbsolutePath;
        while (true)
        {
            var context = listener.GetContext();
            // A request that HttpListener has already answered itself (411 for a body of no
            // length) must not stop the server.
            try
            {
                var name = context.Request.Url.AbsolutePath.Substring(basePath.Length);
                if (name.Length <= 4 || !name.EndsWith(".zip") || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                    context.Response.StatusCode = 404;
                else if (context.Request.HttpMethod != "PUT")
                    context.Response.StatusCode = 405;
                else
                {
                    using (var file = File.Create(Path.Combine(folder, name)))
                        context.Request.InputStream.CopyTo(file);
                    Console.WriteLine("Saved " + name);
                    context.Response.StatusCode = 201;
                }
                context.Response.Close();
            }
            catch (ObjectDisposedException) { }
        }
    }
}
