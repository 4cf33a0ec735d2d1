// Stand-in for the update/feedback server that CodeTrack's FeedbackService talks to: serves the files of its folder,
// answers the version check from versions.txt and stores each posted body in its folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FeedbackServer
{
    /// <summary>
    /// FeedbackServer.exe FOLDER PORT: listens on http://127.0.0.1:PORT/ until it is stopped.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[0]);
            var listener = new HttpListener();
            listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", Int32.Parse(args[1])));
            listener.Start();
            Console.WriteLine("Listening on {0} for {1}", listener.Prefixes.First(), folder);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(folder, context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(string folder, HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string method = context.Request.HttpMethod;
            string body = null;
            string contentType = "text/plain";

            if (method == "POST" && parts.Length == 2 && parts[0] == "api")
            {
                // /api/Users/, /api/CrashReports/, ...: each body is a line of Users.txt, CrashReports.txt, ...
                // and is answered back; a user gets the id of its first registration, or the next one
                JObject item;
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    item = JObject.Parse(reader.ReadToEnd());
                }
                string file = Path.Combine(folder, parts[1] + ".txt");
                string[] stored = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
                if (parts[1] == "Users")
                {
                    item["Id"] = stored.Select(JObject.Parse).Where(n => (string)n["UserId"] == (string)item["UserId"]).Select(n => (long)n["Id"]).DefaultIfEmpty(stored.Length + 1).First();
                }
                body = item.ToString(Formatting.None);
                File.AppendAllText(file, body + Environment.NewLine);
                contentType = "application/json";
            }
            else if (method == "GET" && parts.Length == 3 && parts[0] == "api" && parts[1] == "CheckVersions")
            {
                // versions.txt's first line and its versions newer than the one asked about (1_0_4_0), as one JSON string
                Version asked = new Version(parts[2].Replace('_', '.'));
                string[] lines = File.ReadAllLines(Path.Combine(folder, "versions.txt")).Where(n => n.Trim().Length > 0).ToArray();
                var newer = lines.Skip(1).Where(n => new Version(n.Split(';')[0].Trim()) > asked);
                body = JsonConvert.SerializeObject(String.Join("\n", new[] { lines[0] }.Concat(newer)));
                contentType = "application/json";
            }
            else if (method == "GET" && parts.Length == 1 && File.Exists(Path.Combine(folder, parts[0])))
            {
                // versions.txt, donate.txt
                body = File.ReadAllText(Path.Combine(folder, parts[0]));
            }

            if (body == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
