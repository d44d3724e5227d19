// Runs the plug-in the way the start does (example/'s Scene), in a fresh game folder per test.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class Host : IDisposable
    {
        public readonly string Game = Path.Combine(Path.GetTempPath(), "gt3posekit-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public Scene Scene;

        public string ConfigFile { get { return Path.Combine(Game, "BepInEx", "config", "gt3posekit.loader.cfg"); } }
        public string PoseDir { get { return Path.Combine(Game, "BepInEx", "config", "GlovesTan3Poses"); } }

        // Settings a player would have put in the config file before starting the game.
        public Host(string settings = "")
        {
            Directory.CreateDirectory(PoseDir);
            File.WriteAllText(ConfigFile, "[Editor bridge]\nPort = " + Port + "\n" + settings);
        }

        public Host Start()
        {
            Scene = Scene.Start(Game);
            return this;
        }

        public void Run(string command) { Program.Run(Scene, command); }

        public void WritePoseFile(string name, string json) { File.WriteAllText(Path.Combine(PoseDir, name), json); }

        public HttpResponseMessage Http(HttpMethod method, string path, string body = null, bool header = true)
        {
            using (HttpClient c = new HttpClient())
            {
                HttpRequestMessage req = new HttpRequestMessage(method, "http://127.0.0.1:" + Port + path);
                if (header) req.Headers.Add("X-PoseKit", "1");
                if (body != null) req.Content = new StringContent(body);
                // The bridge answers from the plug-in's Update, so frames run while the reply is on its way.
                System.Threading.Tasks.Task<HttpResponseMessage> reply = c.SendAsync(req);
                for (int i = 0; i < 2000 && !reply.Wait(5); i++) UnityEngine.Frames.Run(1);
                return reply.Result;
            }
        }

        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            Scene.Reset();
            try { Directory.Delete(Game, true); } catch (IOException) { }
        }
    }
}
