// Replacement for the game's CDN and its log-upload endpoint (not the real servers): serves one folder over HTTP
// on a loopback port, and takes the launcher's bug reports.
// Arguments: <folder> <port> <key, the Driver's downloadKey packed as "17,5,203,66">
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Cdn
{
    public class CdnServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        readonly string key;
        // What was asked for and what was reported, for whoever runs the replacement in-process.
        public readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> reports = new ConcurrentQueue<string>();

        public CdnServer(string folder, int port, string key)
        {
            this.folder = Path.GetFullPath(folder);
            this.key = key;
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                {
                    byte[] body = context.Request.HttpMethod == "POST" ? Report(context.Request, response) : GetFile(context.Request.Url.AbsolutePath, context.Request.RawUrl, response);
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        // Query strings are ignored; a path whose file is missing is served without its first segment, the random
        // segment that the launcher puts in and the real CDN drops.
        byte[] GetFile(string path, string rawUrl, HttpListenerResponse response)
        {
            path = Uri.UnescapeDataString(path);
            string file = Path.Combine(folder, path.TrimStart('/'));
            int slash = path.IndexOf('/', 1);
            if (!File.Exists(file) && slash > 0)
            {
                file = Path.Combine(folder, path.Substring(slash + 1));
            }
            bool found = File.Exists(file);
            requests.Enqueue(rawUrl);
            Console.WriteLine("GET {0} {1}", rawUrl, found ? 200 : 404);
            response.StatusCode = found ? 200 : 404;
            return found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("not found");
        }

        // A bug report counts when verify is the MD5 of serverId + force + time + key.
        byte[] Report(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body = new StreamReader(request.InputStream).ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            string hash = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(form["serverId"] + form["force"] + form["time"] + key)));
            bool accepted = hash == form["verify"];
            Console.WriteLine("REPORT {0}: {1}", accepted ? "accepted" : "refused", form["bug"]);
            if (accepted)
            {
                reports.Enqueue(form["bug"]);
            }
            response.StatusCode = accepted ? 200 : 403;
            return Encoding.UTF8.GetBytes(accepted ? "accepted" : "refused: verify does not match");
        }

        public void Dispose()
        {
            listener.Close();
        }

        static void Main(string[] args)
        {
            using (new CdnServer(args[0], int.Parse(args[1]), args[2]))
            {
                Console.WriteLine("CDN replacement serving {0} on http://localhost:{1}/", args[0], args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
