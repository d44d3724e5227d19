using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace GT3PoseKit
{
    //
    // The little local web server the pose editor talks to.  It listens on
    // the loopback address only, so no other computer on the network can
    // reach it.
    //
    // The listener runs on its own thread, but it never touches the game:
    // each request is pushed into a queue and answered by Pump, on the thread
    // that calls it.  That keeps all game state on one thread.
    //
    public class ModelServer
    {
        public int Port { get; private set; }
        private readonly Handler _handler;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Queue<HttpListenerContext> _pending = new Queue<HttpListenerContext>();
        private Thread _thread;
        private volatile bool _running;

        public ModelServer(int port, Handler handler)
        {
            Port = port;
            _handler = handler;
            // Both host names are listened on. The Host check in Respond accepts exactly these
            // two.
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            _running = true;
            // A background thread does not keep the process alive when the game exits.
            _thread = new Thread(Loop) { IsBackground = true, Name = "GT3PoseKit bridge" };
            _thread.Start();
        }

        public void Stop()
        {
            // _running is cleared first, so GetContext throwing on the closed listener ends Loop
            // instead of being retried.
            _running = false;
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        private void Loop()
        {
            while (_running)
            {
                try
                {
                    HttpListenerContext ctx = _listener.GetContext();
                    // Locked because Pump dequeues on the game thread.
                    lock (_pending) { _pending.Enqueue(ctx); }
                }
                catch
                {
                    // While the server is running, a failed GetContext is just tried again.
                    if (!_running) break;
                }
            }
        }

        //
        // Answer up to `max` queued requests on the calling (game) thread.
        //
        public void Pump(int max)
        {
            // At most `max` answers per call; the rest wait for the next call. A `max` of 0 or
            // less answers none.
            for (int i = 0; i < max; i++)
            {
                HttpListenerContext ctx;
                lock (_pending)
                {
                    if (_pending.Count == 0) break;
                    ctx = _pending.Dequeue();
                }
                // Answered outside the lock, so the listener can keep queueing meanwhile.
                Respond(ctx);
            }
        }

        private void Respond(HttpListenerContext ctx)
        {
            int status = 200;
            try
            {
                string json;
                HttpListenerResponse res = ctx.Response;
                res.AddHeader("Cache-Control", "no-store");
                res.AddHeader("X-Content-Type-Options", "nosniff");
                res.AddHeader("X-Frame-Options", "DENY");
                string m = ctx.Request.HttpMethod;
                // Normalised path, e.g. "/Editor/" becomes "/editor" and "/" becomes "".
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
                // Only the page this server handed out may call it; a request
                // with no Origin at all (not sent by a browser page) passes too
                string host = ctx.Request.Headers["Host"];
                string origin = ctx.Request.Headers["Origin"];
                bool sameHost = host == "127.0.0.1:" + Port || host == "localhost:" + Port;
                bool okOrigin = sameHost && (origin == null || origin == "http://" + host);
                if (okOrigin && m == "GET" && PageHtml != null)
                {
                    //
                    // The editor page itself is served from here, so its calls
                    // come from the same origin and never need CORS.
                    //
                    if (path == "" || path == "/editor" || path == "/index.html")
                    {
                        // the policy is computed once, when the page is set
                        res.StatusCode = 200;
                        res.ContentType = "text/html; charset=utf-8";
                        res.AddHeader("Content-Security-Policy", _pagePolicy);
                        // The length is set before the body is written.
                        res.ContentLength64 = PageHtml.Length;
                        res.OutputStream.Write(PageHtml, 0, PageHtml.Length);
                        res.OutputStream.Close();
                        return;
                    }
                }
                if (!okOrigin)
                {
                    json = Err("only the editor page served by the game can use this");
                    status = 403;
                }
                else if (m != "GET" && m != "POST")
                {
                    json = Err("only GET and POST are supported");
                    status = 405;
                }
                // a custom header cannot be sent cross-site without a CORS
                // preflight, which this server never grants, so a random page
                // cannot call the API
                else if (ctx.Request.Headers["X-PoseKit"] == null)
                {
                    json = Err("missing X-PoseKit header");
                    status = 403;
                }
                else if (m == "POST" && ctx.Request.ContentLength64 > MaxBody)
                {
                    json = Err("request too large");
                    status = 413;
                }
                else
                {
                    var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    NameValueCollection qs = ctx.Request.QueryString;
                    foreach (string k in qs.AllKeys)
                        if (k != null) query[k] = qs[k];

                    string body = null;
                    if (m == "POST")
                    {
                        using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                            body = r.ReadToEnd();
                    }

                    try
                    {
                        _handler(m, path, query, body, out status, out json);
                    }
                    catch (Exception ex)
                    {
                        status = 500;
                        json = Err(ex.Message);
                    }
                }
                // A null json gives an empty body, and then nothing is written.
                byte[] data = Encoding.UTF8.GetBytes(json ?? "");
                res.StatusCode = status;
                res.ContentType = "application/json; charset=utf-8";
                res.ContentLength64 = data.Length;
                if (data.Length > 0) res.OutputStream.Write(data, 0, data.Length);
                res.OutputStream.Close();
            }
            catch
            {
                // Any failure while answering aborts the connection, and no status reaches the
                // client.
                try { ctx.Response.Abort(); } catch { }
            }
        }

        //
        // The editor page served at /, /editor and /index.html; null serves
        // none.  Setting it also builds the Content-Security-Policy sent with
        // it, which allows exactly the inline scripts the page carries.
        //
        public byte[] PageHtml
        {
            get { return _page; }
            set { _pagePolicy = value != null ? PagePolicy(value) : null; _page = value; }
        }
        private byte[] _page;
        private string _pagePolicy;

        //
        // One 'sha256-...' source for every <script> block of the page,
        // hashed over its text after the line endings are normalised to \n.
        //
        private static string PagePolicy(byte[] page)
        {
            // The browser hashes script text after its own line-ending normalisation, so the
            // hashes here are taken over text normalised the same way.
            string text = Encoding.UTF8.GetString(page).Replace("\r\n", "\n").Replace("\r", "\n");
            var scripts = new StringBuilder();
            using (var sha = System.Security.Cryptography.SHA256.Create())
            foreach (System.Text.RegularExpressions.Match m in
                     System.Text.RegularExpressions.Regex.Matches(text,
                         @"<script[^>]*>(.*?)</script>",
                         System.Text.RegularExpressions.RegexOptions.Singleline))
            {
                // The hash covers the exact text between the tags, whitespace included. Because it
                // is computed from the page itself, editing a script keeps the policy in step.
                scripts.Append("'sha256-" + Convert.ToBase64String(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(m.Groups[1].Value))) + "' ");
            }
            return "default-src 'none'; script-src " + scripts
                + "https://cdn.jsdelivr.net/npm/three@0.160.0/; style-src 'unsafe-inline'; img-src 'self' data: blob:; "
                + "connect-src 'self' https://api.github.com https://raw.githubusercontent.com; "
                + "base-uri 'none'; form-action 'self'; frame-ancestors 'none'";
        }

        // full paths (drive letters and network shares) are hidden from the
        // error messages the page may show
        private static readonly System.Text.RegularExpressions.Regex FullPath =
            new System.Text.RegularExpressions.Regex(
                @"(\b[A-Za-z]:[\\/]|\\\\)[^\r\n]*");
        public static string Err(string msg)
        {
            // Everything from the drive letter or "\\" to the end of the line is replaced. "failed
            // C:\a\b.json: bad" becomes "failed (path hidden, see the BepInEx log)".
            var s = FullPath.Replace(msg ?? "", "(path hidden, see the BepInEx log)");
            // Backslashes are escaped first, so the ones added before quotes are not doubled.
            // Newlines, carriage returns and tabs become spaces.
            return "{\"error\":\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ").Replace("\t", " ") + "\"}";
        }

        private const long MaxBody = 32L * 1024 * 1024;

        /// <summary>
        /// (method, path, query, body) -> status + json body
        /// </summary>
        public delegate void Handler(string method, string path,
            Dictionary<string, string> query, string body,
            out int status, out string json);
    }
}
