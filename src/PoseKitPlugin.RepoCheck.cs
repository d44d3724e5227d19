using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using FistVR;
using UnityEngine;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        private ConfigEntry<string> _repoApi;

        // What was synced or skipped, so a file is only offered again once its sha changes.
        string RepoStatePath { get { return Path.Combine(_dir, "repo-state.json"); } }

        void BindRepoConfig()
        {
            _repoCheck = Config.Bind("Pose updates", "CheckAtStart", true,
                "At game start, look for new or changed pose files in the PoseKit content repository on GitHub and offer to sync them into the pose folder.");
            _repoName = Config.Bind("Pose updates", "Repository", RepoNew, "The GitHub repository (owner/name) the poses come from.");
            // The poses moved to a new repository; a config saved before then still names the old one.
            if (_repoName.Value == RepoOld) _repoName.Value = RepoNew;
            _repoApi = Config.Bind("Pose updates", "ApiAddress", "https://api.github.com/", "Address of the repository host's API.");
            // Awake binds this before anything else needs it, so the check starts here and runs over the first frames.
            if (_repoCheck.Value) StartCoroutine(CheckRepo());
        }

        IEnumerator CheckRepo()
        {
            _repoState = File.Exists(RepoStatePath) ? JsonUtility.FromJson<RepoState>(File.ReadAllText(RepoStatePath)) : null;
            if (_repoState == null) _repoState = new RepoState();
            Fetched list = Fetch(_repoApi.Value.TrimEnd('/') + "/repos/" + _repoName.Value + "/contents");
            while (!list.done) yield return null;
            if (list.error != null)
            {
                Logger.LogWarning("Pose update check failed (" + _repoName.Value + "): " + list.error);
                yield break;
            }
            // JsonUtility can't read a top-level array, so the listing is wrapped as RepoListing's items.
            RepoListing listing = JsonUtility.FromJson<RepoListing>("{\"items\":" + list.text + "}");
            Dictionary<string, PoseSet> local = new Dictionary<string, PoseSet>();
            foreach (string file in Directory.GetFiles(_dir, "*.json"))
            {
                try
                {
                    PoseSet s = JsonUtility.FromJson<PoseSet>(File.ReadAllText(file));
                    if (s != null && s.format == "gt3poses") local[file] = s;
                }
                catch (Exception) { }   // LoadPoseSets has already logged a file it can't read
            }
            _repoUpdates.Clear();
            bool recorded = false;
            foreach (RepoEntry e in listing.items ?? new RepoEntry[0])
            {
                if (e.type != "file" || !e.name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                RepoFileState seen = _repoState.files.Find(f => f.name == e.name);
                if (seen != null && seen.sha == e.sha) continue;
                // A file the pose folder already holds as the repository has it is neither new nor changed: it is
                // recorded as synced, so a later change on either side is told apart as for a file Sync wrote.
                string have = RepoTarget(new RepoUpdate { entry = e });
                if (File.Exists(have) && BlobSha(have) == e.sha)
                {
                    RepoFileState s = RepoRecord(e);
                    s.localFile = Path.GetFileName(have);
                    s.localHash = FileHash(have);
                    recorded = true;
                    continue;
                }
                Fetched got = Fetch(e.download_url);
                while (!got.done) yield return null;
                PoseSet set = null;
                try { if (got.error == null) set = JsonUtility.FromJson<PoseSet>(got.text); }
                catch (Exception ex) { got.error = ex.Message; }
                if (got.error != null) Logger.LogWarning("Pose update: " + e.name + " skipped: " + got.error);
                if (set == null || set.format != "gt3poses") continue;
                RepoUpdate u = new RepoUpdate { entry = e, text = got.text, set = set, key = SetKey(set) };
                string target = RepoTarget(u);
                // The file it would overwrite, and every set it would take keys from, is replaced by it; the
                // player's own among them make it a conflict.
                foreach (KeyValuePair<string, PoseSet> l in local)
                {
                    if (l.Key != target && !SharesKeys(l.Value, set)) continue;
                    u.overlapping.Add(l.Key);
                    if (IsMine(l.Key)) u.conflict = true;
                }
                _repoUpdates.Add(u);
            }
            if (recorded) SaveRepoState();
            if (_repoUpdates.Count == 0)
            {
                Logger.LogInfo("Pose update check: the poses from " + _repoName.Value + " are up to date.");
                yield break;
            }
            Logger.LogInfo("Pose update check: " + RepoSummary().Replace("\n\n", "\n"));
            while (GM.CurrentPlayerBody == null) yield return null;
            ShowRepoPanel();
        }

        // The listing and the files are fetched on a worker thread; the check waits for done.
        Fetched Fetch(string url)
        {
            Fetched f = new Fetched();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (WebClient web = new WebClient())
                    {
                        // GitHub's API refuses a request without a user agent.
                        web.Headers[HttpRequestHeader.UserAgent] = "GT3PoseKit";
                        web.Encoding = Encoding.UTF8;
                        f.text = web.DownloadString(url);
                    }
                }
                catch (Exception ex) { f.error = ex.Message; }
                f.done = true;
            });
            return f;
        }

        // A file synced earlier is written over in place, so a player's rename is kept.
        string RepoTarget(RepoUpdate u)
        {
            RepoFileState seen = _repoState.files.Find(f => f.name == u.entry.name);
            return Path.Combine(_dir, seen != null && !string.IsNullOrEmpty(seen.localFile) ? seen.localFile : u.entry.name);
        }

        // A pose file the player made, or one from the repository changed since it was synced.
        bool IsMine(string file)
        {
            string name = Path.GetFileName(file);
            RepoFileState s = _repoState.files.Find(f => f.localFile == name);
            return s == null || s.localHash != FileHash(file);
        }

        static string FileHash(string file)
        {
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
        }

        // The listing's sha is git's blob sha: the SHA-1 of "blob <length>\0" followed by the bytes.
        static string BlobSha(string file)
        {
            byte[] data = File.ReadAllBytes(file), head = Encoding.UTF8.GetBytes("blob " + data.Length + "\0");
            using (SHA1 sha = SHA1.Create())
            {
                sha.TransformBlock(head, 0, head.Length, null, 0);
                sha.TransformFinalBlock(data, 0, data.Length);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        RepoFileState RepoRecord(RepoEntry e)
        {
            RepoFileState s = _repoState.files.Find(f => f.name == e.name);
            if (s == null) _repoState.files.Add(s = new RepoFileState { name = e.name });
            s.sha = e.sha;
            return s;
        }

        void SaveRepoState()
        {
            _repoState.repo = _repoName.Value;
            File.WriteAllText(RepoStatePath, JsonUtility.ToJson(_repoState, true));
        }

        void SyncRepo(bool replaceMine)
        {
            int written = 0, backedUp = 0;
            string backups = Path.Combine(Path.Combine(_dir, "backups"), DateTime.Now.ToString("yyyy-MM-dd_HHmmss"));
            List<RepoUpdate> kept = new List<RepoUpdate>();
            foreach (RepoUpdate u in _repoUpdates)
            {
                if (u.conflict && !replaceMine)
                {
                    kept.Add(u);
                    continue;
                }
                string target = RepoTarget(u);
                foreach (string file in u.overlapping)
                {
                    if (!File.Exists(file)) continue;
                    if (IsMine(file))
                    {
                        Directory.CreateDirectory(backups);
                        File.Copy(file, Path.Combine(backups, Path.GetFileName(file)), true);
                        backedUp++;
                    }
                    if (file != target) File.Delete(file);
                }
                File.WriteAllText(target, u.text);
                RepoFileState s = RepoRecord(u.entry);
                s.localFile = Path.GetFileName(target);
                s.localHash = FileHash(target);
                written++;
            }
            SaveRepoState();
            _repoUpdates.Clear();
            _repoUpdates.AddRange(kept);
            Logger.LogInfo("Pose update: " + written + " pose file(s) synced from " + _repoName.Value + ", " + kept.Count + " kept, "
                + backedUp + " backed up");
            Reload();
            string text = "Synced " + written + " pose file(s) from " + _repoName.Value + ".";
            if (kept.Count > 0) text += "\nKept yours for " + kept.Count + " (Sync + replace mine backs them up and replaces them).";
            if (backedUp > 0) text += "\nYour replaced files are backed up in " + backups;
            SetRepoPanel(text, kept.Count > 0);
        }

        void SkipRepoUpdate()
        {
            foreach (RepoUpdate u in _repoUpdates) RepoRecord(u.entry);
            SaveRepoState();
            Logger.LogInfo("Pose update skipped; it is offered again once the repository changes.");
            _repoUpdates.Clear();
            CloseRepoPanel();
        }
    }
}
