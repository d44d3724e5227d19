using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using FistVR;
using UnityEngine;

namespace GT3PoseKit
{
    public partial class PoseKitPlugin : BaseUnityPlugin
    {
        // The editor bridge's API: one route each. ModelServer has already checked the origin,
        // the method, the X-PoseKit header and the body size, and turns a throw into a 500.
        void HandleRequest(string method, string path, Dictionary<string, string> query, string body, out int status, out string json)
        {
            // The skin routes answer for themselves and leave every other path alone.
            if (HandleSkinRequest(method, path, query, body, out status, out json)) return;
            status = 200;
            string error = null, arg;
            switch (method + " " + path)
            {
                case "GET /status":
                    json = JsonUtility.ToJson(new BridgeStatus
                    {
                        version = Version, items = IM.OD != null ? IM.OD.Count : 0,
                        gloves = FindSystem(true) != null || FindSystem(false) != null, freeze = _freezeOn
                    });
                    return;
                case "GET /items":
                    List<ItemInfo> items = new List<ItemInfo>();
                    if (IM.OD != null)
                        foreach (KeyValuePair<string, FVRObject> kv in IM.OD)
                            if (kv.Value != null)
                                items.Add(new ItemInfo { id = kv.Key, name = kv.Value.DisplayName, cat = kv.Value.Category.ToString(), mod = kv.Value.IsModContent });
                    json = JsonUtility.ToJson(new ItemList { items = items.ToArray() });
                    return;
                case "GET /model":
                    query.TryGetValue("id", out arg);
                    json = ModelJson(arg ?? "");
                    if (json == null)
                    {
                        status = 404;
                        json = ModelServer.Err("No item with the id '" + arg + "'");
                    }
                    return;
                case "GET /rig":
                    json = ToJsonOr(BuildRigDump(out error), error);
                    break;
                case "GET /glove":
                    json = ToJsonOr(BuildGloveDump(out error), error);
                    break;
                case "GET /capture":
                    query.TryGetValue("side", out arg);
                    json = ToJsonOr(BuildCapture(string.Equals(arg, "L", StringComparison.OrdinalIgnoreCase), out error), error);
                    break;
                case "GET /sets":
                    json = JsonUtility.ToJson(new LocalSetList { sets = LocalSets() });
                    return;
                case "GET /set":
                    query.TryGetValue("file", out arg);
                    // Only the file name part is kept, so a request can only reach the pose folder
                    // itself.
                    arg = Path.GetFileName(arg ?? "");
                    string file = Path.Combine(_dir, arg);
                    if (arg.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && File.Exists(file)) json = File.ReadAllText(file);
                    else
                    {
                        status = 404;
                        json = ModelServer.Err("No pose file called '" + arg + "'");
                    }
                    return;
                case "POST /sets":
                    if (!_allowLive.Value)
                    {
                        status = 403;
                        json = ModelServer.Err("Saving from the editor is turned off ([Editor bridge] AllowLiveImport)");
                        return;
                    }
                    PoseSet set = null;
                    try { set = JsonUtility.FromJson<PoseSet>(body ?? ""); } catch (Exception) { }
                    if (set == null || set.format != "gt3poses")
                    {
                        status = 400;
                        json = ModelServer.Err("expected a gt3poses set");
                        return;
                    }
                    query.TryGetValue("save", out arg);
                    json = ApplyLive(set, arg == "1");
                    return;
                case "POST /ghost":
                    json = HandleGhostRequest(body);
                    return;
                case "POST /freeze":
                    json = HandleFreezeRequest(body);
                    return;
                default:
                    status = 404;
                    json = ModelServer.Err("No such route: " + method + " " + path);
                    return;
            }
            // The dumps and captures say why they could not be made, e.g. no gloves yet.
            if (error != null) status = 409;
        }

        // JSON of a dump, or the error text when the builder gave none.
        static string ToJsonOr(object dump, string error)
        {
            return dump != null ? JsonUtility.ToJson(dump) : ModelServer.Err(error);
        }

        // A spawned object with that id if there is one, else the item's prefab; null for an
        // unknown id.
        string ModelJson(string id)
        {
            FVRObject o;
            if (IM.OD == null || !IM.OD.TryGetValue(id, out o) || o == null) return null;
            Transform root = null;
            foreach (FVRPhysicalObject p in UnityEngine.Object.FindObjectsOfType<FVRPhysicalObject>())
                if (p != null && p.ObjectWrapper == o) { root = p.transform; break; }
            GameObject prefab = root == null ? o.GetGameObject() : null;
            if (prefab != null) root = prefab.transform;
            // An item with neither counts as unknown: there is nothing to build a model from.
            if (root == null) return null;
            return JsonUtility.ToJson(BuildModel(id, o.DisplayName, o.Category.ToString(), root));
        }

        // The pose files in the pose folder, read the way LoadPoseSets reads them.
        LocalSet[] LocalSets()
        {
            List<LocalSet> sets = new List<LocalSet>();
            foreach (string file in Directory.GetFiles(_dir, "*.json"))
            {
                PoseSet set;
                try { set = JsonUtility.FromJson<PoseSet>(File.ReadAllText(file)); }
                catch (Exception) { continue; }
                if (set == null || set.format != "gt3poses") continue;
                sets.Add(new LocalSet
                {
                    key = SetKey(set), file = Path.GetFileName(file), itemIds = set.match != null ? set.match.itemIds : new string[0],
                    modified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
            return sets.ToArray();
        }
    }
}
