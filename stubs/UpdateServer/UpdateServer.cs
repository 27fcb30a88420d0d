// Stand-in for the launcher's update server, which can't be had here. It serves one folder of
// releases, each a ZIP named <version>.zip: GET /api/launcher/manifest names the newest one with
// its SHA-256, GET /files/<name> serves a file; every answer is computed from the folder when asked.
// Start: mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe <releases folder> http://127.0.0.1:8765/
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace UpdateServerStub
{
    public sealed class UpdateServer : IDisposable
    {
        private readonly string releasesDir;
        private readonly HttpListener listener = new HttpListener();

        public UpdateServer(string releasesDir, string prefix)
        {
            this.releasesDir = releasesDir;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new UpdateServer(args[0], args[1]))
            {
                Console.WriteLine("Update server stub: " + args[1] + " serves " + Path.GetFullPath(args[0]));
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // listener closed
                }
                using (HttpListenerResponse resp = ctx.Response)
                {
                    string path = ctx.Request.Url.AbsolutePath;
                    string file = path.StartsWith("/files/") ? Path.Combine(releasesDir, Path.GetFileName(path)) : null;
                    if (path == "/api/launcher/manifest")
                        Write(resp, "application/json", Encoding.UTF8.GetBytes(Manifest()));
                    else if (file != null && File.Exists(file))
                        Write(resp, "application/zip", File.ReadAllBytes(file));
                    else
                        resp.StatusCode = 404;
                }
            }
        }

        private string Manifest()
        {
            Version newest = null;
            string newestZip = null;
            foreach (string zip in Directory.GetFiles(releasesDir, "*.zip"))
            {
                Version v;
                if (Version.TryParse(Path.GetFileNameWithoutExtension(zip), out v) && (newest == null || v > newest))
                {
                    newest = v;
                    newestZip = zip;
                }
            }
            var answer = new Dictionary<string, object> { { "ok", newest != null } };
            if (newest != null)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    answer["latest_release"] = new Dictionary<string, object>
                    {
                        { "version", Path.GetFileNameWithoutExtension(newestZip) },
                        { "download_url", "/files/" + Path.GetFileName(newestZip) },
                        { "sha256", BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(newestZip))).Replace("-", "").ToLowerInvariant() }
                    };
                }
            }
            return new JavaScriptSerializer().Serialize(answer);
        }

        private static void Write(HttpListenerResponse resp, string contentType, byte[] body)
        {
            resp.ContentType = contentType;
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
        }
    }
}
