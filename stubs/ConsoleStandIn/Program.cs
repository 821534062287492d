// Plain stand-in for the Console's HTTP API (console, console/ConsoleRunning,
// console/DownloadComplete, Console/RestartCompass) and for the metrics server that uploads go
// to. It records every request it receives; GET received lists them.
//   mono ConsoleStandIn.exe http://localhost:3579/ http://localhost:3580/
// POST console with "true" makes it answer that an exam is running, "false" that none is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace ConsoleStandIn
{
    public class Program
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> received = new List<string>();
        private bool examRunning;

        public static void Main(string[] args)
        {
            new Program(args).Run();
        }

        public Program(params string[] prefixes)
        {
            foreach (var prefix in prefixes)
            {
                listener.Prefixes.Add(prefix);
            }
            listener.Start();
        }

        public void Run()
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var body = new StreamReader(request.InputStream).ReadToEnd();
                var path = request.Url.AbsolutePath.Trim('/').ToLowerInvariant();
                var answer = Answer(request.HttpMethod, path, body);
                var bytes = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.StatusCode = answer == null ? 404 : 200;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(string method, string path, string body)
        {
            lock (received)
            {
                if (path == "received")
                {
                    return JsonConvert.SerializeObject(received);
                }
                received.Add(method + " " + path + (body.Length > 0 ? " " + body : ""));
                var line = received[received.Count - 1];
                Console.WriteLine(line.Length > 120 ? line.Substring(0, 120) + "..." : line);
            }
            if (method == "POST" && path == "console")
            {
                examRunning = bool.Parse(body.Trim());
                return "true";
            }
            switch (path)
            {
                case "console":
                    return examRunning ? "true" : "false";
                case "console/consolerunning":
                case "console/downloadcomplete":
                case "console/restartcompass":
                    return "true";
                default:
                    return path.StartsWith("metrics/") ? "true" : null;
            }
        }
    }
}
