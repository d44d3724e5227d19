// Stand-in for the content repository's host (its contents API): a loopback HTTP server that lists the files of a
// folder at /repos/<owner>/<name>/contents the way the repository listing does (name, path, type, sha as git's blob
// sha, size, download_url), and serves each file at its download_url. Any owner/name lists the same folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ContentRepository
{
    public sealed class RepoServer : IDisposable
    {
        readonly string _folder;
        readonly HttpListener _listener = new HttpListener();

        // The API address to put in the plug-in's settings, e.g. http://127.0.0.1:40123/
        public readonly string Address;

        public RepoServer(string folder)
        {
            _folder = Path.GetFullPath(folder);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Address);
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "repository stand-in" }.Start();
        }

        void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }   // stopped
                try { Answer(ctx); }
                catch (Exception e) { Console.WriteLine("[repository stand-in] " + e.Message); }
                finally { ctx.Response.Close(); }
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            Console.WriteLine("[repository stand-in] " + ctx.Request.HttpMethod + " " + path);
            string file = path.StartsWith("/files/") ? Path.Combine(_folder, Path.GetFileName(path.Substring(7))) : null;
            byte[] body;
            if (path.StartsWith("/repos/") && path.EndsWith("/contents"))
            {
                List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
                foreach (string f in Directory.GetFiles(_folder))
                {
                    byte[] data = File.ReadAllBytes(f);
                    string name = Path.GetFileName(f);
                    items.Add(new Dictionary<string, object> {
                        { "name", name }, { "path", name }, { "sha", BlobSha(data) }, { "size", data.Length },
                        { "type", "file" }, { "download_url", Address + "files/" + Uri.EscapeDataString(name) } });
                }
                body = JsonSerializer.SerializeToUtf8Bytes(items);
            }
            else if (file != null && File.Exists(file)) body = File.ReadAllBytes(file);
            else
            {
                ctx.Response.StatusCode = 404;
                body = Encoding.UTF8.GetBytes("{\"message\":\"Not Found\"}");
            }
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        // Git names a file's content by the SHA-1 of "blob <length>\0" followed by the bytes.
        static string BlobSha(byte[] data)
        {
            byte[] head = Encoding.ASCII.GetBytes("blob " + data.Length + "\0");
            using (SHA1 sha = SHA1.Create())
            {
                sha.TransformBlock(head, 0, head.Length, null, 0);
                sha.TransformFinalBlock(data, 0, data.Length);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
