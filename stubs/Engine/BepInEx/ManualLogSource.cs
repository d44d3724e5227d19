// Stand-in for BepInEx's log source: each line goes to the console and to LogOutput.log beside the
// config folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object Gate = new object();
        // Log files already started by this process; the first line of a run empties the file.
        static readonly HashSet<string> Started = new HashSet<string>();

        readonly string _source;

        public ManualLogSource(string sourceName)
        {
            _source = sourceName;
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        // The level the loader also shows on screen.
        public void LogMessage(object data) { Log("Message", data); }

        void Log(string level, object data)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, _source, data);
            Console.Out.WriteLine(line);
            string file = LogFile();
            if (file == null) return;
            lock (Gate)
            {
                try
                {
                    if (Started.Add(file))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        File.WriteAllText(file, "");
                    }
                    File.AppendAllText(file, line + "\n");
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        static string LogFile()
        {
            if (string.IsNullOrEmpty(Paths.ConfigPath)) return null;
            string root = Path.GetDirectoryName(Path.GetFullPath(Paths.ConfigPath).TrimEnd('/', '\\'));
            return root == null ? null : Path.Combine(root, "LogOutput.log");
        }
    }
}
