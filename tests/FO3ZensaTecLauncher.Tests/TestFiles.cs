/*
 * Helpers for the tests. They create a unique temporary folder per call, build ZIP files from name
 * and content pairs, find a free loopback port, and start the update server stub on that port to
 * serve a releases folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UpdateServerStub;

namespace FO3ZensaTecLauncher.Tests
{
    static class TestFiles
    {
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fo3zt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // entries: name, content, name, content...
        public static string Zip(string path, params string[] entries)
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Entries come in pairs, so an odd count leaves the last name without content and
                // indexes past the end. A name with a slash, such as data/a.txt, becomes a nested
                // entry.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    // Writing without a BOM means the extracted file holds exactly the given text.
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(entries[i]).Open(), new UTF8Encoding(false)))
                        w.Write(entries[i + 1]);
                }
            }
            return path;
        }

        public static string FreeUrl()
        {
            // Port 0 makes the system choose a free port. The listener is stopped so that the
            // server, or nothing in the no-listener test, can use the port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public static UpdateServer Serve(string releasesDir, out string url)
        {
            url = FreeUrl();
            return new UpdateServer(releasesDir, url);
        }
    }
}
